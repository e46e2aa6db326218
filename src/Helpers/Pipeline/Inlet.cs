/*
 * Draws an edge that runs into a sink as a black outline polyline under a dark gray inner
 * polyline, with flow arrows over the same three points derived from the start and sink positions.
 * Draw must run first to create the shapes. Until then, Scale and Update change nothing but the
 * arrows.
 */
#pragma warning disable SYSLIB5007
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static CalveRio.Helpers.Pipeline.Graph;
using Point = System.Windows.Point;

namespace CalveRio.Helpers.Pipeline;

public class Inlet : IEdge {
    private Polyline? _outer;
    private Polyline? _inner;
    private FlowArrows? _flowArrows;

    public INode Start { get; set; }
    /// <summary>
    /// End is Sink, so assigning Sink also changes End.
    /// </summary>
    public INode End => Sink;
    public ISink Sink { get; set; }
    public string? Label => null;
    public bool IsTwoWay => false;
    public bool Orientation { get; set; }
    public Brush? Highlight { get; set; }
    public (bool IsForward, double Position)? Flow { get; set; }
    public double FlowLength => _flowArrows?.Length ?? 0;

    public double X1 => Start.CenterX;
    public double Y1 => Start.CenterY;

    public double X2 => Start.CenterX;

    /// <summary>
    /// With Orientation the line drops to 2 units above the sink centre; otherwise it stops 2 units
    /// above the sink's top edge.
    /// </summary>
    public double Y2 => Orientation ? Sink.CenterY - 2 : Sink.TopY - 2;

    /// <summary>
    /// Without Orientation the last leg is a short stub shifted 4 units toward the sink: start x 10
    /// and sink x 20 give X3 14, and equal x values give a straight drop.
    /// </summary>
    public double X3 => Orientation
        ? Sink.CenterX
        : Start.CenterX + ((Start.CenterX == End.CenterX) ? 0
            : (Start.CenterX > End.CenterX) ? -4 : 4);

    public double Y3 => Orientation ? Sink.CenterY - 2 : Sink.TopY + 4;

    public Inlet(INode start, ISink end, bool orientation = false) {
        Start = start;
        Sink = end;
        Orientation = orientation;
    }

    public void Draw(Canvas canvas) {
        _outer = new Polyline {
            Stroke = Brushes.Black,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeEndLineCap = PenLineCap.Flat,
        };
        _inner = new Polyline {
            Stroke = Brushes.DarkGray,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeEndLineCap = PenLineCap.Flat,
        };
        // Outer is added first so the gray line paints over it, leaving the black showing only as
        // an outline.
        canvas.Children.Add(_outer);
        canvas.Children.Add(_inner);
        _flowArrows = FlowArrows.Create(canvas, [new Point(X1, Y1), new Point(X2, Y2), new Point(X3, Y3)]);
    }

    public void Scale(double scale) {
        var border = ToBorder(scale);
        if (_outer is not null)
            _outer.Points = new() { ToPx(X1, Y1, scale), ToPx(X2, Y2, scale), ToPx(X3, Y3, scale) };
        if (_inner is not null)
            _inner.Points = new() { ToPx(X1, Y1, scale), ToPx(X2, Y2, scale), ToPx(X3, Y3, scale) };
        // Rounding half the width then doubling keeps it even: scale 3 gives 1.8, rounded to 2, so
        // 4. The outer adds two borders, one border wide on each side.
        if (_inner is not null)
            _inner.StrokeThickness = Math.Round(1.2 * scale / 2) * 2;
        if (_outer is not null)
            _outer.StrokeThickness = Math.Round(1.2 * scale / 2) * 2 + (border * 2);
        _flowArrows?.Scale(scale);
    }

    public void Update() {
        if (_inner is not null)
            _inner.Stroke = Highlight ?? Brushes.DarkGray;
        _flowArrows?.Update(Flow);
    }
}
