/*
 * Draws a pipeline node as a black box with an open top, a centred label and an attached stirrer.
 * Fill level and stirrer activity are not stored: they are read through the callbacks on every
 * access. Draw creates the shapes, and Scale then sizes and places them in pixels by multiplying
 * model units by the scale. Update recolours the inner box from the fill state and the hover/press
 * state, and it starts or stops the stirrer animation. Scale and Update skip the shapes until Draw
 * has run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

public class Trough : INode, ISource
{
    public const double WIDTH = 20;

    public const double HEIGHT = 12;

    public double CenterX { get; set;  }

    public double CenterY { get; set; }

    /// <summary>
    /// Half the height below the centre, so a centre at 50 gives 56.
    /// </summary>
    public double BottomY => CenterY + HEIGHT / 2;

    public string Label { get; set; }

    public FillState FillState => CallbackFillState.Invoke();

    /// <summary>
    /// True for every state except Empty, including Unknown and Invalid.
    /// </summary>
    public bool IsFilled => FillState != FillState.Empty;

    public bool IsStirrerActive => CallbackStirrerActive.Invoke();

    public ISet<IEdge> Inputs { get; init; }

    public ISet<IEdge> Outputs { get; init; }

    protected Func<FillState> CallbackFillState;

    protected Func<bool> CallbackStirrerActive;

    private Shape? _inner;

    private Shape? _outer;

    private TextBlock? _text;

    private Stirrer _stirrer;

    private readonly bool _stirrerLeft;

    public Trough(string label, double x, double y, bool stirrerLeft, Func<FillState> cbFillState, Func<bool> cbStirrerActive)
    {
        CenterX = x;
        CenterY = y;
        Label = label;

        CallbackFillState = cbFillState;
        CallbackStirrerActive = cbStirrerActive;

        Inputs = new HashSet<IEdge>();
        Outputs = new HashSet<IEdge>();

        // The stirrer sits 4 units to the chosen side of the centre, so x = 30 with stirrerLeft
        // gives 26.
        const double STIRRER_LENGTH = 4;
        _stirrer = new Stirrer(x + (stirrerLeft ? -STIRRER_LENGTH : STIRRER_LENGTH), y, STIRRER_LENGTH, stirrerLeft);
        _stirrerLeft = stirrerLeft;
    }

    public void Draw(Canvas canvas)
    {
        // A new set of shapes is made on each call. The add order sets z-order, so the lighter
        // inner rectangle covers the black outer one and leaves it showing as a frame.
        _outer = new Rectangle { Fill = Brushes.Black };
        _inner = new Rectangle { Fill = Brushes.WhiteSmoke };
        _text = new TextBlock { Text = Label, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        canvas.Children.Add(_outer);
        canvas.Children.Add(_inner);
        canvas.Children.Add(_text);

        _stirrer.Draw(canvas);
    }

    public void Scale(double scale)
    {
        var border = Graph.ToBorder(scale);

        if (_outer != null)
        {
            _outer.Width = WIDTH * scale;
            _outer.Height = HEIGHT * scale;
        }
        if (_inner != null)
        {
            // The inner box is inset by the border on left and right but shortened by only one
            // border and kept at the outer top, so the black frame shows on the sides and bottom
            // only.
            _inner.Width = WIDTH * scale - border * 2;
            _inner.Height = HEIGHT * scale - border;
        }
        if (_text != null)
        {
            _text.Width = WIDTH * scale;
            _text.FontSize = 14;
        }

        _outer?.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2) * scale);
        _outer?.SetValue(Canvas.TopProperty, (CenterY - HEIGHT / 2) * scale);
        _inner?.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2) * scale + border);
        _inner?.SetValue(Canvas.TopProperty, (CenterY - HEIGHT / 2) * scale);
        // The label is nudged 5 units toward the stirrer side. The vertical offset of HEIGHT/2 + 4
        // = 10 is subtracted in pixels and not scaled.
        _text?.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2 + (_stirrerLeft ? -5 : 5)) * scale);
        _text?.SetValue(Canvas.TopProperty, CenterY * scale - HEIGHT / 2 - 4);

        _stirrer.Scale(scale);
    }

    public bool IsInside(double x, double y)
    {
        // Hit test in model units with inclusive edges: a centre of (50,50) covers x 40–60 and y
        // 44–56.
        return Math.Abs(x - CenterX) <= WIDTH / 2 && Math.Abs(y - CenterY) <= HEIGHT / 2;
    }

    public void Update(bool isHovering, bool isPressed)
    {
        if (_inner != null)
        {
            // The base colour is LightGray on hover, DarkGray when also pressed, otherwise
            // WhiteSmoke. SelrafenBrushes.ForFillState combines it with the current fill state.
            var fill = isHovering
                ? (isPressed ? Brushes.DarkGray : Brushes.LightGray)
                : Brushes.WhiteSmoke;
            _inner.Fill = SelrafenBrushes.ForFillState(FillState, fill);
        }

        // The animation follows the callback again on each Update.
        _stirrer.IsAnimationActive = IsStirrerActive;
    }
}
