using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

/// <summary>
/// Holds nodes and edges. Every Create method adds both endpoints to Nodes and the edge to the
/// endpoints' Inputs/Outputs, and GetPaths relies on that.
/// </summary>
public class Graph
{
    public HashSet<INode> Nodes = [];
    public HashSet<IEdge> Edges = [];

    public Graph() { }

    /// <summary>
    /// Add a new one-way pipe segment to the graph.
    /// </summary>
    /// <param name="start">Start node of the pipe</param>
    /// <param name="end">End node of the pipe</param>
    /// <param name="verticalFirst">
    /// Indicates whether the L for the pipe corner should be drawn beginning vertically,
    /// as opposed to horizontally.
    /// </param>
    /// <param name="label">The label to draw for the pipe above its highest corner</param>
    /// <param name="isTwoWay">Registers the pipe in both directions, as <c>CreateTwoWayPipe</c> does</param>
    public Pipe CreatePipe(INode start, INode end, bool verticalFirst = false, string? label = null,
        double? labelX = null, bool isTwoWay = false)
    {
        // Nodes is a set, so linking an existing node again adds nothing. Both ends must be
        // present or GetPaths throws.
        Nodes.Add(start); Nodes.Add(end);
        Pipe pipe = new(start, end, label, verticalFirst, isTwoWay, labelX);
        start.Outputs.Add(pipe);
        end.Inputs.Add(pipe);
        // A two-way pipe sits in both nodes' Outputs so GetPaths can walk it from either end.
        if (isTwoWay) { start.Inputs.Add(pipe); end.Outputs.Add(pipe); }
        Edges.Add(pipe);
        return pipe;
    }

    /// <summary>
    /// Add a new two-way pipe segment to the graph.
    /// </summary>
    /// <param name="n1">Start node of the pipe (sign is irrelevant)</param>
    /// <param name="n2">End node of the pipe</param>
    /// <param name="verticalFirst">
    /// Indicates whether the L for the pipe corner should be drawn beginning vertically,
    /// as opposed to horizontally.
    /// </param>
    public Pipe CreateTwoWayPipe(INode n1, INode n2, bool verticalFirst = false)
    {
        Nodes.Add(n1); Nodes.Add(n2);
        Pipe pipe = new(n1, n2, null, verticalFirst, true);
        n1.Inputs.Add(pipe); n1.Outputs.Add(pipe);
        n2.Inputs.Add(pipe); n2.Outputs.Add(pipe);
        Edges.Add(pipe);
        return pipe;
    }

    /// <summary>
    /// Add a new inlet to the graph.
    /// </summary>
    /// <param name="start">Start node of the inlet</param>
    /// <param name="end">End node of the inlet</param>
    /// <param name="sideways">Whether the inlet is drawn directly (entering the left side of a <c>ISink</c>)</param>
    public Inlet CreateInlet(INode start, ISink end, bool sideways = false)
    {
        Nodes.Add(start); Nodes.Add(end);
        Inlet inlet = new(start, end, sideways);
        start.Outputs.Add(inlet);
        end.Inputs.Add(inlet);
        Edges.Add(inlet);
        return inlet;
    }

    /// <summary>
    /// Add a new outlet to the graph.
    /// </summary>
    /// <param name="start">Start node of the outlet</param>
    /// <param name="end">End node of the outlet</param>
    public Outlet CreateOutlet(ISource start, INode end)
    {
        Nodes.Add(start); Nodes.Add(end);
        Outlet outlet = new(start, end);
        start.Outputs.Add(outlet);
        end.Inputs.Add(outlet);
        Edges.Add(outlet);
        return outlet;
    }

