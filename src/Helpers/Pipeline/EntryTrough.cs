/*
 * Draws an entry trough as a black outline polygon with a WhiteSmoke inner polygon, a label, a
 * door line at the left edge and an auger along the bottom. The active callback drives both the
 * auger animation and the door: on becoming active the door swings to 60 degrees, and on becoming
 * inactive it swings back to 0. Draw must run before Scale and Update. Top, Right, Bottom and Left
 * give the edges in millimetres that Scale uses to build both polygons and the door.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

internal class EntryTrough(string label, double x, double y, Func<bool> cbActive) : INode
{
    /// <summary>
    /// collision width, in mm
    /// </summary>
    public const double WIDTH = 30;

    /// <summary>
    /// collision height, in mm
    /// </summary>
    public const double HEIGHT = 12;

    protected Func<bool> CallbackActive = cbActive;

    private bool _animationActive = false;
    private Polygon? _inner;
    private Polygon? _outer;
    private TextBlock? _text;
    private Auger? _auger;
    private Line? _door;
    private RotateTransform? _doorTransform;

    public double CenterX { get; set; } = x;
    public double CenterY { get; set; } = y;
    public string Label { get; set; } = label;

    public ISet<IEdge> Inputs { get; init; } = new HashSet<IEdge>();
    public ISet<IEdge> Outputs { get; init; } = new HashSet<IEdge>();
    public bool IsActive => CallbackActive();
    public bool IsAnimationActive
    {
        get => _animationActive;
        set
        {
            if (_auger is not null) _auger.IsAnimationActive = value;
            // A swing starts only on a change of state. Its duration follows the remaining angle
            // at 60 degrees per second, so a door at 30 degrees takes 0.5 s to close.
            if (value && !_animationActive)
                _doorTransform?.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation()
                    {
                        From = _doorTransform.Angle,
                        To = 60,
                        Duration = TimeSpan.FromSeconds(Math.Abs(_doorTransform.Angle - 60) / 60)
                    });
            else if (!value && _animationActive)
                _doorTransform?.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation()
                    {
                        From = _doorTransform.Angle,
                        To = 0,
                        Duration = TimeSpan.FromSeconds(Math.Abs(_doorTransform.Angle - 0) / 60)
                    });
            // This must come after the comparisons above, which need the previous value.
            _animationActive = value;
        }
    }

    public double Top => CenterY - HEIGHT / 2;
    public double Right => CenterX + WIDTH / 2;
    public double Bottom => CenterY + HEIGHT / 2;
    public double Left => CenterX - WIDTH / 2;

    public void Draw(Canvas canvas)
    {
        _outer = new() { Fill = Brushes.Black };
        _inner = new() { Fill = Brushes.WhiteSmoke };
        _doorTransform = new(0);
        _door = new() { Stroke = Brushes.Black, RenderTransform = _doorTransform };

        _text = new()
        {
            Text = Label,
            TextAlignment = System.Windows.TextAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        canvas.Children.Add(_outer);
        canvas.Children.Add(_inner);
        canvas.Children.Add(_text);
        canvas.Children.Add(_door);

        // The auger is 25 mm long, centred 2.2 mm left of the trough centre and 1.8 mm above its
        // bottom edge.
        _auger = new(CenterX - 2.2, CenterY + HEIGHT / 2 - 1.8, 25, 2.4, 0);
        _auger.Draw(canvas);
    }

    public void Scale(double scale)
    {
        var borderThickness = Graph.ToBorder(scale);

        // The right side slopes inward by 4 mm (WIDTH / 30 * 4) at the bottom. The bottom-left has
        // a notch 4 mm high and 2.5 mm (WIDTH / 12) deep before the outline closes back up to the
        // top-left.
        _outer?.Points = [
            new((Left) * scale, (Top) * scale),
            new((Right) * scale, (Top) * scale),
            new((Right - WIDTH / 30 * 4) * scale, (Bottom) * scale),
            new((Left) * scale, (Bottom) * scale),
            new((Left) * scale, (Bottom - 4) * scale),
            new((Left + WIDTH / 12) * scale, (Bottom - 4) * scale)
        ];
        // The top edge is not inset, so no black border shows along the top. The other edges are
        // moved in by the border thickness.
        _inner?.Points = [
            new((Left) * scale + borderThickness, (Top) * scale),
            new((Right) * scale - borderThickness, (Top) * scale),
            new((Right - WIDTH / 30 * 4) * scale - borderThickness, (Bottom) * scale - borderThickness),
            new((Left) * scale, (Bottom) * scale - borderThickness),
            new((Left) * scale, (Bottom - 3.6) * scale),
            new((Left + 3.1) * scale, (Bottom - 3.6) * scale)
        ];

        // The door is a vertical line at the left edge, running from 4.8 mm above the bottom to
        // 0.8 mm below it. It pivots at its upper end, which is set as the transform centre below.
        if (_door is not null) _door.X1 = (CenterX - WIDTH / 2) * scale;
        if (_door is not null) _door.Y1 = (Bottom - 4.8) * scale;
        if (_door is not null) _door.X2 = (CenterX - WIDTH / 2) * scale;
        if (_door is not null) _door.Y2 = (Bottom + .8) * scale;
        if (_door is not null) _door.StrokeThickness = borderThickness * 2;
        if (_doorTransform is not null) _doorTransform.CenterX = ((CenterX - WIDTH / 2) * scale);
        if (_doorTransform is not null) _doorTransform.CenterY = ((Bottom - 4.8) * scale);

        // The font size equals HEIGHT in pixels (12) and does not follow scale; the label is
        // lifted a further 8 px.
        if (_text is not null) _text.FontSize = HEIGHT;
        _text?.Width = WIDTH * scale;
        _text?.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2) * scale);
        _text?.SetValue(Canvas.TopProperty, (CenterY - 1.5) * scale - 8);

        _auger?.Scale(scale);
    }

    /// <summary>
    /// This box ignores the sloped right side and the notch.
    /// </summary>
    public bool IsInside(double x, double y)
    {
        return Math.Abs(x - CenterX) <= WIDTH / 2 && Math.Abs(y - CenterY) <= HEIGHT / 2;
    }

    public void Update(bool isHovering, bool isPressed)
    {
        IsAnimationActive = IsActive;

        // Same scheme as the other nodes: red on hover when active, green on hover when inactive,
        // and green when active without hover.
        if (_inner is not null) _inner.Fill =
            (IsAnimationActive && isHovering && isPressed) ? SelrafenBrushes.Red
            : (IsAnimationActive && isHovering)            ? SelrafenBrushes.Red
            : (!IsAnimationActive   && isHovering && isPressed)  ? SelrafenBrushes.Green
            : (!IsAnimationActive   && isHovering)           ? SelrafenBrushes.Green
            : IsAnimationActive   ? SelrafenBrushes.Green
            : Brushes.WhiteSmoke;
    }
}
