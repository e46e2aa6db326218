/*
 * Draws a heat exchanger node on a WPF canvas as a bordered rectangle with a vertical text label,
 * placed by its center in mm and sized in px by a scale factor. Draw must run before Scale and
 * Update have any effect, because both skip the shapes while they are still null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

public class HeatExchanger : INode
{
    /// <summary>
    /// Sizes are in mm; at scale 5 the box is drawn 30 by 120 px.
    /// </summary>
    public const double WIDTH = 6, HEIGHT = 24;

    public double CenterX { get; set; }
    public double CenterY { get; set; }

    public string? Label { get; set; }

    public ISet<IEdge> Inputs { get; init; }
    public ISet<IEdge> Outputs { get; init; }

    private Shape? _rect;
    private TextBlock? _text;

    public HeatExchanger(string label, double x, double y)
    {
        CenterX = x;
        CenterY = y;
        Label = label;
        Inputs = new HashSet<IEdge>();
        Outputs = new HashSet<IEdge>();
    }

    public void Draw(Canvas canvas)
    {
        _rect = new Rectangle()
        {
            Stroke = Brushes.Black,
            Fill = Brushes.WhiteSmoke,
        };
        _text = new TextBlock()
        {
            Text = Label,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new RotateTransform(270),
            SnapsToDevicePixels = true
        };
        canvas.Children.Add(_rect);
        canvas.Children.Add(_text);
    }

    public void Scale(double scale)
    {
        double border = Graph.ToBorder(scale);
        Graph.SetWH(_rect, WIDTH, HEIGHT, scale);
        Graph.SetPos(_rect, CenterX - WIDTH / 2, CenterY - HEIGHT / 2, scale, 0, 0);
        if (_rect != null) _rect.StrokeThickness = border;

        if (_text != null) _text.FontSize = 12;
        // Rotated 270 degrees, the label runs up the box, so its width spans HEIGHT (120 px at
        // scale 5).
        if (_text != null) _text.Width = Math.Round(HEIGHT * scale);
        // The label is anchored at the bottom center and rotated upward from there; the -9 px
        // offset shifts it sideways across the box.
        Graph.SetPos(_text, CenterX, CenterY + HEIGHT / 2, scale, -9, 0);
    }

    /// <summary>
    /// Takes mm, as Graph.GetHover divides px by scale; the edges count as inside.
    /// </summary>
    public bool IsInside(double x, double y)
        => Math.Abs(x - CenterX) <= WIDTH / 2 && Math.Abs(y - CenterY) <= HEIGHT / 2;

    public void Update(bool isHovering, bool isPressed)
    {
        if (_rect == null) return;
        // The pressed shade shows only while hovering.
        _rect.Fill = isHovering ? isPressed ? Brushes.DarkGray : Brushes.LightGray
            : Brushes.WhiteSmoke;
    }
}
