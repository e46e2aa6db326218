/*
 * Draws a tank node as a labeled rectangle whose fill reflects a fill state supplied by a
 * callback, tinted by hover and press. Fill state and filling clearance are read through callbacks
 * on each access, so the tank stores no level of its own. Draw creates the shapes, Scale sizes and
 * places them, and Update recolors the rectangle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;


public class Tank : INode, ISink, ISource
{
	public const double WIDTH = 12.0;
	public const double HEIGHT = 20.0;


	protected Func<FillState> CallbackFillState;
	protected Func<bool> CallbackFillingClearance;


	private Shape _rect = null!;
	private TextBlock _text = null!;


	public double CenterX { get; set; }
	public double CenterY { get; set; }

	public double TopY => CenterY - (HEIGHT / 2.0);
	public double BottomY => CenterY + (HEIGHT / 2.0);


	public string Label { get; set; }

	public FillState FillState => CallbackFillState();
	public bool IsFull => FillState == FillState.Full;
	public bool IsFilled => FillState != FillState.Empty;
	public bool HasFillingClearance => CallbackFillingClearance();

	public ISet<IEdge> Inputs { get; init; }
	public ISet<IEdge> Outputs { get; init; }

	public int? CapacityLiters { get; set; }


	public Tank(string label, double x, double y, int capacityLiters, Func<FillState> cbFillState, Func<bool> cbFillingClearance)
	{
		CenterX = x;
		CenterY = y;
		Label = label;
		CapacityLiters = capacityLiters;
		CallbackFillState = cbFillState;
		CallbackFillingClearance = cbFillingClearance;
		Inputs = new HashSet<IEdge>();
		Outputs = new HashSet<IEdge>();
	}




	public void Draw(Canvas canvas)
	{
		_rect = new Rectangle {
			Stroke = Brushes.Black,
			Fill = Brushes.WhiteSmoke,
		};
		// A capacity adds a second line formatted with thousands separators, for example 1,500.
		// For that case Scale lifts the text 16 pixels instead of 8.
		_text = new TextBlock {
			Text = CapacityLiters is null ? Label : $"{Label}\n{CapacityLiters:N0}",
			TextAlignment = TextAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};

		canvas.Children.Add(_rect);
		canvas.Children.Add(_text);
	}

	public void Scale(double scale)
	{
		var thickness = Graph.ToBorder(scale);

		if (_rect is not null) _rect.Height = Graph.ToPx(HEIGHT, scale);
		if (_rect is not null) _rect.Width = Graph.ToPx(WIDTH, scale);
		if (_rect is not null) _rect.StrokeThickness = thickness;
		if (_rect is not null) _rect.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2) * scale);
		if (_rect is not null) _rect.SetValue(Canvas.TopProperty, (CenterY - HEIGHT / 2) * scale);

		if (_text is not null) _text.Width = Graph.ToPx(WIDTH, scale);
		// Font size is a fixed 12 and is not multiplied by scale.
		if (_text is not null) _text.FontSize = WIDTH;
		if (_text is not null) _text.SetValue(Canvas.LeftProperty, (CenterX - WIDTH / 2) * scale);
		if (_text is not null) _text.SetValue(Canvas.TopProperty, CenterY * scale - (CapacityLiters is null ? 8 : 16));
	}

	public bool IsInside(double x, double y)
	{
		// Tests against the tank body in unscaled model units, with the edges counted as inside.
		return Math.Abs(x - CenterX) <= WIDTH / 2 && Math.Abs(y - CenterY) <= HEIGHT / 2;
	}

	public void Update(bool isHovering, bool isPressed)
	{
		// Does nothing until Draw has created the rectangle.
		if (_rect is null) return;

		var fillState = FillState;

		// Pressed while hovered gives DarkGray, hovered alone gives LightGray, and otherwise
		// WhiteSmoke. SelrafenBrushes.ForFillState then picks the final fill from this color and
		// the fill state.
		var color = (isHovering && isPressed) ? Brushes.DarkGray :
					(isHovering) ? Brushes.LightGray :
					Brushes.WhiteSmoke;

		_rect.Fill = SelrafenBrushes.ForFillState(fillState, color);
	}


}
