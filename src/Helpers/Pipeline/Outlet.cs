/*
 * Draws an edge leaving a source as a triangular hopper at the source's bottom edge, an outlined
 * two-leg polyline from there to the end node, and flow arrows along the same points. Draw creates
 * and stacks the shapes. Scale converts their points to pixels and sets widths. Update colours
 * both the hopper and the inner line with Highlight or dark gray and passes Flow to the arrows.
 * Until Draw has run, Scale and Update change nothing but the arrows.
 */
#pragma warning disable SYSLIB5006
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static CalveRio.Helpers.Pipeline.Graph;
using Point = System.Windows.Point;

namespace CalveRio.Helpers.Pipeline;

public class Outlet : IEdge {
    /// <summary>
    /// Half the hopper's top width and also its depth, in node coordinate units.
    /// </summary>
    public const double POINT = 3.2;

    private Polygon? _hopper;
    private FlowArrows? _flowArrows;
    private Polyline? _outer;
    private Polyline? _inner;

    public INode Start => Source;
    public INode End { get; set; }
    public ISource Source { get; set; }
    public string? Label => null;
    public bool IsTwoWay => false;
    public bool Orientation { get; set; }
    public Brush? Highlight { get; set; }
    public (bool IsForward, double Position)? Flow { get; set; }
    public double FlowLength => _flowArrows?.Length ?? 0;

    public double X1 => Start.CenterX;
    /// <summary>
    /// The line starts at the source's bottom edge rather than its centre, at the hopper's
    /// position.
    /// </summary>
    public double Y1 => Source.BottomY;

    /// <summary>
    /// Orientation, which the constructor sets true, makes the first leg vertical: source x 5 and
    /// end (20, 30) run down to (5, 30), then across to (20, 30).
    /// </summary>
    public double X2 => Orientation ? Start.CenterX : End.CenterX;

    public double Y2 => Orientation ? End.CenterY : Start.CenterY;

    public double X3 => End.CenterX;
    public double Y3 => End.CenterY;

    public Outlet(ISource start, INode end) {
        Source = start;
        End = end;
        Orientation = true;
    }

    public void Draw(Canvas canvas) {
        _hopper = new Polygon {
            Fill = Brushes.DarkGray,
            Stroke = Brushes.Black,
        };
        _outer = new Polyline {
            Stroke = Brushes.Black,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        _inner = new Polyline {
            Stroke = Brushes.DarkGray,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        canvas.Children.Add(_outer);
        // The hopper goes between the outline and the gray line, so the line covers the hopper
        // where they overlap while the outline stays beneath both.
        canvas.Children.Add(_hopper);
        canvas.Children.Add(_inner);
        _flowArrows = FlowArrows.Create(canvas, [new Point(X1, Y1), new Point(X2, Y2), new Point(X3, Y3)]);
    }

    public void Scale(double scale) {
        var border = ToBorder(scale);
        // The two top corners lie POINT either side of X1 at the source bottom, each with an extra
        // -border*2 passed to ToPx; the apex lies POINT below X1.
        if (_hopper is not null)
            _hopper.Points = new() {
                ToPx(X1 - POINT, Y1, scale, 0, -border * 2),
                ToPx(X1 + POINT, Y1, scale, 0, -border * 2),
                ToPx(X1, Y1 + POINT, scale),
            };
        if (_hopper is not null)
            _hopper.StrokeThickness = border;
        if (_outer is not null)
            _outer.Points = new() { ToPx(X1, Y1, scale), ToPx(X2, Y2, scale), ToPx(X3, Y3, scale) };
        if (_inner is not null)
            _inner.Points = new() { ToPx(X1, Y1, scale), ToPx(X2, Y2, scale), ToPx(X3, Y3, scale) };
        if (_inner is not null)
            _inner.StrokeThickness = Math.Round(1.2 * scale / 2) * 2;
        if (_outer is not null)
            _outer.StrokeThickness = Math.Round(1.2 * scale / 2) * 2 + (border * 2);
        _flowArrows?.Scale(scale);
    }

    public void Update() {
        if (_inner is not null)
            _inner.Stroke = Highlight ?? Brushes.DarkGray;
        if (_hopper is not null)
            _hopper.Fill = Highlight ?? Brushes.DarkGray;
        _flowArrows?.Update(Flow);
    }
}
