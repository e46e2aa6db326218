/*
 * Node that supplies flow, reporting its bottom edge and whether it holds content.
 */
namespace CalveRio.Helpers.Pipeline;

public interface ISource : INode
{
    double BottomY { get; }

    bool IsFilled { get; }
}
