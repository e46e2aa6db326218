using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

/// <summary>
/// Helper class for rendering arrows on a path to indicate water flow.
/// 
/// <c>null</c> flow indicates the flow arrows are hidden. Otherwise, the flow arrows
/// are animated in the given direction along the path.
/// </summary>
internal sealed class FlowArrows
{
    /// <summary>
    /// One shared clock keeps arrows on all paths in step. A per-path offset shifts the phase.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// SPEED is in mm/s. SPACING, LENGTH and WIDTH are in mm.
    /// </summary>
    public const double SPEED = 4.0;
    public const double SPACING = 3.0;
    public const double LENGTH = 1.4;
    public const double WIDTH = 1.4;

    private readonly Canvas _layer;
    private readonly Point[] _path;
    public double Length { get; init; }

    private double _scale = 5.0;
    private Point[] _points = [];
    private double _pathOffset = 0;

    private bool _isActive;

    private FlowArrows(Point[] path)
    {
        _path = path;
        // Path length in mm. A path with fewer than two points has length 0.
        Length = _path.Length <= 1 ? 0
            : Enumerable.Range(0, _path.Length - 1).Sum(i => GetLength(_path[i], _path[i + 1]));

        // The layer ignores hit tests, so clicks reach the nodes below it.
        _layer = new()
        {
            IsHitTestVisible = false,
            Visibility = Visibility.Hidden
        };
        // The per-frame handler is removed when the layer leaves the tree, so it stops rendering.
        _layer.Unloaded += (_, _) => Stop();
    }

    #region External functions
    public static FlowArrows Create(Canvas canvas, IEnumerable<Point> points)
    {
        FlowArrows fa = new([.. points]);
        canvas.Children.Add(fa._layer);
        return fa;
    }

    public void Scale(double scale) => _scale = scale;

    public void Update((bool Forward, double Offset)? flow)
    {
        if (flow is not (var dir, var offset))
        {
            Stop();
            return;
        }

        // Backward flow walks a reversed copy of the path.
        _points = dir ? _path : [.. _path.Reverse()];
        _pathOffset = offset;

        // Subscribes only once, however often Update is called.
        if (!_isActive)
        {
            CompositionTarget.Rendering += OnRendering;
            _isActive = true;
        }
        _layer.Visibility = Visibility.Visible;
        Render();
    }
    #endregion

    #region Helper functions

    /// <summary>
    /// Event handler to render a frame of the flow arrow animation at a time.
    /// </summary>
    private void OnRendering(object? sender, EventArgs args)
        => Render();

    /// <summary>
    /// Renders a frame of the flow arrow animation at a time.
    /// </summary>
    private void Render()
    {
        // Phase of the first arrow in [0, SPACING). The second modulo keeps it non-negative when
        // the first is negative. Example: 10 s and offset 2 give 38 % 3 = 2, so arrows sit at 2,
        // 5, 8 mm and so on.
        double t = ((Clock.Elapsed.TotalSeconds * SPEED - _pathOffset)
            % SPACING + SPACING) % SPACING;
        int i = 0;
        for (; t <= Length; t += SPACING)
        {
            var arrow = GetArrow(i++);
            SetPosition(arrow, t);
            arrow.Visibility = Visibility.Visible;
        }
        // Arrows left over from longer frames are hidden and kept for reuse.
        while (i < _layer.Children.Count)
            _layer.Children[i++].Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Retrieves the arrow at a specified index, creating it if necessary.
    /// </summary>
    /// <param name="index">The index of the arrow</param>
    private Polygon GetArrow(int index)
    {
        // Arrows are created lazily and reused by index.
        if (index < _layer.Children.Count)
            return (Polygon)_layer.Children[index];
        Polygon arrow = new()
        {
            Fill = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)),
            IsHitTestVisible = false,
            Points =
            [
                new(-LENGTH / 2, -WIDTH / 2),
                new(0, -WIDTH / 2),
                new(LENGTH / 2, 0),
                new(0, WIDTH / 2),
                new(-LENGTH / 2, WIDTH / 2),
                new(0, 0)
            ],
            RenderTransform = new MatrixTransform(Matrix.Identity)
        };
        _layer.Children.Add(arrow);
        return arrow;
    }

    /// <summary>
    /// Places an arrow at distance <paramref name="t"/> in mm along the path, pointing along
    /// the segment it lies on, in px.
    /// </summary>
    /// <param name="arrow">The arrow, drawn around the origin and pointing along +x</param>
    /// <param name="t">The distance along the path in mm</param>
    private void SetPosition(Polygon arrow, double t)
    {
        int i = 0;
        // Walks whole segments. The last segment takes any remainder, and i + 1 always stays in
        // range.
        for (; i < _points.Length - 2; i++)
        {
            double segment = GetLength(_points[i], _points[i + 1]);
            if (t < segment) break;
            t -= segment;
        }
        Vector dir = Normalize(_points[i], _points[i + 1]);
        Point p = _points[i] + dir * t;
        // Rotation that maps +x onto the segment direction. It is then scaled to px and moved to
        // the point.
        Matrix m = new(dir.X, dir.Y, -dir.Y, dir.X, 0, 0);
        m.Scale(_scale, _scale);
        m.Translate(p.X * _scale, p.Y * _scale);
        arrow.RenderTransform = new MatrixTransform(m);
    }

    /// <summary>
    /// Stops the animation and hides the arrows.
    /// </summary>
    private void Stop()
    {
        if (_isActive)
        {
            CompositionTarget.Rendering -= OnRendering;
            _isActive = false;
        }
        // The layer is hidden even when the animation was not running.
        _layer.Visibility = Visibility.Hidden;
    }

    #region Vector functions
    /// <summary>
    /// Simple function to calculate the length of a vector from <paramref name="start"/>
    /// to <paramref name="end"/> in a coordinate plane.
    /// </summary>
    private static double GetLength(Point start, Point end)
    {
        double dx = end.X - start.X, dy = end.Y - start.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Calculates the unit vector pointing from <paramref name="p1"/> to <paramref name="p2"/>.
    /// </summary>
    private static Vector Normalize(Point p1, Point p2)
    {
        Vector vec = p2 - p1;
        // A zero-length segment yields a zero vector instead of NaN.
        if (vec.Length > 0) vec.Normalize();
        return vec;
    }
    #endregion
    #endregion
}
