/*
 * Shows the plant's pipe scheme on a zoomable, draggable canvas and lets the operator build,
 * remove and fast-select paths from a source through a pump to a sink. It also lets the operator
 * toggle equipment by clicking its node and switch between path mode and manual valve control.
 * Mouse handlers record the press, decide between a drag and a click, and turn a click into
 * path-editor steps and plant commands. The path being built lives in _lastSource and _path and is
 * shared by the click handler, the HoveringPath preview and UpdateScheme. The mouse, size and
 * plant-update handlers all end in UpdateScheme, which resets every highlight and recolours pipes,
 * pumps and fast-select buttons from plant state, selected paths and the path in progress.
 * FastSelectPaths must be filled before the first redraw, because both the preview and the button
 * colouring read it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using CalveRio.Helpers;
using CalveRio.Helpers.Pipeline;
using CalveRio.Helpers.Plc;

namespace CalveRio.Windows
{
    public partial class PlantSchemeWindow : Window
    {
        /// <summary>
        /// Distance in canvas units the pointer must move away from the press point before a press
        /// counts as a drag. The check measures from _lastMousePos, which is set on button-down and
        /// is not updated while moving. For example, pressing at (100,100) and moving to (140,130)
        /// gives a distance of exactly 50, which starts a drag.
        /// </summary>
        private const double _minMove = 50;

        /// <summary>
        /// Shortcut that reads the plant's graph afresh on each access.
        /// </summary>
        private static SelrafenGraph Graph => App.Plant.Graph;
        /// <summary>
        /// Continuous zoom factor; 5 matches the 1550×900 layout size used in OnSizeChanged. The
        /// graph is only ever drawn or scaled at RoundedScale, which snaps to the nearest 0.5: 4.3
        /// doubles to 8.6, rounds to 9 and halves to 4.5. An exact midpoint such as 4.25 uses
        /// Math.Round's default to-even rule, so it becomes 8 and then 4.0.
        /// </summary>
        public double Scale { get; set; } = 5.0;
        public double RoundedScale => Math.Round(Scale * 2) / 2;

        /// <summary>
        /// Tentative path used as a green preview and as an extra "selected" path when colouring
        /// the buttons. A hovered fast-select button takes priority; otherwise the preview extends
        /// the path being built in the scheme toward the node under the pointer.
        /// </summary>
        public Path? HoveringPath
        {
            get
            {
                // Deconstructs each button entry into its source and sink; the pump is not needed
                // for the preview.
                foreach (var (button, (source, _, sink)) in FastSelectPaths.Where(b => b.Key.IsMouseOver))
                {
                    // A button whose route is already selected gives no preview, and the search
                    // moves on to the next hovered button or to the canvas.
                    if (Graph.SelectedPaths.Any(p => p.Matches(source, sink))) continue;
                    return Graph.GetFreePath([source, sink], true);
                }

                // Without a source being built, or before the first redraw has filled _hover,
                // there is nothing to preview. The same holds when there are neither waypoints nor
                // a hovered node, since the nodes beyond the source would then be empty.
                if (_lastSource == null || _hover == null || (_hover.Count <= 0 && _path.Count <= 0)) return null;
                // Example: with source S, waypoints [A] and B under the pointer, the nodes are [S,
                // A, B]. If B were already A, it would not be added twice.
                List<INode> nodes = [_lastSource, .. _path];
                if (_hover.Count > 0 && !nodes.Contains(_hover.First())) nodes.Add(_hover.First());
                // A single node (the source alone) cannot form a path, so at least two are
                // required.
                return nodes.Count >= 2 ? Graph.GetFreePath(nodes) : null;
            }
        }

        /// <summary>
        /// Press position on the canvas, set on left-button down and cleared on release; non-null
        /// means a press is in progress and moves may pan.
        /// </summary>
        private Point? _lastMousePos;
        /// <summary>
        /// Once set during a press it stays true until the next button-down or button-up, even if
        /// the pointer returns near the press point.
        /// </summary>
        private bool _mouseDragging;

        /// <summary>
        /// Waypoints clicked after the source, in click order. They are reset only when a new
        /// source is picked and are ignored whenever _lastSource is null.
        /// </summary>
        private List<INode> _path = [];
        /// <summary>
        /// Source chosen in the path editor; null means no path is being built.
        /// </summary>
        private ISource? _lastSource;
        /// <summary>
        /// Hover set captured at button-down. Release acts only on nodes hovered both then and at
        /// release, so pressing on a node and releasing elsewhere does nothing.
        /// </summary>
        private ISet<INode>? _lastSelected;
        /// <summary>
        /// Nodes under the pointer as of the last UpdateScheme; null only before the first redraw.
        /// </summary>
        private ISet<INode>? _hover;

        /// <summary>
        /// Maps each route button to its source, pump and sink. The sink and source drive selection
        /// and colouring, while the pump's IsActive disables the button. It is assigned in the
        /// constructor, before anything reads it.
        /// </summary>
        protected Dictionary<Button, (ISource? Source, Pump Pump, ISink? Sink)> FastSelectPaths = null!;

        public PlantSchemeWindow()
        {
            // Must run first, because every named menu item, canvas and button used below is
            // created here.
            InitializeComponent();

            // Update checking is offered only when an update URL is configured.
            Menu_Help_CheckForUpdates.IsEnabled = App.Config.UpdateUrl != null;

            // Create graph lines
            Graph.Draw(SchemeCanvas, RoundedScale);

            // Create button dictionary
            FastSelectPaths = new()
            {
                [FastSelectButton_MW1_Press1] = (Graph.MW1, Graph.MP1, Graph.Press1),
                [FastSelectButton_MW2_Press1] = (Graph.MW2, Graph.MP2, Graph.Press1),
                [FastSelectButton_MW1_Press2] = (Graph.MW1, Graph.MP1, Graph.Press2),
                [FastSelectButton_MW2_Press2] = (Graph.MW2, Graph.MP2, Graph.Press2),

                [FastSelectButton_MW1_Tank1] = (Graph.MW1, Graph.MP1, Graph.Tank1),
                [FastSelectButton_MW2_Tank1] = (Graph.MW2, Graph.MP2, Graph.Tank1),
                [FastSelectButton_MW1_Tank2] = (Graph.MW1, Graph.MP1, Graph.Tank2),
                [FastSelectButton_MW2_Tank2] = (Graph.MW2, Graph.MP2, Graph.Tank2),
                [FastSelectButton_MW1_Tank3] = (Graph.MW1, Graph.MP1, Graph.Tank3),
                [FastSelectButton_MW2_Tank3] = (Graph.MW2, Graph.MP2, Graph.Tank3),
                [FastSelectButton_MW1_Tank4] = (Graph.MW1, Graph.MP1, Graph.Tank4),
                [FastSelectButton_MW2_Tank4] = (Graph.MW2, Graph.MP2, Graph.Tank4),
                [FastSelectButton_MW1_Tank5] = (Graph.MW1, Graph.MP1, Graph.Tank5),
                [FastSelectButton_MW2_Tank5] = (Graph.MW2, Graph.MP2, Graph.Tank5)
            };

            // Subscribe to update events if plant present
            if (App.Plant is not null)
            {
                // Shows the not-connected text with the configured port until the first OnUpdate
                // replaces it.
                Status_Connection.Text = "Nein (" + App.Plant.PlcComPort + ")";
                // Every plant update refreshes the status bar and redraws the scheme through
                // OnUpdate.
                App.Plant.Update += OnUpdate;
            }
        }

        /// <summary>
        /// Closing the scheme window ends the whole application, including any open manual control
        /// window.
        /// </summary>
        private void OnClosed(object? sender, EventArgs evt)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Toggles manual control on the plant and keeps exactly one manual control window open
        /// while it is on. Redraws afterwards so that the pipe colouring switches between
        /// valve-based and path-based.
        /// </summary>
        private void Menu_Settings_ManualControl_Changed(object sender, RoutedEventArgs evt)
        {
            if (App.Plant is not null)
                App.Plant.ManualControlMode = Menu_Settings_ManualControl.IsChecked;
            if (Menu_Settings_ManualControl.IsChecked)
            {
                foreach (var window in Application.Current.Windows)
                {
                    // When a manual control window already exists, it is focused instead of a
                    // second one being opened; the return also skips the redraw at the end.
                    if (window is not ManualControlWindow handWindow) continue;
                    handWindow.Focus();
                    return;
                }

                new ManualControlWindow().Show();
            }
            else
            {
                // Leaving manual mode closes every manual control window, clears both clearance
                // overrides in the menu and asks the plant to initialise its paths again.
                foreach (var window in Application.Current.Windows)
                {
                    if (window is ManualControlWindow handWindow)
                        handWindow.Close();
                }

                Menu_Settings_OverridePathClearances.IsChecked = false;
                Menu_Settings_OverrideDryRunClearances.IsChecked = false;
                if (App.Plant is not null) App.Plant.InitializePaths();
            }

            // The plant handlers above have no UI refresh of their own, so the scheme is redrawn
            // immediately with a null sender and no event data.
            OnUpdate(null, null);
        }

        /// <summary>
        /// Passes the menu check to the plant and redraws, since clearances affect which buttons
        /// are enabled.
        /// </summary>
        private void Menu_Settings_OverridePathClearances_Changed(object sender, RoutedEventArgs evt)
        {
            if (App.Plant is not null)
                App.Plant.OverridePathClearances = Menu_Settings_OverridePathClearances.IsChecked;
            OnUpdate(null, null);
        }

        /// <summary>
        /// Same as the path clearance override, but for the dry-run clearance flag.
        /// </summary>
        private void Menu_Settings_OverrideDryRunClearances_Changed(object sender, RoutedEventArgs evt)
        {
            if (App.Plant != null) App.Plant.OverrideDryRunClearances = Menu_Settings_OverrideDryRunClearances.IsChecked;
            OnUpdate(null, null);
        }

        /// <summary>
        /// Opens the data folder in Explorer; any failure to start the process is ignored.
        /// </summary>
        private void Menu_Settings_Directory_Click(object? sender, RoutedEventArgs evt)
        {
            try
            {
                Process.Start("explorer.exe", App.DataPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The "runas" verb asks the shell to start Notepad elevated, which requires
        /// UseShellExecute. If the user declines the elevation prompt, the resulting exception is
        /// swallowed by the empty catch.
        /// </summary>
        private void Menu_Settings_Config_Click(object? sender, RoutedEventArgs evt)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "notepad.exe",
                    Arguments = App.ConfigPath,
                    Verb = "runas",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Because this is an async void event handler, any exception from the awaited check is
        /// raised on the dispatcher rather than returned to a caller.
        /// </summary>
        private async void Menu_Help_CheckForUpdates_Click(object? sender, RoutedEventArgs evt)
        {
            await App.CheckForUpdates(true);
        }

        private void Menu_Help_About_Click(object? sender, RoutedEventArgs evt)
        {
            // Owning the About window keeps it above this window and closes it together with this
            // window.
            new AboutWindow { Owner = this }.Show();
        }

        /// <summary>
        /// Each equipment button sends one plant command. A refused command surfaces as
        /// NoClearanceException and is shown as an error box, while other exceptions propagate.
        /// These handlers do not redraw; their colours change on the next plant update or mouse
        /// event.
        /// </summary>
        private void FastSelectButton_EntryTroughStart_Click(object sender, RoutedEventArgs evt)
        {
            try
            {
                App.Plant?.StartTroughAuger();
            }
            catch (NoClearanceException e)
            {
                MessageBox.Show(e.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Stop command for the trough auger; its button turns red in UpdateScheme while the auger
        /// is not active.
        /// </summary>
        private void FastSelectButton_EntryTroughStop_Click(object sender, RoutedEventArgs evt)
        {
            try
            {
                App.Plant?.StopTroughAuger();
            }
            catch (NoClearanceException e)
            {
                MessageBox.Show(e.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Selects MW1; clicking the switcher node in the scheme toggles between the same two
        /// commands.
        /// </summary>
        private void FastSelectButton_MW1_Click(object sender, RoutedEventArgs evt)
        {
            try
            {
                App.Plant?.SelectMW1();
            }
            catch (NoClearanceException e)
            {
                MessageBox.Show(e.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Selects MW2, with the same clearance handling as MW1.
        /// </summary>
        private void FastSelectButton_MW2_Click(object sender, RoutedEventArgs evt)
        {
            try
            {
                App.Plant?.SelectMW2();
            }
            catch (NoClearanceException e)
            {
                MessageBox.Show(e.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Starts MP1 forward; clicking the MP1 pump node in the scheme toggles between this
        /// command and its stop.
        /// </summary>
        private void FastSelectButton_MP1_Forward_Click(object sender, RoutedEventArgs evt)
        {
            try
            {
                App.Plant?.StartMP1Forward();
            }
            catch (NoClearanceException e)
            {
                MessageBox.Show(e.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stops MP1; its button shows red while MP1 reports the halt state.
        /// </summary>
        private void FastSelectButton_MP1_Stop_Click(object sender, RoutedEventArgs evt)
        {
            try
            {
                App.Plant?.StopMP1();
            }
            catch (NoClearanceException e)
            {
                MessageBox.Show(e.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Starts MP2 forward, mirroring the MP1 button.
        /// </summary>
        private void FastSelectButton_MP2_Forward_Click(object sender, RoutedEventArgs evt)
        {
            try
            {
                App.Plant?.StartMP2Forward();
            }
            catch (NoClearanceException e)
            {
                MessageBox.Show(e.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Stops MP2, mirroring the MP1 stop button.
        /// </summary>
        private void FastSelectButton_MP2_Stop_Click(object sender, RoutedEventArgs evt)
        {
            try
            {
                App.Plant?.StopMP2();
            }
            catch (NoClearanceException e)
            {
                MessageBox.Show(e.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Redraws on entering a route button, because both HoveringPath and the red/green button
        /// colouring depend on which button IsMouseOver.
        /// </summary>
        private void FastSelectButton_Enter(object sender, MouseEventArgs evt)
        {
            UpdateScheme(evt.GetPosition(SchemeCanvas), evt.LeftButton == MouseButtonState.Pressed);
        }

        /// <summary>
        /// Redraws on leaving, so the preview of the button just left disappears.
        /// </summary>
        private void FastSelectButton_Leave(object sender, MouseEventArgs evt)
        {
            UpdateScheme(evt.GetPosition(SchemeCanvas), evt.LeftButton == MouseButtonState.Pressed);
        }

        private void FastSelectButton_Click(object sender, RoutedEventArgs evt)
        {
            // Ignores senders that are not route buttons.
            if (sender is not Button button || !FastSelectPaths.TryGetValue(button, out var tuple)) return;
            // Hands the button's source and sink to the plant, with null in the middle slot; the
            // pump stored with the button is not passed.
            App.Plant?.FastSelect(tuple.Source, null, tuple.Sink);
            OnUpdate(null, null);
            // A fast selection abandons any path that was being built by clicking in the scheme.
            _lastSource = null;
        }

        /// <summary>
        /// Fits the scheme to the window, then switches the button panels between hidden, compact
        /// and large layouts based on the resulting zoom.
        /// </summary>
        private void OnSizeChanged(object? sender, SizeChangedEventArgs evt)
        {
            // Fits a 1550×900 design area. For a 1240×900 window the ratios are 0.8 and 1.0, so
            // the scale is 0.8, Scale becomes 4.0 and the compact layout is chosen. For 1000×900
            // the ratio is about 0.645, Scale is about 3.23 and rounds to 3.0, which hides both
            // panels. Any zoom made with the wheel is overwritten here.
            var scale = Math.Min(evt.NewSize.Width / 1550, evt.NewSize.Height / 900);
            Scale = scale * 5;
            // Resetting the margin also discards any panning done by dragging.
            SchemeCanvas.Margin = new Thickness(
                0
            );
            Graph.Scale(RoundedScale);

            // Update fast select buttons
            switch (RoundedScale)
            {
                // Below a rounded scale of 4, both button panels are collapsed through their
                // parent borders.
                case < 4:
                {
                    // Collapse buttons
                    if (FastSelectButtonsLeft.Parent is Border bl)
                        bl.Visibility = Visibility.Collapsed;
                    if (FastSelectButtonsRight.Parent is Border br)
                        br.Visibility = Visibility.Collapsed;
                    break;
                }
                // Rounded scales from 4 up to 5 use the compact layout; anything above 5 falls to
                // the large layout.
                case <= 5:
                {
                    // Resize buttons and set text to smaller size
                    if (FastSelectButtonsLeft.Parent is Border bl)
                        bl.Visibility = Visibility.Visible;
                    // Fixed indices here require the left panel to have at least four columns and
                    // six rows; the tracks not named keep their XAML sizes.
                    FastSelectButtonsLeft.ColumnDefinitions[0].Width = new GridLength(120);
                    FastSelectButtonsLeft.ColumnDefinitions[3].Width = new GridLength(120);
                    FastSelectButtonsLeft.RowDefinitions[0].Height = new GridLength(45);
                    FastSelectButtonsLeft.RowDefinitions[2].Height = new GridLength(40);
                    FastSelectButtonsLeft.RowDefinitions[4].Height = new GridLength(55);
                    FastSelectButtonsLeft.RowDefinitions[5].Height = new GridLength(55);
                    if (FastSelectButtonsRight.Parent is Border br)
                        br.Visibility = Visibility.Visible;
                    // Only tracks whose Value exceeds 5 are resized. Thin spacers keep their size,
                    // as do star or auto tracks, whose Value is the star factor or 1.
                    foreach (var column in FastSelectButtonsRight.ColumnDefinitions)
                    {
                        if (column.Width.Value > 5) column.Width = new GridLength(120);
                    }
                    
                    foreach (var row in FastSelectButtonsRight.RowDefinitions)
                    {
                        if (row.Height.Value > 5) row.Height = new GridLength(40);
                    }

                    // Route buttons get one common font size; the equipment buttons below are
                    // sized individually.
                    foreach (var button in FastSelectPaths.Keys)
                    {
                        button.FontSize = 14;
                    }

                    // The runs inside the trough and pump buttons are given sizes separate from
                    // their buttons, so each button's symbol can differ in size from its text.
                    FastSelectButton_EntryTrough_Start.FontSize = 12;
                    FastSelectButton_EntryTrough_Start_Run.FontSize = 14;
                    FastSelectButton_EntryTrough_Stop.FontSize = 12;
                    FastSelectButton_EntryTrough_Stop_Run.FontSize = 14;
                    FastSelectButton_MW1.FontSize = 14;
                    FastSelectButton_MW2.FontSize = 14;
                    FastSelectButton_MP1_Stop.FontSize = 14;
                    FastSelectButton_MP1_Stop_Run.FontSize = 18;
                    FastSelectButton_MP1_Forward.FontSize = 14;
                    FastSelectButton_MP1_Forward_Run.FontSize = 18;
                    FastSelectButton_MP2_Stop.FontSize = 14;
                    FastSelectButton_MP2_Stop_Run.FontSize = 18;
                    FastSelectButton_MP2_Forward.FontSize = 14;
                    FastSelectButton_MP2_Forward_Run.FontSize = 18;
                    break;
                }
                default:
                {
                    // Resize buttons and set text to larger size
                    if (FastSelectButtonsLeft.Parent is Border bl)
                        bl.Visibility = Visibility.Visible;
                    // Same tracks as the compact layout, widened to the large sizes.
                    FastSelectButtonsLeft.ColumnDefinitions[0].Width = new GridLength(160);
                    FastSelectButtonsLeft.ColumnDefinitions[3].Width = new GridLength(160);
                    FastSelectButtonsLeft.RowDefinitions[0].Height = new GridLength(60);
                    FastSelectButtonsLeft.RowDefinitions[2].Height = new GridLength(50);
                    FastSelectButtonsLeft.RowDefinitions[4].Height = new GridLength(80);
                    FastSelectButtonsLeft.RowDefinitions[5].Height = new GridLength(80);
                    if (FastSelectButtonsRight.Parent is Border br)
                        br.Visibility = Visibility.Visible;
                    foreach (var column in FastSelectButtonsRight.ColumnDefinitions)
                    {
                        if (column.Width.Value > 5) column.Width = new GridLength(160);
                    }

                    foreach (var row in FastSelectButtonsRight.RowDefinitions)
                    {
                        if (row.Height.Value > 5) row.Height = new GridLength(50);
                    }

                    foreach (var button in FastSelectPaths.Keys)
                    {
                        button.FontSize = 16;
                    }

                    FastSelectButton_EntryTrough_Start.FontSize = 14;
                    FastSelectButton_EntryTrough_Start_Run.FontSize = 18;
                    FastSelectButton_EntryTrough_Stop.FontSize = 14;
                    FastSelectButton_EntryTrough_Stop_Run.FontSize = 18;
                    FastSelectButton_MW1.FontSize = 16;
                    FastSelectButton_MW2.FontSize = 16;
                    FastSelectButton_MP1_Stop.FontSize = 16;
                    FastSelectButton_MP1_Stop_Run.FontSize = 24;
                    FastSelectButton_MP1_Forward.FontSize = 16;
                    FastSelectButton_MP1_Forward_Run.FontSize = 24;
                    FastSelectButton_MP2_Stop.FontSize = 16;
                    FastSelectButton_MP2_Stop_Run.FontSize = 24;
                    FastSelectButton_MP2_Forward.FontSize = 16;
                    FastSelectButton_MP2_Forward_Run.FontSize = 24;
                    break;
                }
            }

            // Redraws with the current pointer state, since scaling moves nodes relative to the
            // pointer.
            UpdateScheme(Mouse.GetPosition(SchemeCanvas), Mouse.LeftButton == MouseButtonState.Pressed);
        }

        /// <summary>
        /// Zooms without touching the button panels. A typical wheel notch reports a delta of 120,
        /// adding 0.24 to Scale, which is clamped to the range 1 to 20. From 5.0, one notch gives
        /// 5.24, which still rounds to 5.0; three notches give 5.72, which rounds to 5.5.
        /// </summary>
        private void SchemeCanvas_MouseWheel(object sender, MouseWheelEventArgs evt)
        {
            Scale = Math.Max(1, Math.Min(20, Scale + evt.Delta / 500.0));
            Graph.Scale(RoundedScale);
            UpdateScheme(evt.GetPosition(SchemeCanvas), evt.LeftButton == MouseButtonState.Pressed);
        }

        private void SchemeCanvas_MouseMove(object sender, MouseEventArgs evt)
        {
            var pos = evt.GetPosition(SchemeCanvas);
            // Panning happens only while a left press recorded on the canvas is in progress.
            if (_lastMousePos is Point lastPos)
            {
                // Update dragging state
                if (!_mouseDragging)
                {
                    // Press-to-current offset; the square root below gives the straight-line
                    // distance compared with _minMove.
                    var lastDx = lastPos.X - pos.X;
                    var lastDy = lastPos.Y - pos.Y;
                    _mouseDragging = Math.Sqrt(lastDx * lastDx + lastDy * lastDy) >= _minMove;
                }

                // Drag
                if (_mouseDragging)
                {
                    // Net horizontal offset: the existing right-minus-left margin plus the pointer
                    // movement since the press.
                    var diffX = SchemeCanvas.Margin.Right - SchemeCanvas.Margin.Left + lastPos.X - pos.X;
                    var diffY = SchemeCanvas.Margin.Bottom - SchemeCanvas.Margin.Top + lastPos.Y - pos.Y;

                    // A positive offset goes into the right or bottom margin and a negative one
                    // into the left or top, so at most one margin per axis is non-zero. For
                    // example, with zero margins, pressing at x=100 and moving to x=40 gives 60,
                    // which sets a right margin of 60 and shifts the canvas left.
                    SchemeCanvas.Margin = new Thickness(diffX > 0 ? 0 : -diffX, diffY > 0 ? 0 : -diffY,
                        diffX < 0 ? 0 : diffX, diffY < 0 ? 0 : diffY);
                }
            }

            // Redraws on every move so hover highlights and the preview follow the pointer.
            UpdateScheme(pos, evt.LeftButton == MouseButtonState.Pressed);
        }

        private void SchemeCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs evt)
        {
            // Starts a possible click or drag; the hover set returned here is what release
            // compares against.
            var pos = evt.GetPosition(SchemeCanvas);
            _lastMousePos = pos;
            _mouseDragging = false;
            _lastSelected = UpdateScheme(pos, evt.LeftButton == MouseButtonState.Pressed);
        }

        /// <summary>
        /// Turns a completed press into path-editor steps and plant commands for each node hovered
        /// at both press and release. Whether the pointer was dragged is not checked, so a drag
        /// that ends over the starting node still counts as a click on it.
        /// </summary>
        private void SchemeCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs evt)
        {
            var pos = evt.GetPosition(SchemeCanvas);
            _lastMousePos = null;
            _mouseDragging = false;
            var clicked = UpdateScheme(pos, evt.LeftButton == MouseButtonState.Pressed)
                .Intersect(_lastSelected ?? new HashSet<INode>()).ToList();
            // A click that hits no node, or leaves the node pressed on, abandons the path being
            // built.
            if (clicked.Count == 0) _lastSource = null;
            foreach (var node in clicked)
            {
                // In manual mode, clicking a controlled valve flips its requested state. The
                // plant-function switch further down still runs, so pumps and augers toggle in
                // this mode as well.
                if (App.Plant?.ManualControlMode ?? false)
                {
                    if (node is ControlledValve valve)
                    {
                        if (valve.WantOpen)
                            App.Plant.CloseV(valve.Nr);
                        else
                            App.Plant.OpenV(valve.Nr);
                    }
                }
                // Path Editor
                else if (_lastSource == null && Graph.SelectedPaths.Any(p => p.Start == node))
                {
                    var path = Graph.SelectedPaths.First(p => p.Start == node);
                    if (!path.HasActivePump)
                        Graph.RemovePath(path);
                }
                else if (_lastSource != null && node is ISink sink)
                {
                    if (Graph.GetFreePath(
                            [_lastSource, .. _path, sink]) is { } p)
                    {
                        Graph.AddPath(p);
                        _lastSource = null;
                    }
                }
                else if (_lastSource != null)
                {
                    if (Graph.GetFreePath(
                            [_lastSource, .. _path, node]) != null)
                        _path.Add(node);
                }
                else if (node is ISource src)
                {
                    _lastSource = src;
                    _path = new List<INode>();
                }
                else
                {
                    _lastSource = null;
                }

                // Equipment toggling runs for every clicked node regardless of which editor branch
                // ran above. A refused command is reported per node, so the remaining clicked
                // nodes are still processed.
                try
                {
                    // Plant Functions
                    switch (node)
                    {
                        case EntryTrough trough:
                            if (trough.IsActive) App.Plant?.StopTroughAuger();
                            else App.Plant?.StartTroughAuger();
                            break;
                        case Rebler rebler:
                            if (rebler.IsActive) App.Plant?.StopRebler();
                            else App.Plant?.StartRebler();
                            break;
                        // Toggles on the requested MW1 selection rather than the confirmed one, so
                        // repeated clicks alternate even before the plant confirms.
                        case Switcher:
                            if (App.Plant?.State.MW1_WantSelected == true)
                                App.Plant?.SelectMW2();
                            else
                                App.Plant?.SelectMW1();
                            break;
                        // Encased augers are told apart by identity; one that is neither Auger1
                        // nor Auger3 matches no case.
                        case EncasedAuger auger when auger == Graph.Auger1:
                            if (auger.IsActive) App.Plant?.StopAuger1();
                            else App.Plant?.StartAuger1();
                            break;
                        case EncasedAuger auger when auger == Graph.Auger3:
                            if (auger.IsActive) App.Plant?.StopAuger3();
                            else App.Plant?.StartAuger3();
                            break;
                        // The conveyor belt node is driven through the Auger2 commands.
                        case ConveyorBelt auger:
                            if (auger.IsActive) App.Plant?.StopAuger2();
                            else App.Plant?.StartAuger2();
                            break;
                        // Pumps are matched by identity; a pump that is none of those listed does
                        // nothing when clicked.
                        case Pump pump when pump == Graph.MP1:
                            if (pump.IsActive) App.Plant?.StopMP1();
                            else App.Plant?.StartMP1Forward();
                            break;
                        case Pump pump when pump == Graph.MP2:
                            if (pump.IsActive) App.Plant?.StopMP2();
                            else App.Plant?.StartMP2Forward();
                            break;
                        case Pump pump when pump == Graph.P12:
                            if (pump.IsActive) App.Plant?.DisableP12();
                            else App.Plant?.EnableP12();
                            break;
                        case Pump pump when pump == Graph.P3:
                            if (pump.IsActive) App.Plant?.DisableP3();
                            else App.Plant?.EnableP3();
                            break;
                        case Pump pump when pump == Graph.P4:
                            if (pump.IsActive) App.Plant?.DisableP4();
                            else App.Plant?.EnableP4();
                            break;
                        case Pump pump when pump == Graph.P5:
                            if (pump.IsActive) App.Plant?.DisableP5();
                            else App.Plant?.EnableP5();
                            break;
                        case Pump pump when pump == Graph.P6:
                            if (pump.IsActive) App.Plant?.DisableP6();
                            else App.Plant?.EnableP6();
                            break;
                    }
                }
                catch (NoClearanceException e)
                {
                    MessageBox.Show(e.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Redraws after the plant and graph changes made above.
            UpdateScheme(pos, evt.LeftButton == MouseButtonState.Pressed);
        }

        /// <summary>
        /// Visualize fast path select button state.
        /// </summary>
        /// <param name="b">Button</param>
        /// <param name="m">Color, 0 Neutral, 1 Green, 2 Red</param>
        /// <param name="disabled">Disabled</param>
        private static void SetFastSelectButton(Button b, int m, bool disabled = false)
        {
            // Enabled state is independent of the colour, so a disabled button can still show
            // green or red; any m other than 1 or 2 gives the neutral colours.
            b.IsEnabled = !disabled;
            if (m == 1)
            {
                b.Background = Brushes.MintCream;
                b.BorderBrush = Brushes.DarkGreen;
                b.Foreground = Brushes.DarkGreen;
            }
            else if (m == 2)
            {
                b.Background = Brushes.MistyRose;
                b.BorderBrush = Brushes.DarkRed;
                b.Foreground = Brushes.DarkRed;
            }
            else
            {
                b.Background = Brushes.LightGray;
                b.BorderBrush = Brushes.DimGray;
                b.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Updates fast path select button.
        /// </summary>
        private void UpdateFastSelectPathButton(IEnumerable<Path> paths, Path? hoverPathDeactivate, Button b)
        {
            // Throws for a button that is not a route button; it is only called with the
            // dictionary's own keys.
            var path = FastSelectPaths[b];
            // Green when any given path, including the hover preview, runs from this button's
            // source to its sink. Red when that route is also the one a click would remove. The
            // button is disabled while its pump runs or when no free route exists between its
            // source and sink.
            SetFastSelectButton(b,
                paths.Any(p => p.Matches(path.Source, path.Sink))
                    ? hoverPathDeactivate?.Matches(path.Source, path.Sink) == true
                        ? 2
                        : 1
                    : 0, path.Pump.IsActive || (Graph.GetFreePath([path.Source, path.Sink], true) == null)
            );
        }

        /// <summary>
        /// Central redraw: clears all highlights, recolours everything from plant state and editor
        /// state, updates the MP1/MP2 target texts and hands the hover set to the graph. It returns
        /// the nodes under the pointer, as an empty set when the pointer is outside the canvas,
        /// provided GetHover treats a null position that way.
        /// </summary>
        private ISet<INode> UpdateScheme(Point? pos, bool down)
        {
            // Check mouse position on canvas
            if (!SchemeCanvas.IsMouseOver) pos = null;

            // Reset graph edge appearance
            foreach (var edge in Graph.Edges)
            {
                edge.Highlight = null;
                edge.Flow = null;
            }

            // Reset graph node appearance
            foreach (var node in Graph.Nodes)
            {
                if (node is Pump p) p.Highlight = null;
            }

            // Update fast select buttons
            SetFastSelectButton(FastSelectButton_EntryTrough_Start,
                App.Plant?.State.TroughAuger_IsActive == true
                    ? 1
                    : 0,
                App.Plant?.State.TroughAuger_HasClearance != true);
            // Stop buttons use red for the stopped state, so red here means the trough auger is
            // not running.
            SetFastSelectButton(FastSelectButton_EntryTrough_Stop,
                App.Plant?.State.TroughAuger_IsActive == true
                    ? 0
                    : 2);
            SetFastSelectButton(FastSelectButton_MW1, App.Plant?.State.MW1_IsSelected == true ? 1 : 0);
            SetFastSelectButton(FastSelectButton_MW2, App.Plant?.State.MW2_IsSelected == true ? 1 : 0);
            SetFastSelectButton(FastSelectButton_MP1_Forward,
                App.Plant?.State.MP1_State == MotorState.Forward
                    ? 1
                    : 0,
                App.Plant?.State.MP1_HasClearance != true);
            SetFastSelectButton(FastSelectButton_MP1_Stop,
                App.Plant?.State.MP1_State == MotorState.Halt
                    ? 2
                    : 0);
            SetFastSelectButton(FastSelectButton_MP2_Forward,
                App.Plant?.State.MP2_State == MotorState.Forward
                    ? 1
                    : 0,
                App.Plant?.State.MP2_HasClearance != true);
            SetFastSelectButton(FastSelectButton_MP2_Stop,
                App.Plant?.State.MP2_State == MotorState.Halt
                    ? 2
                    : 0);

            // Update hover-over buttons
            _hover = Graph.GetHover(pos, RoundedScale);
            // Route buttons currently under the pointer; only the first is used for the removal
            // preview.
            var hoverButtons = FastSelectPaths.Where(b => b.Key.IsMouseOver).ToDictionary();
            Path? hoverPathToDeactivate = null;

            // In manual mode, pipes are coloured per pump from the valve positions, and both
            // target texts show the fixed "Vor" at full size.
            if (App.Plant?.ManualControlMode ?? false)
            {
                foreach (var pump in Graph.Nodes.Where(n => n is Pump).Cast<Pump>())
                {
                    SelrafenGraph.ColorPipesByValves(pump, SelrafenBrushes.Green, pump.State, SelrafenBrushes.DimOrange);
                }

                MP1_Target.Text = "Vor";
                MP2_Target.Text = "Vor";
                MP1_Target.FontSize = MP2_Target.FontSize = 16;
            }
            else
            {
                // Color selected paths and adjacent pipes
                foreach (var path in Graph.SelectedPaths)
                {
                    SelrafenGraph.ColorPipesAdjacentToPath(path, SelrafenBrushes.Green,
                        path.Pumps.Select(p => p.State).FirstOrDefault(n => n != MotorState.Halt),
                        SelrafenBrushes.DimOrange);
                }

                // Color hover path if no application mode or sink button
                var hoverPathFound = false;
                // Removal preview only when no path is being built: hovering the start node of a
                // selected path. A path with a running pump is marked by red pumps and cannot be
                // removed. Otherwise its pipes turn red and it is remembered so its route button
                // also turns red.
                if (_lastSource == null && _hover.Count > 0)
                {
                    var pathHovering = Graph.SelectedPaths.Select(p => (Path?) p)
                        .FirstOrDefault(p => p?.Start == _hover.First());
                    if (pathHovering is {} path)
                    {
                        hoverPathFound = true;
                        if (path.HasActivePump)
                        {
                            foreach (var pump in path.Pumps)
                            {
                                pump.Highlight = SelrafenBrushes.Red;
                            }
                        }
                        else
                        {
                            hoverPathToDeactivate = path;
                            SelrafenGraph.ColorPipesAdjacentToPath(path, SelrafenBrushes.Red);
                        }
                    }
                }

                // Color hover path if sink button
                if (!hoverPathFound && hoverButtons.Count != 0)
                {
                    var pathHovering = Graph.SelectedPaths.Select(p => (Path?) p)
                        .FirstOrDefault(
                            p => p?.Start == hoverButtons.First().Value.Source);
                    if (pathHovering is {} path)
                    {
                        if (path.HasActivePump)
                        {
                            foreach (var pump in path.Pumps)
                            {
                                pump.Highlight = SelrafenBrushes.Red;
                            }
                        }
                        else
                        {
                            hoverPathToDeactivate = path;
                            SelrafenGraph.ColorPipesAdjacentToPath(path, SelrafenBrushes.Red);
                        }
                    }
                }

                // While building, the source's outgoing pipes turn green to show where the path
                // can continue.
                if (_lastSource != null)
                {
                    foreach (var edge in _lastSource.Outputs)
                    {
                        edge.Highlight = SelrafenBrushes.Green;
                    }
                }

                // The tentative path is drawn green with a halted state, after the red removal
                // preview, so where they overlap green is applied last.
                if (HoveringPath is {} hoveringPath)
                    SelrafenGraph.ColorPipesAdjacentToPath(hoveringPath, SelrafenBrushes.Green, MotorState.Halt,
                        SelrafenBrushes.DimOrange);

                // Set pathstring to MP1/MP2 target tank
                var textMP1Path = Graph.SelectedPaths.Select(p => (Path?) p).FirstOrDefault(p => p?.Start == Graph.MW1);
                if (textMP1Path is {} path1)
                {
                    MP1_Target.Text = "⮞ "
                                      + string.Join(" ⮞ ",
                                          path1.Hops.Select(h =>
                                              h.Node is not (Valve or Pump) ? h.Node.Label : null).Where(l =>
                                              !string.IsNullOrWhiteSpace(l)));
                }
                else
                {
                    MP1_Target.Text = "Vor";
                }

                // Same target text for the path starting at MW2.
                var textMP2Path = Graph.SelectedPaths.Select(p => (Path?) p).FirstOrDefault(p => p?.Start == Graph.MW2);
                if (textMP2Path is {} path2)
                {
                    MP2_Target.Text = "⮞ "
                                      + string.Join(" ⮞ ",
                                          path2.Hops.Select(h =>
                                              h.Node is not (Valve or Pump) ? h.Node.Label : null).Where(l =>
                                              !string.IsNullOrWhiteSpace(l)));
                }
                else
                {
                    MP2_Target.Text = "Vor";
                }

                var mp1Length = MP1_Target.Text.Length;
                var mp2Length = MP2_Target.Text.Length;
                // Longer texts get smaller fonts: more than 24 characters gives 8, more than 20
                // gives 10, more than 16 gives 12, more than 12 gives 14, and anything else gives
                // 16. The 7-character "⮞ A ⮞ B" therefore stays at 16, while an 18-character text
                // gets 12.
                MP1_Target.FontSize = (mp1Length > 24 ? 8d : mp1Length > 20 ? 10d : mp1Length > 16 ? 12d : mp1Length > 12 ? 14d : 16d);
                MP2_Target.FontSize = (mp2Length > 24 ? 8d : mp2Length > 20 ? 10d : mp2Length > 16 ? 12d : mp2Length > 12 ? 14d : 16d);
            }

            // Update hover-over buttons
            {
                IEnumerable<Path> paths = Graph.SelectedPaths;

                // The preview is added to the selected paths so the hovered button shows green
                // before it is clicked.
                if (HoveringPath is {} hoverPath)
                    // Also display the hovered path as selected
                    paths = paths.Append(hoverPath);

                foreach (var button in FastSelectPaths)
                {
                    UpdateFastSelectPathButton(paths, hoverPathToDeactivate, button.Key);
                }
            }

            // Runs after every highlight and flow above has been assigned.
            Graph.Update(_hover, down);

            return _hover;
        }

        /// <summary>
        /// Refreshes the status bar from the plant and then redraws the scheme. Menu and click
        /// handlers also call it with a null sender and no event data; neither argument is read.
        /// </summary>
        public void OnUpdate(object? sender, PlantEventArgs? evt)
        {
            // Update status bar
            if (App.Plant is {} plant)
            {
                if (plant.IsPlcConnected)
                {
                    // Shows the port and, when a round-trip time is known, that time in
                    // milliseconds without decimals; 12,400,000 ns shows as "12 ms".
                    Status_Connection.Text = "Ja (" + plant.PlcComPort +
                                             (plant.LastRttNs != null
                                                 ? $", {plant.LastRttNs / 1e6:N0} ms" : "") + ")";
                    // PLC flags are shown as three hex digits (26 becomes "01A") and the error
                    // code as four digits (7 becomes "0007").
                    Status_Plc.Text = plant.LastPlcStatus?.Mode + $" ({plant.LastPlcStatus?.Flags:X3})" +
                                      $" / {plant.LastPlcError?.GetName()} ({(int?) plant.LastPlcError:0000})";
                    // Checks valves 1 to 57: "Ein" if any reports closed, "Aus" if none does but
                    // any is requested closed, and "?" otherwise.
                    Status_CompressedAir.Text = Enumerable.Range(1, 57).Any(plant.State.Valve_IsClosed)
                        ? "Ein"
                        : Enumerable.Range(1, 57).Any(plant.State.Valve_WantClosed)
                            ? "Aus"
                            : "?";
                    // Shows confirmed-open count, then requested-open count, then the 57 total,
                    // e.g. "12 / 14 / 57".
                    Status_ValvesOpen.Text = Enumerable.Range(1, 57).Count(plant.State.Valve_IsOpen) + " / " + 
                                             Enumerable.Range(1, 57).Count(plant.State.Valve_WantOpen) + " / 57";
                }
                else
                {
                    // Without a connection, the last connection error is shown next to the port if
                    // there is one, and the PLC fields are blanked with "-".
                    Status_Connection.Text = plant.PlcConnectionError is {} error ? $"Nein ({plant.PlcComPort}, {error})" : "Nein (" + plant.PlcComPort + ")";
                    Status_Plc.Text = "-";
                    Status_CompressedAir.Text = "-";
                    Status_ValvesOpen.Text = "-";
                }
            }

            // Update scheme
            UpdateScheme(Mouse.GetPosition(SchemeCanvas), Mouse.LeftButton == MouseButtonState.Pressed);
        }
    }
}
