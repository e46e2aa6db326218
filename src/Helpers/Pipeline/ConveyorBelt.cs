/*
 * Draws a conveyor belt as a rectangle holding a clipped stack of horizontal bars, which slide
 * upward in an endless loop while the active callback returns true. Draw creates the shapes and a
 * paused storyboard. Until it has run, Scale and Update change nothing visible because every shape
 * reference is still null. Scale sizes everything from millimetres times scale, rebuilds the bars,
 * and restarts the animation while keeping its running or paused state. Update syncs the animation
 * with IsActive and colours the rectangle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Linq;

namespace CalveRio.Helpers.Pipeline;

public class ConveyorBelt(string label, double x, double y, Func<bool> cbActive) : INode
{
    /// <summary>
    /// collision width, in mm
    /// </summary>
    public const double WIDTH = 6;

    /// <summary>
    /// collision height, in mm
    /// </summary>
    public const double HEIGHT = 24;

    protected Func<bool> CallbackActive = cbActive;

    private System.Windows.Shapes.Rectangle? _rect;
    private Polyline? _polyline;
    private DoubleAnimation? _slideUp;
    private Canvas? _clipCanvas;
    private Storyboard? _storyboard;

    public double CenterX { get; set; } = x;
    public double CenterY { get; set; } = y;
    public string Label { get; set; } = label;

    public ISet<IEdge> Inputs { get; init; } = new HashSet<IEdge>();
    public ISet<IEdge> Outputs { get; init; } = new HashSet<IEdge>();
    public bool IsActive => CallbackActive();
    public bool IsAnimationActive
    {
        // When there is no storyboard yet, the animation counts as not running.
        get => !(_storyboard?.GetIsPaused() ?? true);
        set
        {
            if (_storyboard is null) return;
            if (value && _storyboard.GetIsPaused()) _storyboard!.Resume();
            else if (!value && !_storyboard.GetIsPaused()) _storyboard!.Pause();
        }
    }

    public void Draw(Canvas canvas)
    {
        _rect = new()
        {
            Stroke = Brushes.Black,
            Fill = Brushes.WhiteSmoke,
            StrokeLineJoin = PenLineJoin.Round
        };

        _polyline = new Polyline()
        {
            Fill = Brushes.Transparent,
            Stroke = Brushes.Black,
            StrokeThickness = 2,
        };
        _polyline.SetValue(Canvas.TopProperty, 0.0);

        // To is left unset here; Scale sets it to minus one bar spacing, and because the bars
        // repeat every spacing, the loop shows no jump.
        _slideUp = new DoubleAnimation() { From = 0, Duration = TimeSpan.FromSeconds(1), RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTargetProperty(_slideUp, new PropertyPath(Canvas.TopProperty));

        _storyboard = new Storyboard();
        _storyboard.Children.Add(_slideUp);
        Storyboard.SetTarget(_slideUp, _polyline);

        _clipCanvas = new Canvas() { ClipToBounds = true };
        _clipCanvas.Children.Add(_polyline);

        canvas.Children.Add(_rect);
        canvas.Children.Add(_clipCanvas);

        // Begin followed by Pause leaves a paused clock, so IsAnimationActive reads false and a
        // later Resume can start it.
        _storyboard.Begin();
        _storyboard.Pause();
    }

    public void Scale(double scale)
    {
        var borderThickness = Graph.ToBorder(scale);
        _rect?.Width = WIDTH * scale;
        _rect?.Height = HEIGHT * scale;
        _rect?.StrokeThickness = borderThickness;
        _rect?.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2) * scale);
        _rect?.SetValue(Canvas.TopProperty, (CenterY - HEIGHT / 2) * scale);

        // d is the bar spacing in pixels. For example, at scale 4 d is round(12) = 12, and
        // barCount is (int)(96 / 12) + 2 = 10, which gives extra bars for the upward slide.
        double d = Math.Round(WIDTH / 2 * scale);
        int barCount = (int)(HEIGHT * scale / d) + 2; // + 2 is a safety margin
        // Each bar contributes three points (left, right, back to left), so one polyline draws all
        // the bars. Their x range from -WIDTH to +WIDTH reaches past the clip canvas on both
        // sides.
        var points = Enumerable.Range(0, barCount).SelectMany(i => new List<Point>
        {
            new(-WIDTH * scale, i * d),
            new(WIDTH * scale, i * d),
            new(-WIDTH * scale, i * d)
        });

        if (_polyline is not null)
        {
            var points2 = new PointCollection();
            foreach (var p in points) points2.Add(p);
            _polyline.Points = points2;
        }

        _polyline?.StrokeThickness = borderThickness;

        // Captured before Stop and Begin because Begin always leaves the storyboard running.
        var animationActive = IsAnimationActive;
        if (_slideUp is not null) _slideUp.To = -d;

        _storyboard?.Stop();
        _storyboard?.Begin();
        if (!animationActive) _storyboard?.Pause();

        // The clip area is inset 1.1 mm horizontally and 0.4 mm vertically plus the border, so the
        // bars stay inside the rectangle's stroke.
        if (_clipCanvas is not null) _clipCanvas.Width = (WIDTH - 2.2) * scale - borderThickness * 2;
        if (_clipCanvas is not null) _clipCanvas.Height = (HEIGHT - 2 * 0.4) * scale - borderThickness * 2;
        _clipCanvas?.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2 + 1.1) * scale + borderThickness);
        _clipCanvas?.SetValue(Canvas.TopProperty, (CenterY - HEIGHT / 2 + 0.4) * scale + borderThickness);
    }

    /// <summary>
    /// An axis-aligned hit test in unscaled millimetres.
    /// </summary>
    public bool IsInside(double x, double y)
    {
        return Math.Abs(x - CenterX) <= WIDTH / 2 && Math.Abs(y - CenterY) <= HEIGHT / 2;
    }

    public void Update(bool isHovering, bool isPressed)
    {
        IsAnimationActive = IsActive;

        // The pressed branches give the same colours as the hover branches. A hovered belt shows
        // red when active and green when inactive; when not hovered it shows green only while
        // active.
        if (_rect is not null) _rect.Fill =
            (IsActive && isHovering && isPressed) ? SelrafenBrushes.Red
            : (IsActive && isHovering)            ? SelrafenBrushes.Red
            : (!IsActive && isHovering && isPressed)  ? SelrafenBrushes.Green
            : (!IsActive && isHovering)           ? SelrafenBrushes.Green
            : IsActive ? SelrafenBrushes.Green
            : Brushes.WhiteSmoke;
    }
}
