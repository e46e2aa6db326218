/*
 * A valve node that draws its actual state together with a wanted state, which comes from a
 * callback that receives the valve itself, so one shared function can decide for every valve. It
 * also tracks the paths that hold it locked. Update picks the label visibility and the triangle
 * colour according to the plant's manual control mode. It then moves the middle point of both
 * lines to the open or closed geometry.
 */
namespace CalveRio.Helpers.Pipeline;

public class ControlledValve(
    int nr,
    double x,
    double y,
    int orientation,
    Func<bool?> cbOpen,
    Func<Valve, bool> cbWant
) : Valve(x, y, orientation, cbOpen)
{
    protected Func<Valve, bool> CallbackWantOpen = cbWant;
    public int Nr { get; set; } = nr;

    public override string Label => $"V{Nr}";
    /// <summary>
    /// A set, so locking the same path twice has no extra effect; IsLocked stays true until every
    /// path is removed.
    /// </summary>
    public readonly ISet<Path> LockedForPaths = new HashSet<Path>();
    public bool IsLocked => LockedForPaths.Any();
    public bool WantOpen => CallbackWantOpen(this);

    public override void Update(bool isHovering, bool isPressed)
    {
        // In manual mode the label is always visible. Dim colours mark a valve whose actual state
        // has not yet reached the wanted one. A settled valve shows green when open and red when
        // closed, and hovering swaps those two colours.
        if (App.Plant?.ManualControlMode ?? false)
        {
            if (_text is not null) _text.Visibility = System.Windows.Visibility.Visible;
            if (_triangles is not null)
            {
                _triangles.Fill =
                    (!WantOpen && IsClosed && !isHovering) ? SelrafenBrushes.Red
                        : (!WantOpen && IsClosed) ? SelrafenBrushes.Green
                        : (!WantOpen && !IsClosed) ? SelrafenBrushes.DimRed
                        : (WantOpen && !IsOpen) ? SelrafenBrushes.DimGreen
                        : (WantOpen && IsOpen && !isHovering) ? SelrafenBrushes.Green
                        : (WantOpen && IsOpen) ? SelrafenBrushes.Red
                        : Highlight ?? (isHovering ? System.Windows.Media.Brushes.LightGray : System.Windows.Media.Brushes.DarkGray);
            }
        }
        else
        {
            // In automatic mode the label shows only on hover. Only locked valves get state
            // colours; unlocked ones fall back to Highlight or grey.
            if (_text is not null) _text.Visibility = isHovering ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            if (_triangles is not null)
            {
                _triangles.Fill =
                    (IsLocked && !WantOpen && IsClosed) ? SelrafenBrushes.DimOrange
                        : (IsLocked && !WantOpen && !IsClosed) ? SelrafenBrushes.Red
                        : (IsLocked && WantOpen && !IsOpen) ? SelrafenBrushes.Yellow
                        : (IsLocked && WantOpen && IsOpen) ? SelrafenBrushes.Green
                        : Highlight ?? (isHovering ? System.Windows.Media.Brushes.LightGray : System.Windows.Media.Brushes.DarkGray);
            }
        }

        // Any state that is not closed, including one between open and closed, is drawn as open.
        if (!IsClosed)
        {
            if (_topLine is not null) _topLine.Points[1] = _middlePoints.Open.Top;
            if (_bottomLine is not null) _bottomLine.Points[1] = _middlePoints.Open.Bottom;
        }
        else
        {
            if (_topLine is not null) _topLine.Points[1] = _middlePoints.Closed.Top;
            if (_bottomLine is not null) _bottomLine.Points[1] = _middlePoints.Closed.Bottom;
        }
    }
}
