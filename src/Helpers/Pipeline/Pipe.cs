/*
 * Draws a two-leg pipe between two nodes as a black outline polyline with a dark gray inner
 * polyline on top, an optional text label, and flow arrows along the same three points. Draw
 * creates the shapes, and Scale and Update do nothing to them until it has run. Scale lays
 * everything out in pixels for the given zoom. Update applies Highlight to the inner line and
 * passes Flow to the arrows.
 */
#pragma warning disable SYSLIB5006
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static CalveRio.Helpers.Pipeline.Graph;
using Point = System.Windows.Point;

namespace CalveRio.Helpers.Pipeline;

public class Pipe : IEdge {
    private Polyline? _outer;
    private Polyline? _inner;
    private TextBlock? _text;
    private FlowArrows? _flowArrows;
    private double? _textOffsetX;

    public INode Start { get; set; }
    public INode End { get; set; }
    public string? Label { get; set; }
    public bool IsTwoWay { get; set; }
    public bool Orientation { get; set; }
    public Brush? Highlight { get; set; }
    public (bool IsForward, double Position)? Flow { get; set; }
    public double FlowLength => _flowArrows?.Length ?? 0;

    public double X1 => Start.CenterX;
    public double Y1 => Start.CenterY;

    /// <summary>
    /// With Orientation false the pipe goes across first: start (0, 0) and end (20, 10) bend at
    /// (20, 0). With Orientation true it goes down first and bends at (0, 10).
    /// </summary>
    public double X2 => Orientation ? Start.CenterX : End.CenterX;

    public double Y2 => Orientation ? End.CenterY : Start.CenterY;

    public double X3 => End.CenterX;
    public double Y3 => End.CenterY;

    public Pipe(INode start, INode end, string? label = null, bool orientation = false,
                bool twoWay = false, double? textOffsetX = null) {
        Start = start;
        End = end;
        Label = label;
        _textOffsetX = textOffsetX;
        Orientation = orientation;
        IsTwoWay = twoWay;
    }

    public void Draw(Canvas canvas) {
        _outer = new Polyline {
            Stroke = Brushes.Black,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        _inner = new Polyline {
            Stroke = Brushes.DarkGray,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        canvas.Children.Add(_outer);
        canvas.Children.Add(_inner);
        // The label is created only when one was given, so _text otherwise stays null and its
        // later steps skip.
        if (Label is not null) {
            _text = new TextBlock {
                Text = Label,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                SnapsToDevicePixels = true,
            };
            canvas.Children.Add(_text);
        }
        _flowArrows = FlowArrows.Create(canvas, [new Point(X1, Y1), new Point(X2, Y2), new Point(X3, Y3)]);
    }

    public void Scale(double scale) {
        var border = ToBorder(scale);
        if (_outer is not null)
            _outer.Points = new() { ToPx(X1, Y1, scale), ToPx(X2, Y2, scale), ToPx(X3, Y3, scale) };
        if (_inner is not null)
            _inner.Points = new() { ToPx(X1, Y1, scale), ToPx(X2, Y2, scale), ToPx(X3, Y3, scale) };
        if (_inner is not null)
            _inner.StrokeThickness = Math.Round(1.2 * scale / 2) * 2;
        if (_outer is not null)
            _outer.StrokeThickness = Math.Round(1.2 * scale / 2) * 2 + (border * 2);
        // Font size stays 12 at every scale while the box width scales as 10 units.
        if (_text is not null)
            _text.FontSize = 12;
        if (_text is not null)
            _text.Width = 10 * scale;
        // The label sits 1.4 units above the horizontal leg, which lies at Y2 in both
        // orientations. An explicit offset counts from that leg's first point. Otherwise the box
        // is centred on the leg by subtracting 5, half its 10-unit width. For example, a leg from
        // 0 to 20 puts its left edge at 5.
        SetPos(_text, _textOffsetX is double offsetX
            ? (Orientation ? X2 : X1) + offsetX
            : (Orientation ? (X2 + X3) / 2 : (X1 + X2) / 2) - 5, Y2 - 1.4, scale, 0, -16);
        _flowArrows?.Scale(scale);
    }

    public void Update() {
        if (_inner is not null)
            _inner.Stroke = Highlight ?? Brushes.DarkGray;
        // Only the inner line takes the highlight; the outline stays black.
        _flowArrows?.Update(Flow);
    }
}
