/*
 * Draws a two-way switch as a short line that tilts to show the current position, with a gray
 * shadow line that tilts to show the requested position. Update reads both positions from
 * callbacks and animates each line's rotation toward its target angle. Draw must run before Scale
 * and Update have shapes to work on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;


namespace CalveRio.Helpers.Pipeline;


public class Switcher : INode
{
	public const double WIDTH = 20.0;
	public const double HEIGHT = 10.0;


	private Line _main = null!;
	private Line _shadow = null!;

	private RotateTransform _mainTransform = null!;
	private RotateTransform _shadowTransform = null!;


	protected Func<int> CallbackIsPosition;
	protected Func<int> CallbackWantPosition;


	public double CenterX { get; set; }
	public double CenterY { get; set; }

	public string Label { get; set; }

	public ISet<IEdge> Inputs { get; init; }
	public ISet<IEdge> Outputs { get; init; }




	public Switcher(string label, double x, double y, Func<int> cbIsPosition, Func<int> cbWantPosition)
	{
		CenterX = x;
		CenterY = y;
		Label = label;
		CallbackIsPosition = cbIsPosition;
		CallbackWantPosition = cbWantPosition;
		Inputs = new HashSet<IEdge>();
		Outputs = new HashSet<IEdge>();
	}




	public void Draw(Canvas canvas)
	{
		_mainTransform = new RotateTransform(0);
		_shadowTransform = new RotateTransform(0);

		_main = new Line {
			Stroke = Brushes.Black,
			RenderTransform = _mainTransform,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
		};
		_shadow = new Line {
			Stroke = Brushes.DarkGray,
			RenderTransform = _shadowTransform,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
		};

		// The shadow is added first so the main line is drawn over it. When both angles match, the
		// main line covers it completely.
		canvas.Children.Add(_shadow);
		canvas.Children.Add(_main);
	}

	public void Scale(double scale)
	{
		if (_mainTransform is not null) _mainTransform.CenterX = CenterX * scale;
		if (_mainTransform is not null) _mainTransform.CenterY = CenterY * scale;
		if (_shadowTransform is not null) _shadowTransform.CenterX = CenterX * scale;
		if (_shadowTransform is not null) _shadowTransform.CenterY = CenterY * scale;

		// The line runs HEIGHT units either side of the center, giving a length of 20 units that
		// matches WIDTH, and it rotates about that center.
		if (_main is not null) _main.X1 = (CenterX - HEIGHT) * scale;
		if (_main is not null) _main.Y1 = CenterY * scale;
		if (_main is not null) _main.X2 = (CenterX + HEIGHT) * scale;
		if (_main is not null) _main.Y2 = CenterY * scale;
		if (_main is not null) _main.StrokeThickness = 1.0 * scale;

		if (_shadow is not null) _shadow.X1 = (CenterX - HEIGHT) * scale;
		if (_shadow is not null) _shadow.Y1 = CenterY * scale;
		if (_shadow is not null) _shadow.X2 = (CenterX + HEIGHT) * scale;
		if (_shadow is not null) _shadow.Y2 = CenterY * scale;
		if (_shadow is not null) _shadow.StrokeThickness = 1.0 * scale;
	}

	public bool IsInside(double x, double y)
	{
		return Math.Abs(x - CenterX) <= WIDTH / 2 && Math.Abs(y - CenterY) <= 5;
	}

	public void Update(bool isHovering, bool isPressed)
	{
		var pos = CallbackIsPosition();
		var wan = CallbackWantPosition();

		// Hovering over a switch that already sits where it is wanted previews the other position
		// on the shadow: a wanted value of 1 becomes 2, and any other value, including 0, becomes
		// 1.
		if (isHovering && wan == pos)
			wan = wan == 1 ? 2 : 1;

		// Position 1 tilts the line to +15 degrees, 0 keeps it level, and any other value tilts it
		// to -15.
		var o = pos switch {
			1 => +15,
			0 => 0,
			_ => -15,
		};

		var O = wan switch {
			1 => +15,
			0 => 0,
			_ => -15,
		};

		if (_mainTransform is not null) _mainTransform.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation {
			From = _mainTransform.Angle,
			To = o,
			Duration = TimeSpan.FromSeconds(Math.Abs(_mainTransform.Angle - o) / (15.0 * 8.0)),
		});
		if (_shadowTransform is not null) _shadowTransform.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation {
			From = _shadowTransform.Angle,
			To = O,
			Duration = TimeSpan.FromSeconds(Math.Abs(_shadowTransform.Angle - O) / (15.0 * 8.0)),
		});
	}
}
