/*
 * Draws a valve node on a WPF canvas as a circle with a centred text label, and colours the circle
 * by asking a callback whether the valve is open. Draw must run first because it creates the
 * shapes; until then Scale and Update find them null. Scale then sizes and places both shapes from
 * the unscaled centre, and each Update call repaints the circle. IsInside hit-tests in the same
 * unscaled units as CenterX and CenterY.
 */
using CalveRio.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

public class CenterValve : INode
{
    /// <summary>
    /// Diameter in unscaled graph units; Scale multiplies it by the scale factor, and IsInside uses
    /// half of it as the hit radius.
    /// </summary>
    public const double DIAMETER = 4.8;

    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public string Label { get; set; }
    public Brush? Highlight { get; set; }
    /// <summary>
    /// Calls the delegate on every read, so the value follows the current state rather than the
    /// state at construction.
    /// </summary>
    public bool IsOpen => CallbackIsOpen.Invoke();

    protected Func<bool> CallbackIsOpen;

    private Shape? _circle;
    private TextBlock? _text;

    public ISet<IEdge> Inputs { get; init; }
    public ISet<IEdge> Outputs { get; init; }

    public CenterValve(string label, double x, double y, Func<bool> cbOpen)
    {
        CenterX = x;
        CenterY = y;
        Label = label;
        CallbackIsOpen = cbOpen;
        Inputs = new HashSet<IEdge>();
        Outputs = new HashSet<IEdge>();
    }

    public void Draw(Canvas canvas)
    {
        _circle = new Ellipse()
        {
            Fill = Brushes.DarkGray,
            Stroke = Brushes.Black
        };

        _text = new TextBlock()
        {
            Text = Label,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };

        canvas.Children.Add(_circle);
        canvas.Children.Add(_text);
    }

    public void Scale(double scale)
    {
        var border = Graph.ToBorder(scale);

        Graph.SetCenter(_circle, CenterX, CenterY, DIAMETER, DIAMETER, scale);

        if (_circle is not null)
            _circle.StrokeThickness = border;

        if (_text is not null)
            _text.Width = DIAMETER * scale;

        if (_text is not null)
            _text.Height = DIAMETER * scale;

        if (_text is not null)
            _text.FontSize = 2 * scale;

        // The text box covers the circle's bounding square, moved by small fixed offsets; e.g.
        // centre (10,10) at scale 2 gives left (10-2.4+0.1)*2 = 15.4 and top (10-2.4+1.1)*2 =
        // 17.4.
        if (_text is not null)
            _text.SetValue(Canvas.LeftProperty, (CenterX - DIAMETER / 2 + .1) * scale);

        if (_text is not null)
            _text.SetValue(Canvas.TopProperty, (CenterY - DIAMETER / 2 + 1.1) * scale);
    }

    public bool IsInside(double x, double y)
    {
        // Compares against the unscaled centre, so x and y must be in unscaled units too; a point
        // exactly on the rim counts as inside.
        var dist = Math.Sqrt( Math.Pow(CenterX - x, 2) + Math.Pow(CenterY - y, 2) );

        return dist <= DIAMETER / 2;
    }

    public void Update(bool isHovering, bool isPressed)
    {
        // Before Draw there is no circle, so the call changes nothing.
        if (_circle is null)
            return;
        _circle.Fill = IsOpen switch
        {
            false => SelrafenBrushes.Red,
            true => SelrafenBrushes.Green,
        };
    }
}
