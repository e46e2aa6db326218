using System.Windows.Controls;

namespace CalveRio.Helpers.Pipeline;

public interface INode
{
    double CenterX { get; }

    double CenterY { get; }

    string Label { get; }

    ISet<IEdge> Inputs { get; }

    ISet<IEdge> Outputs { get; }

    void Draw(Canvas canvas);

    void Scale(double scale);

    /// <summary>
    /// Updates the node's appearance based on its state.
    /// </summary>
    /// <param name="isHovering">Whether the mouse is currently hovering over the node or not.</param>
    /// <param name="isPressed">Whether the mouse button is currently pressed while hovering over the node or not.</param>
    void Update(bool isHovering, bool isPressed);

    /// <summary>
    /// Hit test takes unscaled graph coordinates, the same space as CenterX and CenterY, not canvas
    /// pixels.
    /// </summary>
    bool IsInside(double x, double y);
}
