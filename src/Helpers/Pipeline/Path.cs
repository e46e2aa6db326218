/*
 * Models a route as a start node plus ordered edge-and-node hops, deriving ranking figures, the
 * pumps and valves on it, and the controlled valves just beyond it. IsReady requires valves on the
 * route to be open and those at its border closed, all locked. LockValves and UnlockValves add or
 * remove this route in each such valve's LockedForPaths.
 */
namespace CalveRio.Helpers.Pipeline;

public record struct Path(INode Start, (IEdge Edge, INode Node)[] Hops) {
    public readonly int Bends {
        // Adds one for each hop ending at a node that is not a Valve or PipeJoin, and one for each
        // edge whose ends differ in both x and y. A diagonal edge into a Pump adds 2.
        get => Hops
            .Sum(h => (h.Node is Valve or PipeJoin ? 0 : 1)
                + ((h.Edge.Start.CenterX == h.Edge.End.CenterX || h.Edge.Start.CenterY == h.Edge.End.CenterY)
                    ? 0 : 1));
    }

    public readonly double Length {
        // Sums the horizontal plus vertical distance between each edge's endpoint centres.
        get => Hops.Sum(h => Math.Abs(h.Edge.Start.CenterX - h.Edge.End.CenterX)
            + Math.Abs(h.Edge.Start.CenterY - h.Edge.End.CenterY));
    }

    /// <summary>
    /// Last throws when Hops is empty.
    /// </summary>
    public readonly INode End => Hops.Last().Node;
    public readonly IEnumerable<INode> Nodes {
        get {
            var nodes = new List<INode> { Start };
            nodes.AddRange(Hops.Select(h => h.Node));
            return nodes.AsReadOnly();
        }
    }

    public readonly bool Contains(INode node) => Nodes.Any(h => h == node);
    public readonly bool Matches(INode start, INode end) => Matches(start, null, end);
    public readonly bool Matches(INode start, INode? intermediate, INode end) => Start == start && End == end
        && (intermediate is null || Nodes.Any(n => n == intermediate));

    public readonly IEnumerable<Pump> Pumps {
        get => Nodes.Select(n => n as Pump).Where(p => p is not null).Cast<Pump>();
    }

    public readonly IEnumerable<Valve> Valves { get => Nodes.Select(n => n as Valve).Where(v => v is not null).Cast<Valve>(); }

    /// <summary>
    /// Runs TraverseSubgraph from every node on the route with a predicate matching
    /// ControlledValve, ISink and Pump nodes. It keeps each result whose Connection is a
    /// ControlledValve and drops duplicates.
    /// </summary>
    private readonly IEnumerable<ControlledValve> InnerAndBorderValves {
        get => Nodes
            .SelectMany(node => SelrafenGraph
                .TraverseSubgraph(node, (INode n) => n is ControlledValve or ISink or Pump))
            .Select(e => e.Connection as ControlledValve).Where(v => v is not null).Cast<ControlledValve>()
            .Distinct();
    }

    public readonly IEnumerable<ControlledValve> InnerValves {
        get => Nodes.Select(n => n as ControlledValve).Where(v => v is not null).Cast<ControlledValve>();
    }

    public readonly IEnumerable<ControlledValve> BorderValves { get => InnerAndBorderValves.Except(InnerValves); }
    public readonly bool HasActivePump { get => Nodes.Any(n => n is Pump p and { IsActive: true }); }

    public readonly bool IsReady {
        get => InnerValves.All(v => v is { IsOpen: true, WantOpen: true, IsLocked: true })
            && BorderValves.All(v => v is { IsClosed: true, WantOpen: false, IsLocked: true });
    }

    public readonly void LockValves() {
        foreach (var v in InnerAndBorderValves)
            v.LockedForPaths.Add(this);
    }

    /// <summary>
    /// Removal relies on record equality: the same Start and the same Hops array instance, because
    /// arrays compare by reference.
    /// </summary>
    public readonly void UnlockValves() {
        foreach (var v in InnerAndBorderValves)
            v.LockedForPaths.Remove(this);
    }
}
