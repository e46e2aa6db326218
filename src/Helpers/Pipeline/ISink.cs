/*
 * Node that receives flow, reporting fullness, fill clearance and an optional capacity.
 */
namespace CalveRio.Helpers.Pipeline;

public interface ISink : INode
{
    double TopY { get; }

    bool IsFull { get; }

    bool HasFillingClearance { get; }

    int? CapacityLiters { get; }
}
