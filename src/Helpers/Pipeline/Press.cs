/*
 * Draws a press as a circle standing on a notched base frame, with its label and optional capacity
 * text, and hit-tests points against both shapes. Fill state and filling clearance are not stored
 * but read through callbacks passed to the constructor, so every read reflects the caller's
 * current data. Draw creates the three shapes, Scale sizes and positions them for a given scale,
 * and Update recolours them for hover and press, with the circle's fill also depending on the fill
 * state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

/// <summary>
/// Represents a press inside the plant with a certain fill level.
/// </summary>
public class Press : INode, ISink
{
    #region Constant values

    /// <summary>
    /// Diameter in graph units; its half (12) and twelfth (2) set the frame and hit-area
    /// dimensions.
    /// </summary>
    public const double DIAMETER = 24;

    #endregion

    protected readonly Func<FillState> CallbackFillState;

    protected readonly Func<bool> CallbackFillingClearance;

    // variables required for press drawing
    private Polygon? _frame;

    private Ellipse? _circle;

    private TextBlock? _text;

    #region NodeBase methods and properties

    public double CenterX { get; set; }

    public double CenterY { get; set; }

    public string Label { get; set; }

    public ISet<IEdge> Inputs { get; set; }

    public ISet<IEdge> Outputs { get; set; }

    public double TopY => this.CenterY - DIAMETER / 2;

    /// <summary>
    /// Calls the callback on every access, so IsFull and Update always see the latest state.
    /// </summary>
    public FillState FillState => this.CallbackFillState();

    public bool IsFull => this.FillState == FillState.Full;

    public bool HasFillingClearance => this.CallbackFillingClearance();

    /// <summary>
    /// Nullable; Scale and Draw only add the capacity line and extra text offset when a value is
    /// present, though the constructor always sets one.
    /// </summary>
    public int? CapacityLiters { get; set; }

    public Press(string label, double x, double y, int capacityLiters, Func<FillState> cbFillState, Func<bool> cbFillingClearance)
    {
        this.CenterX = x;
        this.CenterY = y;
        this.Label = label;
        this.CapacityLiters = capacityLiters;
        this.CallbackFillState = cbFillState;
        this.CallbackFillingClearance = cbFillingClearance;
        this.Inputs = new HashSet<IEdge>();
        this.Outputs = new HashSet<IEdge>();
    }

    public void Draw(Canvas canvas)
    {
        this._circle = new Ellipse()
        {
            Stroke = Brushes.Black,
            Fill = Brushes.WhiteSmoke
        };

        this._frame = new Polygon()
        {
            Stroke = Brushes.Black,
            Fill = Brushes.WhiteSmoke
        };
        this._text = new TextBlock
        {
            Text = this.CapacityLiters is int lit ? $"{this.Label}\n{lit:N0}" : this.Label,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Canvas children added later draw on top, so the circle covers the frame and the text
        // covers both.
        canvas.Children.Add(this._frame);
        canvas.Children.Add(this._circle);
        canvas.Children.Add(this._text);
    }

    public void Scale(double scale)
    {
        // calculate stroke thickness
        var border = Graph.ToBorder(scale);

        // draw circle with border
        if (this._circle is Ellipse circle)
        {
            circle.StrokeThickness = border;
        }

        Graph.SetCenter(this._circle, this.CenterX, this.CenterY, DIAMETER, DIAMETER, scale);

        // draw frame with border
        if (this._frame is Polygon frame)
        {
            var points = new PointCollection();
            // With DIAMETER 24 the eight points trace, relative to the centre, (-14,0), (14,0),
            // (14,18), (8,18), (8,14), (-8,14), (-8,18), (-14,18): a base under the lower half of
            // the circle with a cut-out between x = -8 and 8.
            points.Add(Graph.ToPx(this.CenterX - DIAMETER / 2 - DIAMETER / 12, this.CenterY, scale, 0, 0, true));
            points.Add(Graph.ToPx(this.CenterX + DIAMETER / 2 + DIAMETER / 12, this.CenterY, scale, 0, 0, true));
            points.Add(Graph.ToPx(this.CenterX + DIAMETER / 2 + DIAMETER / 12, this.CenterY + DIAMETER / 2 + 3 * DIAMETER / 12, scale, 0, 0, true));
            points.Add(Graph.ToPx(this.CenterX + DIAMETER / 2 - 2 * DIAMETER / 12, this.CenterY + DIAMETER / 2 + 3 * DIAMETER / 12, scale, 0, 0, true));
            points.Add(Graph.ToPx(this.CenterX + DIAMETER / 2 - 2 * DIAMETER / 12, this.CenterY + DIAMETER / 2 + DIAMETER / 12, scale, 0, 0, true));
            points.Add(Graph.ToPx(this.CenterX - DIAMETER / 2 + 2 * DIAMETER / 12, this.CenterY + DIAMETER / 2 + DIAMETER / 12, scale, 0, 0, true));
            points.Add(Graph.ToPx(this.CenterX - DIAMETER / 2 + 2 * DIAMETER / 12, this.CenterY + DIAMETER / 2 + 3 * DIAMETER / 12, scale, 0, 0, true));
            points.Add(Graph.ToPx(this.CenterX - DIAMETER / 2 - DIAMETER / 12, this.CenterY + DIAMETER / 2 + 3 * DIAMETER / 12, scale, 0, 0, true));
            frame.Points = points;
            frame.StrokeThickness = border;
        }

        //setting font size to 14 and width to DIAMETER
        if (this._text is TextBlock text)
        {
            text.FontSize = 14;
            // Width matches the circle and Left starts at its left edge, so centred alignment puts
            // the text over the circle's middle.
            text.Width = DIAMETER * scale;

            //moving text box to the right place on the Canvas
            text.SetValue(Canvas.LeftProperty, (this.CenterX - DIAMETER / 2) * scale);
            // The upward shift is in pixels and not scaled: 20 for two lines (label and capacity),
            // 10 for one, roughly centring the block on CenterY.
            text.SetValue(Canvas.TopProperty, this.CenterY * scale - (this.CapacityLiters is not null ? 20 : 10));
        }
    }

    public bool IsInside(double x, double y)
    {
        // Hit area in graph units: the circle of radius 12, or a rectangle 22 either side of
        // CenterX from CenterY down to CenterY + 42.
        return Math.Sqrt(Math.Pow(this.CenterX - x, 2) + Math.Pow(this.CenterY - y, 2)) <= DIAMETER / 2
            || Math.Abs(x - this.CenterX) <= DIAMETER / 2 + 10
            && y >= this.CenterY
            && y <= this.CenterY + DIAMETER / 2 + 30;
    }

    public void Update(bool isHovering, bool isPressed)
    {
        // Pressed while hovering gives DarkGray, hovering alone gives LightGray, otherwise
        // WhiteSmoke.
        var fill = isHovering && isPressed ? Brushes.DarkGray : isHovering ? Brushes.LightGray : Brushes.WhiteSmoke;

        if (this._circle is Ellipse circle)
        {
            // The circle's brush comes from SelrafenBrushes.ForFillState, which is given both the
            // current fill state and the hover colour; the frame uses the hover colour directly.
            circle.Fill = SelrafenBrushes.ForFillState(this.FillState, fill);
        }

        if (this._frame is Polygon frame)
        {
            frame.Fill = fill;
        }
    }

    #endregion
}
