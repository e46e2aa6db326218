/*
 * Draws an animated zigzag band, a triangle wave inside a clipping canvas, and slides the wave
 * left by one period on a repeating one-second loop so it appears to move. Draw builds the shapes
 * and a paused animation once. Scale then sets the points, size, rotation and position, and can be
 * called again whenever the scale changes. IsAnimationActive starts and stops the motion through
 * the shared storyboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Canvas = System.Windows.Controls.Canvas;
using Pen = System.Windows.Media.Pen;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace CalveRio.Helpers.Pipeline;

/// <summary>
/// Center, size and angle are unscaled; Scale multiplies them by its factor, and Angle is in
/// degrees around the band's center.
/// </summary>
public class Auger(double x, double y, double width, double height, double angle = 0.0)
{
    public double CenterX { get; set; } = x;
    public double CenterY { get; set; }  = y;
    public double Width { get; set; } = width;
    public double Height { get; set; } = height;
    public double Angle { get; set; } = angle;

    private Polyline? _polyline;
    private Storyboard? _storyboard;
    private DoubleAnimation? _leftSlide;
    private Canvas? _clipCanvas;

    public bool IsAnimationActive
    {
        // Reads false before Draw has created the storyboard.
        get => !(_storyboard?.GetIsPaused() ?? true);
        set
        {
            if (_storyboard is null)
                return;
            if (value && _storyboard.GetIsPaused())
                _storyboard.Resume();
            else if (!value && !_storyboard.GetIsPaused())
                _storyboard.Pause();
        }
    }

    public void Draw(Canvas canvas)
    {
        _polyline = new Polyline()
        {
            Fill = Brushes.Transparent,
            Stroke = Brushes.Black
        };
        _polyline.SetValue(Canvas.LeftProperty, 0.0);
        _leftSlide = new DoubleAnimation() { From = 0.0, Duration = TimeSpan.FromSeconds(1.0), RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(_leftSlide, _polyline);

        _storyboard = new Storyboard();
        _storyboard.Children.Add(_leftSlide);
        Storyboard.SetTargetProperty(_leftSlide, new PropertyPath(Canvas.LeftProperty));
        _clipCanvas = new Canvas() { ClipToBounds = true };
        _clipCanvas.Children.Add(_polyline);
        canvas.Children.Add(_clipCanvas);
        _storyboard.Begin();
        // Beginning and then pausing leaves the storyboard paused but resumable, so setting
        // IsAnimationActive to true can Resume it.
        _storyboard.Pause(); // pause animation on start
    }

    public void Scale(double scale)
    {
        double strokeThickness = Graph.ToBorder(scale);
        const double div = 4.0;
        // One wave period is four segments of width d, so it is as wide as the scaled height: with
        // Height 20, Width 100 and scale 1, d is 5 and count is (int)(100/5/4)+2 = 7 periods of
        // 20, giving 140 units, which still covers the 100-wide clip when shifted left by one
        // period.
        var d = Height / div * scale; // division
        var count = (int)(Width * scale / d / div) + 2;
        if (_polyline is not null)
        {
            var points = new PointCollection();
            foreach (var p in Enumerable.Range(0, count).SelectMany(i => new List<Point>
                     {
                         new(i * div * d, Height / 2 * scale),
                         new((i * div + 1) * d, 0),
                         new((i * div + 2) * d, Height / 2 * scale),
                         new((i * div + 3) * d, Height * scale)
                     }))
                points.Add(p);
            // These two points return to the centerline at the far end and run along it back to
            // the start, drawing the band's middle line.
            points.Add(new Point(count * div * d, Height / 2 * scale));
            points.Add(new Point(0, Height / 2 * scale));
            _polyline.Points = points;
        }

        _polyline?.StrokeThickness = strokeThickness;
        var isAnimationActive = IsAnimationActive;
        if (_leftSlide is not null)
            _leftSlide.To = -d * 4;
        // Restarting lets the new To value take effect, and the running or paused state read above
        // is then restored.
        _storyboard?.Stop();
        _storyboard?.Begin();
        if (!isAnimationActive)
            _storyboard?.Pause();
        if (_clipCanvas is not null)
        {
            _clipCanvas.Width = Width * scale;
            _clipCanvas.Height = Height * scale;
            _clipCanvas.RenderTransform = new RotateTransform(Angle, Width / 2 * scale, Height / 2 * scale);
            _clipCanvas.SetValue(Canvas.TopProperty, (CenterY - Height/2) * scale);
            _clipCanvas.SetValue(Canvas.LeftProperty, (CenterX - Width/2) * scale);
        }
    }


}
