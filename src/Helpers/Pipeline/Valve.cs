/*
 * Abstract base for valve nodes. Subclasses supply the label and Update, and the open, closed or
 * moving state is read through the callback on every access. Draw creates a background, a
 * two-triangle valve symbol, two chevron lines and a label, and Scale then lays them out in
 * pixels. Orientations 0 and 2 lay the valve's LENGTH along Y; any other value lays it along X.
 * The orientation also decides the label's side and alignment. Scale stores the chevron tip
 * positions for the closed and open states in _middlePoints.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

public abstract class Valve : INode
{
    /// <summary>
    /// Model units: LENGTH runs along the pipe and WIDTH across it, so the half-sizes are 2.4 and
    /// 1.3.
    /// </summary>
    public const double LENGTH = 4.8;

    public const double WIDTH = 2.6;

    /// <summary>
    /// true = open
    /// false = closed
    /// null = moving
    /// </summary>
    protected Func<bool?> CallbackIsOpen;

    /// <summary>
    /// The shape fields stay null until Draw runs, and Scale dereferences them with !, so calling
    /// Scale first throws NullReferenceException.
    /// </summary>
    protected Rectangle? _background;

    protected Polygon? _triangles;

    protected Polyline? _topLine;

    protected Polyline? _bottomLine;

    /// <summary>
    /// Holds the two chevron tip points for each state. The closed tips sit 0.65 units from the
    /// centre, and the open tips sit one border closer to it.
    /// </summary>
    protected ((Point Top, Point Bottom) Closed, (Point Top, Point Bottom) Open) _middlePoints;

    protected TextBlock? _text;

    public abstract string Label { get; }

    public abstract void Update(bool isHovering, bool isPressed);

    public double CenterX { get; set; }

    public double CenterY { get; set; }

    public Brush Highlight { get; set; }

    public int Orientation { get; set; }

    /// <summary>
    /// A moving valve (null) counts as not open.
    /// </summary>
    public bool IsOpen => CallbackIsOpen.Invoke() ?? false;

    /// <summary>
    /// Only an explicit false counts as closed, so a moving valve is neither open nor closed. Each
    /// property calls the callback separately, so two reads can disagree if the state changes in
    /// between.
    /// </summary>
    public bool IsClosed => CallbackIsOpen.Invoke() == false;

    public bool IsTransitioning => CallbackIsOpen.Invoke() == null;

    public ISet<IEdge> Inputs { get; init; }

    public ISet<IEdge> Outputs { get; init; }

    /// <summary>
    /// The callback is only stored here and is first invoked when a state property is read.
    /// </summary>
    public Valve(double x, double y, int orientation, Func<bool?> cbOpen)
    {
        CenterX = x;
        CenterY = y;

        CallbackIsOpen = cbOpen;

        Inputs = new HashSet<IEdge>();
        Outputs = new HashSet<IEdge>();

        Orientation = orientation;
    }

    /// <summary>
    /// New shapes are created on every call, and Scale and Update act on the latest set. The add
    /// order sets z-order, so the label is drawn on top.
    /// </summary>
    public void Draw(Canvas canvas)
    {
        _background = new Rectangle { Fill = Brushes.White };
        _triangles = new Polygon { Fill = Brushes.DarkGray, Stroke = Brushes.Black };
        _topLine = new Polyline { Stroke = Brushes.Black };
        _bottomLine = new Polyline { Stroke = Brushes.Black };
        _text = new TextBlock { Text = Label, VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true };

        canvas.Children.Add(_background);
        canvas.Children.Add(_triangles);
        canvas.Children.Add(_topLine);
        canvas.Children.Add(_bottomLine);
        canvas.Children.Add(_text);
    }

    public void Scale(double scale)
    {
        // Graph.ToBorder gives pixels; dividing by scale turns the border into model units so it
        // can be mixed with the coordinates below. It is multiplied back for StrokeThickness.
        var border = Graph.ToBorder(scale) / scale;

        if ((Orientation == 0) || (Orientation == 2))
        {
            // Narrow across the pipe (WIDTH − 2·border) and long along it (LENGTH + border), so
            // this branch stands the valve upright.
            Graph.SetCenter(_background!, CenterX, CenterY, WIDTH - 2 * border, LENGTH + border, scale);

            // The vertex order top-left, bottom-right, bottom-left, top-right makes the outline
            // cross itself. It draws two triangles whose tips meet at the centre and whose bases
            // lie at the top and bottom.
            _triangles!.Points = [
                Graph.ToPx(CenterX - WIDTH / 2 + border, CenterY - LENGTH / 2 + border, scale),
                Graph.ToPx(CenterX + WIDTH / 2 - border, CenterY + LENGTH / 2 - border, scale),
                Graph.ToPx(CenterX - WIDTH / 2 + border, CenterY + LENGTH / 2 - border, scale),
                Graph.ToPx(CenterX + WIDTH / 2 - border, CenterY - LENGTH / 2 + border, scale)
            ];

            // A chevron whose ends lie at the left edge of a WIDTH-sized square around the centre
            // and whose tip points inward to 0.65 left of centre. _bottomLine mirrors it on the
            // right.
            _topLine!.Points = [
                Graph.ToPx(CenterX - WIDTH / 2 + border, CenterY - WIDTH / 2 + border, scale),
                Graph.ToPx(CenterX - 0.65, CenterY, scale),
                Graph.ToPx(CenterX - WIDTH / 2 + border, CenterY + WIDTH / 2 - border, scale)
            ];

            _bottomLine!.Points = [
                Graph.ToPx(CenterX + WIDTH / 2 - border, CenterY - WIDTH / 2 + border, scale),
                Graph.ToPx(CenterX + 0.65, CenterY, scale),
                Graph.ToPx(CenterX + WIDTH / 2 - border, CenterY + WIDTH / 2 - border, scale)
            ];

            // The closed tips reuse the chevron middles just computed; the open tips are pulled
            // one border nearer the centre.
            _middlePoints = (
                (_topLine.Points[1], _bottomLine.Points[1]),
                (Graph.ToPx(CenterX - 0.65 + border, CenterY, scale), Graph.ToPx(CenterX + 0.65 - border, CenterY, scale))
            );
        }
        else
        {
            // Any orientation other than 0 or 2 swaps the axes: the valve lies along X and the
            // chevrons sit above and below the centre.
            Graph.SetCenter(_background!, CenterX, CenterY, LENGTH + border, WIDTH - 2 * border, scale);

            _triangles!.Points = [
                Graph.ToPx(CenterX - LENGTH / 2 + border, CenterY - WIDTH / 2 + border, scale),
                Graph.ToPx(CenterX + LENGTH / 2 - border, CenterY + WIDTH / 2 - border, scale),
                Graph.ToPx(CenterX + LENGTH / 2 - border, CenterY - WIDTH / 2 + border, scale),
                Graph.ToPx(CenterX - LENGTH / 2 + border, CenterY + WIDTH / 2 - border, scale),
            ];

            _topLine!.Points = [
                Graph.ToPx(CenterX - WIDTH / 2 + border, CenterY - WIDTH / 2 + border, scale),
                Graph.ToPx(CenterX, CenterY - 0.65, scale),
                Graph.ToPx(CenterX + WIDTH / 2 - border, CenterY - WIDTH / 2 + border, scale)
            ];

            _bottomLine!.Points = [
                Graph.ToPx(CenterX - WIDTH / 2 + border, CenterY + WIDTH / 2 - border, scale),
                Graph.ToPx(CenterX, CenterY + 0.65, scale),
                Graph.ToPx(CenterX + WIDTH / 2 - border, CenterY + WIDTH / 2 - border, scale)
            ];

            _middlePoints = (
                (_topLine.Points[1], _bottomLine.Points[1]),
                (Graph.ToPx(CenterX, CenterY - 0.65 + border, scale), Graph.ToPx(CenterX, CenterY + 0.65 - border, scale))
            );
        }

        // Converts the model-unit border back to pixels.
        _triangles!.StrokeThickness = border * scale;
        _topLine!.StrokeThickness = border * scale;
        _bottomLine!.StrokeThickness = border * scale;

        // The label box is a fixed 40×16 px with a 12 pt font and does not scale.
        _text!.Width = 40;
        _text!.Height = 16;
        _text!.FontSize = 12;
        _text.TextAlignment = Orientation switch
        {
            0 => TextAlignment.Right,
            2 => TextAlignment.Left,
            _ => TextAlignment.Center
        };
        // Orientation 0 puts the right edge of the label 1 unit left of the valve, and 2 starts it
        // 1 unit to the right. Orientation 1 centres it above the valve. Any other value centres
        // it below, using the 20 px half-width and the 16 px height.
        if (Orientation == 0)
        {
            // right
            _text.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2 - 1) * scale - 40);
            _text.SetValue(Canvas.TopProperty, CenterY * scale - 8);
        }
        else if (Orientation == 2)
        {
            // left
            _text.SetValue(Canvas.LeftProperty, (CenterX + WIDTH / 2 + 1) * scale);
            _text.SetValue(Canvas.TopProperty, CenterY * scale - 8);
        }
        else if (Orientation == 1)
        {
            // top
            _text.SetValue(Canvas.LeftProperty, CenterX * scale - 20);
            _text.SetValue(Canvas.TopProperty, (CenterY - WIDTH / 2) * scale - 16);
        }
        else
        {
            // bottom
            _text.SetValue(Canvas.LeftProperty, CenterX * scale - 20);
            _text.SetValue(Canvas.TopProperty, (CenterY + WIDTH / 2) * scale);
        }
    }

    /// <summary>
    /// Inclusive hit test in model units: in orientation 0 or 2 a centre of (10,10) covers x
    /// 8.7–11.3 and y 7.6–12.4, and other orientations swap the spans.
    /// </summary>
    public bool IsInside(double x, double y)
    {
        if ((Orientation == 0) || (Orientation == 2))
        {
            return Math.Abs(x - CenterX) <= WIDTH / 2 && Math.Abs(y - CenterY) <= LENGTH / 2;
        }
        else
        {
            return Math.Abs(x - CenterX) <= LENGTH / 2 && Math.Abs(y - CenterY) <= WIDTH / 2;
        }
    }
}