    /// <summary>
    /// Tries to find a valid path from points[0] to points[^1] that passes
    /// <paramref name="valid"/> at all nodes traversed, while minimizing<br />
    /// <paramref name="cost"/>(path).
    /// </summary>
    /// <returns>
    /// A path satisfying <paramref name="valid"/>, minimizing cost, or <c>null</c> if no
    /// valid path exists.
    /// </returns>
    /// <param name="points">
    /// The points in the path. Will traverse the path in order on the first match.
    /// </param>
    /// <param name="valid">
    /// A function returning true iff the path is valid to go through. Called for each node
    /// in the path, including the first node and excluding the last node.
    /// </param>
    /// <param name="cost">
    /// A cost function to minimize for selecting among multiple valid paths. Called for
    /// each valid path and used as a key to order the paths output.
    /// </param>
    public Path? GetPath(IEnumerable<INode> points, Func<INode, bool>? valid = null,
        Func<Path, int>? cost = null)
    {
        // points is enumerated several times, so it must yield the same sequence each time. Fewer
        // than two points gives null.
        if (points.Count() < 2) return null;
        INode start = points.First();
        List<Path> candidates = [new(start, [])]; // Hops after first are valid by induction

        foreach (var end in points.Skip(1))
        {
            // GetPaths never passes its end node to valid, so each waypoint after the first is
            // checked here before the next leg starts. The first point is never checked.
            if (valid is not null && start != points.First() && !valid(start)) return null;
            List<Path> newCandidates = [];
            foreach (Path prevPath in candidates)
            {
                // The whole prefix is excluded so that a later leg cannot loop back through nodes
                // an earlier leg used.
                var visited = new HashSet<INode>(
                    [prevPath.Start, .. prevPath.Hops.Select(h => h.Node)]); // Need to check for loops at start
                var newPaths = GetPaths(start, end, visited, valid);
                // Candidates multiply per leg: 3 routes for the first leg and 4 for the second
                // give 12.
                foreach (var newPath in newPaths)
                    newCandidates.Add(new Path(
                        prevPath.Start,
                        [.. prevPath.Hops, .. newPath.Hops]));
            }
            if (newCandidates.Count == 0) return null;
            candidates = newCandidates;
            start = end;
        }
        if (candidates.Count == 0) return null;
        // Without a cost all paths tie. OrderBy is stable, so the first path found by the DFS
        // wins.
        cost ??= (Path p) => 0;
        return candidates.OrderBy(cost).First();
    }

    /// <summary>
    /// Uses a DFS to find all paths from start to end that avoid revisiting nodes and
    /// which start at <paramref name="start"/> and end at <paramref name="end"/>.
    /// </summary>
    /// <param name="start">The node to start at</param>
    /// <param name="end">The node to end at</param>
    /// <param name="visited">
    /// A set of nodes which can not be included in this path because they were traversed
    /// previously. Does <b>not</b> include <paramref name="start"/> or
    /// <paramref name="end"/> and is not mutated.
    /// </param>
    /// <param name="valid">A function returning true iff the path is valid to go through</param>
    /// <returns>
    /// A <c>IEnumerable</c> with all paths from start to end that avoid revisits, where
    /// each hop is a tuple of (edge traversed, node arrived at).
    /// </returns>
    public IEnumerable<Path> GetPaths(INode start, INode end, HashSet<INode>? visited = null,
        Func<INode, bool>? valid = null)
    {
        // GetPaths is an iterator, so this check and its exception only run when the result is
        // first enumerated, not at the call.
        if (!Nodes.Contains(start) || !Nodes.Contains(end))
            throw new ArgumentException("Start/end node not contained in graph");
        valid ??= (INode _) => true;

        // A fresh copy per call leaves the caller's set and sibling branches unchanged.
        var newVisited = new HashSet<INode>();
        foreach (var v in visited ?? [])
            newVisited.Add(v);
        newVisited.Add(start);
        visited = newVisited; // For convienence, using previous var is acceptable

        // Only Outputs are followed, so one-way edges are walked from Start to End only.
        foreach (IEdge edge in start.Outputs)
        {
            // A two-way edge reached from its End leads to its Start.
            INode newStart = edge.IsTwoWay && edge.End == start ? edge.Start : edge.End;
            // The end node is accepted without the valid or visited checks. Parallel edges to it
            // each yield a separate path.
            if (newStart == end)
                yield return new Path(start, [(edge, newStart)]);
            else if (valid(newStart) && !visited.Contains(newStart))
                foreach (var newPath in GetPaths(newStart, end, visited, valid))
                    yield return new Path(start,
                        [(edge, newStart), .. newPath.Hops]);
        }
        yield break;
    }

