using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CalveRio.Helpers.Pipeline;

/// <summary>
/// Represents a one-way external valve without any automatic control, used for
/// controlling water intake/outtake from a source/sink.
/// </summary>
/// <param name="label">The label of the valve</param>
/// <param name="x">The x position of the center of the valve in mm</param>
/// <param name="y">The y position of the center of the valve in mm</param>
/// <param name="orientation">
/// How to rotate the rendering of the valve
/// </param>
/// <param name="cbOpen">A callback providing the state of the valve output relay</param>
public class ExternalValve(string label, double x, double y, int orientation,
    Func<bool?> cbOpen) : Valve(x, y, orientation, cbOpen)
{
    public override string Label { get; } = label;

    /// <summary>
    /// The colour shows only the relay state. The label is visible on hover or in manual mode.
    /// </summary>
    public override void Update(bool isHovering, bool isPressed)
    {
        if (_text != null)
            _text.Visibility = isHovering || (App.Plant?.ManualControlMode ?? false)
                ? Visibility.Visible : Visibility.Hidden;

        if (_triangles != null)
            _triangles.Fill = IsOpen ? SelrafenBrushes.Green : SelrafenBrushes.Red;

        // Any state that is not closed draws the open shape.
        if (!IsClosed)
        {
            if (_topLine != null)
                _topLine.Points[1] = _middlePoints.Open.Top;
            if (_bottomLine != null)
                _bottomLine.Points[1] = _middlePoints.Open.Bottom;
        }
        else
        {
            if (_topLine != null)
                _topLine.Points[1] = _middlePoints.Closed.Top;
            if (_bottomLine != null)
                _bottomLine.Points[1] = _middlePoints.Closed.Bottom;
        }
    }
}
