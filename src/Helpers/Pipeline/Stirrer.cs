/*
 * Draws a three-armed stirrer as one polyline of spokes around a center and spins it with an
 * endlessly repeating rotation. Draw builds the shape and animation and leaves them paused. Scale
 * lays out the spokes and the rotation center for a zoom factor, and IsAnimationActive pauses or
 * resumes the spin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;


public class Stirrer
{
	private Polyline _polyline = null!;

	private Storyboard _storyboard = null!;
	private RotateTransform _transform = null!;
	private DoubleAnimation _rotate = null!;


	public double CenterX { get; set; }
	public double CenterY { get; set; }
	public double Radius { get; set; }

	public bool IsRotatingClockwise { get; set; }


	public bool IsAnimationActive
	{
		// Before Draw there is no storyboard, so the getter reports false and the setter does
		// nothing.
		get => !(_storyboard?.GetIsPaused() ?? true);
		set
		{
			if (_storyboard is null) return;
			if (value && _storyboard.GetIsPaused())
				_storyboard.Resume();
			else if (!value && !_storyboard.GetIsPaused())
				_storyboard.Pause();
		}
	}


	public Stirrer(double x, double y, double radius, bool clockwise = true)
	{
		CenterX = x;
		CenterY = y;
		Radius = radius;
		IsRotatingClockwise = clockwise;
	}


	public void Draw(Canvas canvas)
	{
		_transform = new RotateTransform(0);

		_polyline = new Polyline {
			Stroke = Brushes.Black,
			RenderTransform = _transform,
			StrokeLineJoin = PenLineJoin.Round,
		};

		// One full turn takes 4.5 seconds. The direction is read from IsRotatingClockwise only
		// here, so changing it later takes effect on the next Draw.
		_rotate = new DoubleAnimation {
			From = 0.0,
			To = IsRotatingClockwise ? +360.0 : -360.0,
			Duration = new Duration(TimeSpan.FromSeconds(4.5)),
			RepeatBehavior = RepeatBehavior.Forever,
		};
		Storyboard.SetTarget(_rotate, _polyline);

		_storyboard = new Storyboard();
		_storyboard.Children.Add(_rotate);
		Storyboard.SetTargetProperty(_rotate, new PropertyPath("RenderTransform.Angle"));

		canvas.Children.Add(_polyline);
		// Begin followed by Pause starts the clock, so that Resume and Pause can act on it later,
		// while the stirrer stays still at 0 degrees.
		_storyboard.Begin();
		_storyboard.Pause();
	}


	public void Scale(double scale)
	{
		var width = Graph.ToBorder(scale);

		// Arms point straight up and 30 degrees below horizontal on each side, since screen y
		// grows downward, which puts the three arms 120 degrees apart. Each arm returns to the
		// center, so one polyline draws all three.
		var dx = Radius * Math.Cos(double.DegreesToRadians(30.0));
		var dy = Radius * Math.Sin(double.DegreesToRadians(30.0));

		if (_polyline is not null) _polyline.Points = [
			Graph.ToPx(CenterX, CenterY, scale, 0, 0, false),
			Graph.ToPx(CenterX, CenterY - Radius, scale, 0, 0, false),
			Graph.ToPx(CenterX, CenterY, scale, 0, 0, false),
			Graph.ToPx(CenterX + dx, CenterY + dy, scale, 0, 0, false),
			Graph.ToPx(CenterX, CenterY, scale, 0, 0, false),
			Graph.ToPx(CenterX - dx, CenterY + dy, scale, 0, 0, false),
			Graph.ToPx(CenterX, CenterY, scale, 0, 0, false),
		];
		if (_polyline is not null) _polyline.StrokeThickness = width * 1.5;

		if (_transform is not null) _transform.CenterX = Graph.ToPx(CenterX, scale);
		if (_transform is not null) _transform.CenterY = Graph.ToPx(CenterY, scale);
	}
}
