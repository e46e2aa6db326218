/*
 * Draws a pump as a circle with a triangle inside and a label to its right, and colours it from
 * motor state, clearance, selection and the plant's control mode. State, clearance and selection
 * are read through constructor callbacks on every access rather than stored. Draw creates the
 * shapes, Scale sizes and positions them, and Update picks the circle's fill. A non-null Highlight
 * overrides that choice in both control modes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace CalveRio.Helpers.Pipeline;

/// <summary>
/// Represents pumps in Selrafen's facility.
/// </summary>
public class Pump : INode
{
    #region Constant values

    /// <summary>
    /// Diameter in graph units; IsInside and the triangle geometry use the radius of 2.4.
    /// </summary>
    public const double DIAMETER = 4.8;

    #endregion
    //asking for pump state
    protected readonly Func<MotorState> CallbackState;
    //asking for clearance
    protected readonly Func<bool> CallbackClearance;
    //asking if selected
    protected readonly Func<Pump, bool> CallbackSelected;

 //variables required for drawing pump
    private Ellipse? _circle;

    private Polyline? _triangle;

    private TextBlock? _text;

    #region NodeBase methods and properties

    public double CenterX { get; set; }

    public double CenterY { get; set; }

    public string Label { get; set; }

    public ISet<IEdge> Inputs { get; init; }

    public ISet<IEdge> Outputs { get; init; }

    /// <summary>
    /// When set, Update uses this brush as the circle fill instead of the state-based colour.
    /// </summary>
    public Brush? Highlight { get; set; }

    /// <summary>
    /// Only Forward or Backward count as running; any other MotorState is treated as idle.
    /// </summary>
    public bool IsActive => this.State is MotorState.Forward or MotorState.Backward;


    public MotorState State => this.CallbackState();

    public bool HasClearance => this.CallbackClearance();

    /// <summary>
    /// The pump passes itself, so one shared callback can answer for many pumps.
    /// </summary>
    public bool IsSelected => this.CallbackSelected(this);

    public Pump(string label, double x, double y, Func<MotorState> cbState, Func<bool> cbClearance, Func<Pump, bool> cbSelected)
    {
        //setting coordinates, label and callback functions
        this.CenterX = x;
        this.CenterY = y;
        this.Label = label;
        this.CallbackState = cbState;
        this.CallbackClearance = cbClearance;
        this.CallbackSelected = cbSelected;
        this.Inputs = new HashSet<IEdge>();
        this.Outputs = new HashSet<IEdge>();
    }

    public void Draw(Canvas canvas)
    {
        //drawing pump, triangle and pump label
        this._circle = new Ellipse()
        {
            Fill = Brushes.WhiteSmoke,
            Stroke = Brushes.Black
        };

        this._triangle = new Polyline
        {
            Stroke = Brushes.Black,
            StrokeStartLineCap = PenLineCap.Square,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeEndLineCap = PenLineCap.Square
        };

        this._text = new TextBlock
        {
            Text = this.Label,
            TextAlignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };

        canvas.Children.Add(this._circle);
        canvas.Children.Add(this._triangle);
        canvas.Children.Add(this._text);
    }

    public void Scale(double scale)
    {
        var border = Graph.ToBorder(scale);

        if (this._circle is Ellipse circle)
        {
            circle.StrokeThickness = border;
        }

        Graph.SetCenter(this._circle, this.CenterX, this.CenterY, DIAMETER, DIAMETER, scale);

        // calculate triangle rotated normal average
        var x = Math.Cos(0.3306939635357677) * (DIAMETER / 2);
        // x and y are the horizontal and vertical offsets of a point on the circle at a fixed
        // angle, used for the triangle's two upper corners.
        var y = Math.Sin(0.3306939635357677) * (DIAMETER / 2);

        // set polyline points
        if (this._triangle is Polyline triangle)
        {
            var points = new PointCollection();
            // The triangle joins two points on the circle's upper half to the bottom of the
            // circle, with border-sized offsets passed to Graph.ToPx for each point.
            points.Add(Graph.ToPx(this.CenterX - x, this.CenterY - y, scale, border, border / 2));
            points.Add(Graph.ToPx(this.CenterX, this.CenterY + DIAMETER / 2, scale, 0, -border));
            points.Add(Graph.ToPx(this.CenterX + x, this.CenterY - y, scale, -border, border / 2));
            triangle.Points = points;

            // set stroke thickness
            triangle.StrokeThickness = border;
        }

        //setting font size to 14
        if (this._text is TextBlock text)
        {
            text.FontSize = 14;

            //moving text box to the right place on the Canvas
            text.SetValue(Canvas.LeftProperty, (this.CenterX + DIAMETER / 2) * scale + 2);
            // The label starts 2 pixels right of the circle's right edge and is raised 10 pixels
            // to sit about level with the centre; these pixel offsets do not scale.
            text.SetValue(Canvas.TopProperty, this.CenterY * scale - 10);
        }
    }

    public bool IsInside(double x, double y)
    {
        // Hit-tests only the circle (radius 2.4 in graph units), not the label.
        return Math.Sqrt(Math.Pow(this.CenterX - x, 2) + Math.Pow(this.CenterY - y, 2)) <= DIAMETER / 2;
    }

    /// <summary>
    /// In manual mode (a null App.Plant counts as not manual) selection is ignored: running gives
    /// green, or red while hovered; idle with clearance gives yellow, or green while hovered; idle
    /// without clearance gives red. Otherwise selection matters: an idle unselected pump is
    /// LightGray when hovered and WhiteSmoke when not; selected without clearance is red; selected
    /// with clearance is yellow, or green while hovered.
    /// </summary>
    public void Update(bool isHovering, bool isPressed)
    {
        // if pump is manual, use manual pump logic
        if (App.Plant?.ManualControlMode is true && this._circle is Ellipse circleManual)
        {
            // apply pump manual fill with default logic
            circleManual.Fill = this.Highlight
                ?? ( this.IsActive & isHovering ? SelrafenBrushes.Red
                    : this.IsActive ? SelrafenBrushes.Green
                    : this.HasClearance & isHovering ? SelrafenBrushes.Green
                    : !this.HasClearance ? SelrafenBrushes.Red
                    : SelrafenBrushes.Yellow
                );
        }
        else if (this._circle is Ellipse circle)
        {
            // apply pump fill with default logic
            circle.Fill = this.Highlight
                ?? ( this.IsActive & isHovering ? SelrafenBrushes.Red
                    : this.IsActive ? SelrafenBrushes.Green
                    : this.HasClearance && this.IsSelected & isHovering ? SelrafenBrushes.Green
                    : !this.HasClearance || !this.IsSelected
                        ? (this.IsSelected ? SelrafenBrushes.Red : isHovering ? Brushes.LightGray : Brushes.WhiteSmoke)
                    : SelrafenBrushes.Yellow
                );
        }
    }

    #endregion
}
