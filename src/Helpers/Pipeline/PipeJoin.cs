/*
 * Draws a pipe junction as a small square polygon whose sides carry arrow notches showing which
 * connected edges flow into or out of it, and hit-tests clicks against that square. Draw must run
 * first so that Scale has a polygon to fill in. Scale reads the Inputs and Outputs sets to choose
 * one notch shape per side, builds the outline in unscaled graph units, then multiplies it by the
 * scale and places it on the canvas. Update only resets the stroke colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalveRio.Helpers.Pipeline;

/// <summary>
/// Represents a pipe intersection without any significance.
/// </summary>
public class PipeJoin : INode
{
    #region Constant values

    /// <summary>
    /// Side length of the square in graph units; with POINT 0.8 the notches run from 1 to 1 + 2 *
    /// 0.8 = 2.6 along each side, centred on 1.8 = SIZE / 2.
    /// </summary>
    public const double SIZE = 3.6;

    /// <summary>
    /// Depth of a notch apex; a side carrying notches for both directions uses half of it for each
    /// half of the crossed shape.
    /// </summary>
    public const double POINT = 0.8;

    #endregion

    // variables required for drawing
    private Polygon? _rect;

    public double CenterX { get; set; }

    public double CenterY { get; set; }

    public string Label => "";

    public ISet<IEdge> Inputs { get; init; }

    public ISet<IEdge> Outputs { get; init; }

    public PipeJoin(double x, double y)
    {
        this.CenterX = x;
        this.CenterY = y;
        // Both sets start empty, so a junction with no edges gets a plain square with no notches.
        this.Inputs = new HashSet<IEdge>();
        this.Outputs = new HashSet<IEdge>();
    }

    public void Draw(Canvas canvas)
    {
        // A new Polygon is created and added on every call, and it has no points until Scale sets
        // them.
        this._rect = new Polygon()
        {
            Fill = Brushes.Black,
            Stroke = Brushes.Black,
        };
        canvas.Children.Add(this._rect);
    }

    /// <summary>
    /// Builds the outline clockwise from the top-left corner (0, 0) along top, right, bottom and
    /// left. Each side gets a two-direction shape, an outward point when only outputs reach past
    /// it, an inward point when only inputs do, or stays straight.
    /// </summary>
    public void Scale(double scale)
    {
        // check distinct edges in each direction
        var front = this.Inputs.Any(e => e.Start.CenterY < this.CenterY && (!e.Orientation || e.Start.CenterX == this.CenterX) || e.IsTwoWay && e.End.CenterY < this.CenterY && (!e.Orientation || e.End.CenterX == this.CenterX));
        var back = this.Outputs.Any(e => e.End.CenterY < this.CenterY && (e.Orientation || e.End.CenterX == this.CenterX) || e.IsTwoWay && e.Start.CenterY < this.CenterY && (e.Orientation || e.Start.CenterX == this.CenterX));
        var right = this.Inputs.Any(e => e.Start.CenterX > this.CenterX && (e.Orientation || e.Start.CenterY == this.CenterY) || e.IsTwoWay && e.End.CenterX > this.CenterX && (e.Orientation || e.End.CenterY == this.CenterY));
        var left = this.Outputs.Any(e => e.End.CenterX > this.CenterX && (!e.Orientation || e.End.CenterY == this.CenterY) || e.IsTwoWay && e.Start.CenterX > this.CenterX && (!e.Orientation || e.Start.CenterY == this.CenterY));
        var up = this.Inputs.Any(e => e.Start.CenterY > this.CenterY && (!e.Orientation || e.Start.CenterX == this.CenterX) || e.IsTwoWay && e.End.CenterY > this.CenterY && (!e.Orientation || e.End.CenterX == this.CenterX));
        var down = this.Outputs.Any(e => e.End.CenterY > this.CenterY && (e.Orientation || e.End.CenterX == this.CenterX) || e.IsTwoWay && e.Start.CenterY > this.CenterY && (e.Orientation || e.Start.CenterX == this.CenterX));
        var serving = this.Inputs.Any(e => e.Start.CenterX < this.CenterX && (e.Orientation || e.Start.CenterY == this.CenterY) || e.IsTwoWay && e.End.CenterX < this.CenterX && (e.Orientation || e.End.CenterY == this.CenterY));
        var returning = this.Outputs.Any(e => e.End.CenterX < this.CenterX && (!e.Orientation || e.End.CenterY == this.CenterY) || e.IsTwoWay && e.Start.CenterX < this.CenterX && (!e.Orientation || e.Start.CenterY == this.CenterY));

        // initialize pipe border points
        var pipePoints = new List<Point> { new(0, 0) };

        // create first side
        if (back && front)
        {
            // Inputs and outputs both reach the top: worked numbers give (1,0), (1.8,-0.4),
            // (1.8,0.4), (2.6,0), two half-depth points crossing at the centre of the side.
            pipePoints.AddRange(
            [
                new(1, 0),
                new(1 + POINT, -POINT / 2),
                new(1 + POINT, POINT / 2),
                new(1 + 2 * POINT, 0),
            ]);
        }
        else if (back)
        {
            // Outputs only: the apex at (1.8,-0.8) points out of the square, away from the centre.
            pipePoints.AddRange(
            [
                new(1, 0),
                new(1 + POINT, -POINT),
                new(1 + 2 * POINT, 0),
            ]);
        }
        else if (front)
        {
            pipePoints.AddRange(
            [
                new(1, 0),
                new(1 + POINT, POINT),
                new(1 + 2 * POINT, 0),
            ]);
        }

        // create second side
        pipePoints.Add(new Point(SIZE, 0));

        // The right side runs down x = SIZE, where points beyond SIZE point outward (outputs) and
        // points inside SIZE point inward (inputs).
        if (left && right)
        {
            pipePoints.AddRange(
            [
                new(SIZE, 1),
                new(SIZE + POINT / 2, 1 + POINT),
                new(SIZE - POINT / 2, 1 + POINT),
                new(SIZE, 1 + 2 * POINT),
            ]);
        }
        else if (left)
        {
            pipePoints.AddRange(
            [
                new(SIZE, 1),
                new(SIZE + POINT, 1 + POINT),
                new(SIZE, 1 + 2 * POINT),
            ]);
        }
        else if (right)
        {
            pipePoints.AddRange(
            [
                new(SIZE, 1),
                new(SIZE - POINT, 1 + POINT),
                new(SIZE, 1 + 2 * POINT),
            ]);
        }

        // create third side
        pipePoints.Add(new Point(SIZE, SIZE));

        // The bottom side runs right to left, so its points go from 2.6 back to 1, and SIZE +
        // POINT points outward.
        if (down && up)
        {
            pipePoints.AddRange(
            [
                new(1 + 2 * POINT, SIZE),
                new(1 + POINT, SIZE + POINT / 2),
                new(1 + POINT, SIZE - POINT / 2),
                new(1, SIZE),
            ]);
        }
        else if (down)
        {
            pipePoints.AddRange(
            [
                new(1 + 2 * POINT, SIZE),
                new(1 + POINT, SIZE + POINT),
                new(1, SIZE),
            ]);
        }
        else if (up)
        {
            pipePoints.AddRange(
            [
                new(1 + 2 * POINT, SIZE),
                new(1 + POINT, SIZE - POINT),
                new(1, SIZE),
            ]);
        }

        // create fourth side
        pipePoints.Add(new Point(0, SIZE));

        // The left side runs bottom to top back toward (0, 0); negative X points outward for
        // outputs, positive X points inward for inputs.
        if (serving && returning)
        {
            pipePoints.AddRange(
            [
                new(0, 1 + 2 * POINT),
                new(-POINT / 2, 1 + POINT),
                new(POINT / 2, 1 + POINT),
                new(0, 1),
            ]);
        }
        else if (returning)
        {
            pipePoints.AddRange(
            [
                new(0, 1 + 2 * POINT),
                new(-POINT, 1 + POINT),
                new(0, 1),
            ]);
        }
        else if (serving)
        {
            pipePoints.AddRange(
            [
                new(0, 1 + 2 * POINT),
                new(POINT, 1 + POINT),
                new(0, 1),
            ]);
        }

        // set rect points according to pipe points
        if (this._rect is Polygon rect)
        {
            var points = new PointCollection();

            // Scales the unit-space outline; with scale 10 the corner (3.6, 3.6) becomes (36, 36)
            // pixels.
            foreach (var point in pipePoints.Select(p => new Point(p.X * scale, p.Y * scale)))
            {
                points.Add(point);
            }

            rect.Points = points;

            // set stroke thickness
            rect.StrokeThickness = 2;

            //moving the rect to the right place on the Canvas
            rect.SetValue(Canvas.LeftProperty, (this.CenterX - SIZE / 2) * scale);
            // Offsets by half of SIZE so the square is centred on the node; with CenterX 50 and
            // scale 10, Left is (50 - 1.8) * 10 = 482.
            rect.SetValue(Canvas.TopProperty, (this.CenterY - SIZE / 2) * scale);
        }
    }

    public bool IsInside(double x, double y)
    {
        // Tests an axis-aligned square in unscaled graph units; with the centre at (10, 10), x =
        // 11.8 is inside and 11.9 is outside.
        return Math.Abs(x - this.CenterX) <= SIZE / 2
    && Math.Abs(y - this.CenterY) <= SIZE / 2;
    }

    public void Update(bool isHovering, bool isPressed)
    {
        // set the stroke of the pipe intersection
        if (this._rect is Polygon rect)
        {
            // The hover and press arguments don't affect the junction; the stroke stays black.
            rect.Stroke = Brushes.Black;
        }
    }
}
