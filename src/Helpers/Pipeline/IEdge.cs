using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalveRio.Helpers.Pipeline;

/// <summary>
/// Draw must run before Scale and Update, which only touch the shapes Draw created.
/// </summary>
public interface IEdge
{
    INode Start { get; }

    INode End { get; }

    string Label { get; }

    bool IsTwoWay { get; }

    /// <summary>
    /// false = horizontal
    /// true = vertical
    /// </summary>
    bool Orientation { get; }

    /// <summary>
    /// true = start -> end
    /// false = end -> start
    /// null = not flowing
    /// </summary>
    (bool IsForward, double Position)? Flow { get; set; }

    double FlowLength { get; }

    Brush Highlight { get; set; }

    void Draw(Canvas canvas);

    void Scale(double scale);

    void Update();
}
