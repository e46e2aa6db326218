/*
 * Draws a pipeline node as a bordered box, with a small hopper above its right part and a
 * trapezoid foot below, and colors it from an activity callback. Draw creates the shapes and adds
 * them to a canvas, Scale places them for a zoom factor, and Update recolors them for hover.
 * Positions and hit tests use unscaled model units.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;


public class Rebler : INode
{
	public const double WIDTH = 24.0;
	public const double HEIGHT = 12.0;


	protected Func<bool> CallbackActive;

	private TextBlock _text = null!;
	private Rectangle _rect = null!;
	private Polygon _hopperOuter = null!;
	private Polygon _hopperInner = null!;
	private Polygon _bottomInner = null!;
	private Polygon _bottomOuter = null!;


	public double CenterX { get; set; }
	public double CenterY { get; set; }

	public string Label { get; set; }

	public ISet<IEdge> Inputs { get; init; }
	public ISet<IEdge> Outputs { get; init; }


	public bool IsActive => CallbackActive();



	public Rebler(string label, double x, double y, Func<bool> cbActive)
	{
		CenterX = x;
		CenterY = y;
		Label = label;
		CallbackActive = cbActive;
		Inputs = new HashSet<IEdge>();
		Outputs = new HashSet<IEdge>();
	}




	/// <summary>
	/// Canvas paints later children on top, so the hopper outline and both foot shapes sit behind
	/// the box, while the hopper fill is painted over the box.
	/// </summary>
	public void Draw(Canvas canvas)
	{
		_rect = new Rectangle {
			Fill = Brushes.WhiteSmoke,
			Stroke = Brushes.Black,
			StrokeThickness = 2,
		};
		_hopperOuter = new Polygon {
			Fill = Brushes.Black,
		};
		_hopperInner = new Polygon {
			Fill = Brushes.WhiteSmoke,
		};
		_bottomOuter = new Polygon {
			Fill = Brushes.Black,
		};
		_bottomInner = new Polygon {
			Fill = Brushes.WhiteSmoke,
		};
		_text = new TextBlock {
			Text = Label,
			TextAlignment = TextAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};

		canvas.Children.Add(_hopperOuter);
		canvas.Children.Add(_bottomOuter);
		canvas.Children.Add(_bottomInner);
		canvas.Children.Add(_rect);
		canvas.Children.Add(_hopperInner);
		canvas.Children.Add(_text);
	}

	public void Scale(double scale)
	{
		var width = Graph.ToBorder(scale);

		Graph.SetCenter(_rect, CenterX, CenterY, WIDTH, HEIGHT, scale);
		if (_rect is not null) _rect.StrokeThickness = width;

		// Polygons

		var left = CenterX - WIDTH / 2;
		var right = CenterX + WIDTH / 2;
		var top = CenterY - HEIGHT / 2;
		var bottom = CenterY + HEIGHT / 2;

		// With CenterX 100 the box spans 88 to 112 and middle is 108. The hopper then runs from
		// 103 to 113 three units above the top and narrows to 104 to 112 at the top edge.
		var middle = right - 4;
		var narrow = 3;
		var lowest = 5;

		if (_hopperOuter is not null) _hopperOuter.Points = [
			Graph.ToPx(middle - lowest, top - narrow, scale, 0, 0),
			Graph.ToPx(middle - lowest + 1, top, scale, 0, width),
			Graph.ToPx(middle + lowest - 1, top, scale, 0, width),
			Graph.ToPx(middle + lowest, top - narrow, scale, 0, 0),
		];
		// Uses the same points as the outer hopper, but passes the border width as offsets where
		// the outer shape passes zero: positive on the left points and negative on the right.
		if (_hopperInner is not null) _hopperInner.Points = [
			Graph.ToPx(middle - lowest, top - narrow, scale, width, 0),
			Graph.ToPx(middle - lowest + 1, top, scale, width, width),
			Graph.ToPx(middle + lowest - 1, top, scale, -width, width),
			Graph.ToPx(middle + lowest, top - narrow, scale, -width, 0),
		];

		// The foot is 14 units wide one unit above the bottom edge and widens to 18 units two
		// units below it.
		if (_bottomOuter is not null) _bottomOuter.Points = [
			Graph.ToPx(left + 5, bottom - 1, scale, 0, 0), // top left
			Graph.ToPx(right - 5, bottom - 1, scale, 0, 0), // top right
			Graph.ToPx(right - 3, bottom + 2, scale, 0, 0), // bottom right
			Graph.ToPx(left + 3, bottom + 2, scale, 0, 0), // bottom left
		];
		if (_bottomInner is not null) _bottomInner.Points = [
			Graph.ToPx(left + 5, bottom - 1, scale, width, 0),
			Graph.ToPx(right - 5, bottom - 1, scale, -width, 0),
			Graph.ToPx(right - 3, bottom + 2, scale, -width, 0),
			Graph.ToPx(left + 3, bottom + 2, scale, width, 0),
		];

		if (_text is not null) _text.FontSize = HEIGHT;
		if (_text is not null) _text.Width = WIDTH * scale;
		// HEIGHT equals WIDTH / 2, so the text's left edge meets the box's left edge, and the text
		// width matches the box. The 8-pixel lift is not scaled.
		if (_text is not null) _text.SetValue(Canvas.LeftProperty, (CenterX - HEIGHT) * scale);
		if (_text is not null) _text.SetValue(Canvas.TopProperty, CenterY * scale - 8);
	}

	public bool IsInside(double x, double y)
	{
		return Math.Abs(x - CenterX) <= WIDTH / 2 && Math.Abs(y - CenterY) <= HEIGHT / 2;
	}

	public void Update(bool isHovering, bool isPressed)
	{
		// Active and hovered gives red, inactive and hovered gives green, active alone gives
		// green, and anything else gives WhiteSmoke. Each read of IsActive calls the callback
		// again.
		var brush =
			(IsActive && isHovering && isPressed) ? SelrafenBrushes.Red :
			(IsActive && isHovering) ? SelrafenBrushes.Red :
			(!IsActive && isHovering && isPressed) ? SelrafenBrushes.Green :
			(!IsActive && isHovering) ? SelrafenBrushes.Green :
			(IsActive) ? SelrafenBrushes.Green :
			Brushes.WhiteSmoke;

		if (_rect is not null) _rect.Fill = brush;
		if (_hopperInner is not null) _hopperInner.Fill = brush;
		if (_bottomInner is not null) _bottomInner.Fill = brush;
	}


}
