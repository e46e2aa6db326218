/*
 * Draws an auger inside a casing. The casing is a rotated canvas holding a black outer rectangle
 * and a WhiteSmoke inner one, so black shows only as the top and bottom borders. A label sits
 * below the casing. A separate Auger is drawn on the parent canvas with the same centre, length
 * and angle. Draw must run before Scale and Update. Update forwards the active state to the
 * auger's animation and colours the casing, ignoring hover when the node is not clickable.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

public class EncasedAuger(string label, double x, double y, Func<bool> cbActive, double angle = 0, bool clickable = true) : INode
{
    /// <summary>
    /// collision width, in mm
    /// </summary>
    public const double WIDTH = 16;

    /// <summary>
    /// collision height, in mm
    /// </summary>
    public const double HEIGHT = 4;

    protected Func<bool> CallbackActive = cbActive;

    private bool _animationActive = false;
    private Canvas? _canvas;
    private Rectangle? _inner;
    private Rectangle? _outer;
    private Auger? _auger;
    private TextBlock? _text;

    public double CenterX { get; set; } = x;
    public double CenterY { get; set; } = y;
    public double Angle { get; set; } = angle;
    public string Label { get; set; } = label;

    public ISet<IEdge> Inputs { get; init; } = new HashSet<IEdge>();
    public ISet<IEdge> Outputs { get; init; } = new HashSet<IEdge>();
    public bool IsClickable { get; private set; } = clickable;

    public bool IsActive => CallbackActive();
    public bool IsAnimationActive
    {
        get => _animationActive;
        // Forwards to the auger so the flag and the animation stay in sync; before Draw only the
        // flag changes.
        set { _animationActive = value; if (_auger is not null) _auger.IsAnimationActive = value; }
    }

    public void Draw(Canvas canvas)
    {
        _canvas = new() { RenderTransform = new RotateTransform(Angle) };
        _outer = new() { Fill = Brushes.Black };
        _inner = new() { Fill = Brushes.WhiteSmoke };
        _canvas.Children.Add(_outer);
        _canvas.Children.Add(_inner);
        canvas.Children.Add(_canvas);

        _text = new()
        {
            Text = Label,
            TextAlignment = System.Windows.TextAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        canvas.Children.Add(_text);

        // The auger is added to the parent canvas rather than to the rotated one, so it applies
        // Angle itself.
        _auger = new(CenterX, CenterY, WIDTH, 2.4, Angle);
        _auger.Draw(canvas);
    }

    public void Scale(double scale)
    {
        var borderThickness = Graph.ToBorder(scale);
        _canvas?.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2) * scale);
        _canvas?.SetValue(Canvas.TopProperty, (CenterY - HEIGHT / 2) * scale);
        // Replaces the transform created in Draw with one that rotates around the casing's centre
        // in pixels.
        _canvas?.RenderTransform = new RotateTransform(Angle, WIDTH / 2 * scale, HEIGHT / 2 * scale);
        _outer?.Width = WIDTH * scale;
        _outer?.Height = HEIGHT * scale;
        _inner?.Width = WIDTH * scale;
        // Only the height shrinks and the top shifts down by the border, so the black outer
        // rectangle shows above and below but not at the ends.
        _inner?.Height = HEIGHT * scale - borderThickness * 2;
        _inner?.SetValue(Canvas.TopProperty, borderThickness);

        // The font size is fixed in pixels and does not follow scale.
        if (_text is not null) _text.FontSize = 12;
        _text?.Width = WIDTH * scale;
        _text?.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2) * scale);
        // The label is placed under the unrotated bottom edge, whatever Angle is.
        _text?.SetValue(Canvas.TopProperty, (CenterY + HEIGHT / 2) * scale);

        _auger?.Scale(scale);
    }

    public bool IsInside(double x, double y)
    {
        // The point is projected onto the casing's rotated axes. For example, with Angle 90 and a
        // point 6 mm below the centre, the first term is 6 (≤ 8) and the second is 0 (≤ 2), so the
        // point is inside.
        var a = Angle * Math.PI / 180;
        return Math.Abs((x - CenterX) * Math.Cos(a) + (y - CenterY) * Math.Sin(a)) <= WIDTH / 2
            && Math.Abs((y - CenterY) * Math.Cos(a) - (x - CenterX) * Math.Sin(a)) <= HEIGHT / 2;
    }

    public void Update(bool isHovering, bool isPressed)
    {
        // A non-clickable auger never shows hover colours.
        isHovering = isHovering && IsClickable;
        IsAnimationActive = IsActive;

        if (_inner is not null) _inner.Fill =
            (IsAnimationActive && isHovering && isPressed) ? SelrafenBrushes.Red
            : (IsAnimationActive && isHovering)            ? SelrafenBrushes.Red
            : (!IsAnimationActive   && isHovering && isPressed)  ? SelrafenBrushes.Green
            : (!IsAnimationActive   && isHovering)           ? SelrafenBrushes.Green
            : IsAnimationActive   ? SelrafenBrushes.Green
            : Brushes.WhiteSmoke;
    }
}