    public void Draw(Canvas canvas, double scale)
    {
        // Canvas background
        Rectangle rect = new()
        {
            Fill = Brushes.White,
            Width = 8000,
            Height = 8000
        };
        // Scale 1 leaves this white 8000×8000 px rectangle unscaled, covering ±4000 px around the
        // canvas origin.
        SetPos(rect, -4000.0, -4000.0, 1.0);
        canvas.Children.Add(rect);

        // Later canvas children draw on top, so nodes cover the ends of edges. Draw creates the
        // shapes that Scale then positions.
        foreach (var edge in Edges)
        {
            edge.Draw(canvas);
            edge.Scale(scale);
        }
        foreach (var node in Nodes)
        {
            node.Draw(canvas);
            node.Scale(scale);
        }
    }

    public void Scale(double scale)
    {
        foreach (var edge in Edges) edge.Scale(scale);
        foreach (var node in Nodes) node.Scale(scale);
    }

    #region "Static" helper functions
    /// <summary>
    /// Rounds to whole pixels. Math.Round sends halves to even: 1.3 mm at scale 5 is 6.5 px, giving
    /// 6.
    /// </summary>
    public static double ToPx(double v, double scale) => Math.Round(v * scale);
    /// <summary>
    /// The px offsets are added before rounding. With round false the result keeps fractional
    /// pixels.
    /// </summary>
    public static Point ToPx(double x, double y, double scale, double dxpx = 0, double dypx = 0,
        bool round = true) // Round to new integer values of x and y this way, then translate
    {
        Point p = new(x * scale + dxpx, y * scale + dypx);
        return round ? new(Math.Round(p.X), Math.Round(p.Y)) : p;
    }
    public static Point ToPx(Point p, double scale) => ToPx(p.X, p.Y, scale);

    /// <summary>
    /// Outline width in px: above 10 gives 4, above 7.5 gives 3, above 4 gives 2, else 1. The
    /// bounds are exclusive, so scale 4 gives 1.
    /// </summary>
    public static double ToBorder(double scale)
        => scale > 10 ? 4 : scale > 7.5 ? 3 : scale > 4 ? 2 : 1;

    /// <summary>
    /// Change the position (using top-left corner) of a FrameworkElement with
    /// positions in mm and a scale in px/mm.
    /// </summary>
    /// <param name="s">The object to transform</param>
    /// <param name="x">x position to set in mm</param>
    /// <param name="y">y position to set in mm</param>
    /// <param name="scale">Current scale in px/mm</param>
    public static void SetPos(FrameworkElement s, double x, double y, double scale,
        double dxpx = 0, double dypx = 0)
    {
        // A null element is ignored. The mm position is rounded, and the px offsets are added
        // after that without rounding.
        s?.SetValue(Canvas.LeftProperty, ToPx(x, scale) + dxpx);
        s?.SetValue(Canvas.TopProperty, ToPx(y, scale) + dypx);
    }

    public static void SetWH(Shape s, double w, double h, double scale)
    {
        if (s != null) s.Width = ToPx(w, scale);
        if (s != null) s.Height = ToPx(h, scale);
    }

    public static void SetCenter(Shape s, double cx, double cy, double w, double h, double scale)
    {
        SetWH(s, w, h, scale);
        SetPos(s, cx - w / 2, cy - h / 2, scale, 0, 0);
    }
    #endregion

    #region Interactive functions
    /// <summary>
    /// Get the nodes a user is hovering over.
    /// </summary>
    /// <param name="p">
    /// The relative position of the mouse in px, with (0,0) being the canvas
    /// origin; or <c>null</c> if not hovering over the pipeline.
    /// </param>
    /// <param name="scale">The scale in px/mm</param>
    /// <returns>All the nodes the user is hovering over</returns>
    public ISet<INode> GetHover(Point? p, double scale)
        => p is Point val ? GetHover(val.X, val.Y, scale) : new HashSet<INode>();

    /// <param name="x">
    /// X position of the mouse in px, with 0 being the canvas origin
    /// </param>
    /// <param name="y">
    /// Y position of the mouse in px, with 0 being the canvas origin
    /// </param>
    /// <param name="scale">The scale in px/mm</param>
    /// <returns>All the nodes the user is hovering over</returns>
    public ISet<INode> GetHover(double x, double y, double scale)
        => Nodes.Where(n => n.IsInside(x / scale, y / scale)).ToHashSet();

    public void Update(ISet<INode> hovering, bool isPressed)
    {
        foreach (var edge in Edges)
            edge.Update();
        foreach (var node in Nodes)
            node.Update(hovering.Contains(node), isPressed);
    }
    #endregion
}
