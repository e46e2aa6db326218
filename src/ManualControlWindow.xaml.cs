/*
 * Builds a manual control panel for the plant held in App.Plant, with one generated button per
 * valve and fixed buttons for the motors, stirrers, augers and pumps. Clicks go straight to plant
 * commands, and each toggle first reads the current State to decide whether to start or stop. The
 * panel keeps no state of its own. It repaints all colours and the status text from the plant's
 * State each time the plant raises Update. The Update subscription made in the constructor is
 * removed on close, and closing also unchecks the matching menu entry in any open
 * PlantSchemeWindow.
 */
using CalveRio.Helpers;
using CalveRio.Windows;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalveRio
{
    public partial class ManualControlWindow : Window
    {
        /// <summary>
        /// Creates the valve buttons in code and then subscribes to plant updates, so the buttons
        /// exist before the first OnUpdate indexes them.
        /// </summary>
        public ManualControlWindow()
        {
            InitializeComponent();
            // Buttons V1 to V57 control valves. V58 is created the same way but switches between
            // the two mash tubs, so the loop runs to 58.
            for (int valve = 1; valve <= 58; ++valve)
            {
                Button valveButton = new Button();
                valveButton.Content = $"V{valve}";
                // Lays the buttons out in columns of ten, 50 pixels apart across and 40 pixels
                // apart down, using the left and top margins. For example, V23 gives (22/10)*50 =
                // 100 and (22%10)*40 = 80, so it sits at left 110, top 90, in column 3, row 3.
                valveButton.Margin = new Thickness(10 + (valve - 1) / 10 * 50, 10 + (valve - 1) % 10 * 40, 10, 10);
                valveButton.BorderThickness = new Thickness(2);
                valveButton.FontWeight = FontWeights.Bold;
                valveButton.VerticalAlignment = VerticalAlignment.Top;
                valveButton.HorizontalAlignment = HorizontalAlignment.Left;
                valveButton.Height = 30;
                valveButton.Width = 40;
                valveButton.FontSize = 14;
                // An implicit Border style stored in the button's own resources rounds the corners
                // to 5 for this button only, without touching other borders in the window.
                Style style = new Style(typeof(Border));
                style.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(5)));
                valveButton.Resources.Add(typeof(Border), style);
                // One shared lambda serves every generated button. It gets the valve number back
                // from the clicked button's label, not from a captured loop variable.
                valveButton.Click += (sender, evt) =>
                {
                    // The plant is checked on each click because a null plant at construction time
                    // leaves the buttons present but inert.
                    if (App.Plant == null)
                        return;
                    if (sender is not Button button)
                        return;
                    // Depends on the label format set above: "V23" minus its first character
                    // parses to 23. Changing the Content text would make int.Parse throw here.
                    int valveSender = int.Parse($"{button.Content}".Substring(1));
                    // Flips the wanted mash tub selection. If MW1 is wanted, MW2 is selected, and
                    // otherwise MW1, so repeated clicks alternate between them.
                    if (valveSender == 58)
                    {
                        if (App.Plant.State.MW1_WantSelected)
                            App.Plant.SelectMW2();
                        else
                            App.Plant.SelectMW1();
                    }
                    else if (valveSender <= 57)
                    {
                        // Decides on the wanted state, not the measured one. A valve that is
                        // wanted open but still reads closed is therefore closed on click.
                        if (App.Plant.State.Valve_WantOpen(valveSender))
                            App.Plant.CloseV(valveSender);
                        else
                            App.Plant.OpenV(valveSender);
                    }
                };
                // OnUpdate finds button Vn at Children[n-1], so the buttons must be added in this
                // order and be the panel's first 58 children.
                ValvePanel.Children.Add(valveButton);
            }
            // Without a plant, the window never subscribes and never repaints, so all controls
            // keep their default look.
            if (App.Plant == null)
                return;
            App.Plant.Update += OnUpdate;
        }

        /// <summary>
        /// Unsubscribes so the plant stops calling into this closed window. It then unchecks
        /// Menu_Settings_ManualControl in every open PlantSchemeWindow so the menu reflects that
        /// the panel is gone.
        /// </summary>
        private void OnClosed(object? sender, EventArgs evt)
        {
            if (App.Plant != null)
                App.Plant.Update -= OnUpdate;
            // Scans all application windows because no reference to the scheme window is kept
            // here. If several scheme windows are open, each one is unchecked.
            foreach (object window in Application.Current.Windows)
            {
                if (window is PlantSchemeWindow plantSchemeWindow)
                    plantSchemeWindow.Menu_Settings_ManualControl.IsChecked = false;
            }
        }

        /// <summary>
        /// Repaints every control from a full State snapshot on each update, not from a diff, so
        /// the display matches the plant after any event.
        /// </summary>
        public void OnUpdate(object? sender, PlantEventArgs evt)
        {
            // Reads state from the sender rather than App.Plant. Updates from any sender that is
            // not a SelrafenPlant are ignored.
            if (sender is not SelrafenPlant plant)
                return;
            // Also visits index 57, the V58 selector button, so it is coloured by
            // Valve_WantClosed(58) and Valve_IsClosed(58) like the valves.
            for (int valve = 1; valve <= 58; ++valve)
            {
                bool valveWantClosed = plant.State.Valve_WantClosed(valve);
                bool valveIsClosed = plant.State.Valve_IsClosed(valve);
                // The pattern match skips any child at that index that is not a Button instead of
                // throwing.
                if (this.ValvePanel.Children[valve - 1] is Button child)
                {
                    // Border and text show the wanted state: dark red for wanted closed, dark
                    // green otherwise.
                    child.BorderBrush = valveWantClosed ? Brushes.DarkRed : Brushes.DarkGreen;
                    child.Foreground = valveWantClosed ? Brushes.DarkRed : Brushes.DarkGreen;
                    // The background shows the measured state, MistyRose when closed and MintCream
                    // when open. Red text on a mint background therefore means a valve commanded
                    // closed that still reads open.
                    child.Background = valveIsClosed ? Brushes.MistyRose : Brushes.MintCream;
                }
            }
            // Each on/off drive uses one scheme for all three properties: dark green on MintCream
            // when active, dark red on MistyRose when inactive.
            this.ReblerButton.BorderBrush = plant.State.Rebler_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.ReblerButton.Foreground = plant.State.Rebler_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.ReblerButton.Background = plant.State.Rebler_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.TroughAugerButton.BorderBrush = plant.State.TroughAuger_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.TroughAugerButton.Foreground = plant.State.TroughAuger_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.TroughAugerButton.Background = plant.State.TroughAuger_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.StirrerMW1Button.BorderBrush = plant.State.MW1_Stirrer_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.StirrerMW1Button.Foreground = plant.State.MW1_Stirrer_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.StirrerMW1Button.Background = plant.State.MW1_Stirrer_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.StirrerMW2Button.BorderBrush = plant.State.MW2_Stirrer_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.StirrerMW2Button.Foreground = plant.State.MW2_Stirrer_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.StirrerMW2Button.Background = plant.State.MW2_Stirrer_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.Auger1Button.BorderBrush = plant.State.Auger1_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger1Button.Foreground = plant.State.Auger1_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger1Button.Background = plant.State.Auger1_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.Auger2Button.BorderBrush = plant.State.Auger2_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger2Button.Foreground = plant.State.Auger2_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger2Button.Background = plant.State.Auger2_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.Auger3Button.BorderBrush = plant.State.Auger3_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger3Button.Foreground = plant.State.Auger3_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger3Button.Background = plant.State.Auger3_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            // Each motor has three direction buttons. Only the one matching MP1_State is
            // highlighted, and the other two fall back to SlateGray on WhiteSmoke.
            this.MP1BackwardButton.BorderBrush = plant.State.MP1_State == MotorState.Backward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP1BackwardButton.Foreground = plant.State.MP1_State == MotorState.Backward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP1BackwardButton.Background = plant.State.MP1_State == MotorState.Backward ? Brushes.MintCream : Brushes.WhiteSmoke;
            // The Halt button is highlighted in red, not green, when it matches the current state.
            this.MP1HaltButton.BorderBrush = plant.State.MP1_State == MotorState.Halt ? Brushes.DarkRed : Brushes.SlateGray;
            this.MP1HaltButton.Foreground = plant.State.MP1_State == MotorState.Halt ? Brushes.DarkRed : Brushes.SlateGray;
            this.MP1HaltButton.Background = plant.State.MP1_State == MotorState.Halt ? Brushes.MistyRose : Brushes.WhiteSmoke;
            this.MP1ForwardButton.BorderBrush = plant.State.MP1_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP1ForwardButton.Foreground = plant.State.MP1_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP1ForwardButton.Background = plant.State.MP1_State == MotorState.Forward ? Brushes.MintCream : Brushes.WhiteSmoke;
            this.MP2BackwardButton.BorderBrush = plant.State.MP2_State == MotorState.Backward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP2BackwardButton.Foreground = plant.State.MP2_State == MotorState.Backward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP2BackwardButton.Background = plant.State.MP2_State == MotorState.Backward ? Brushes.MintCream : Brushes.WhiteSmoke;
            this.MP2HaltButton.BorderBrush = plant.State.MP2_State == MotorState.Halt ? Brushes.DarkRed : Brushes.SlateGray;
            this.MP2HaltButton.Foreground = plant.State.MP2_State == MotorState.Halt ? Brushes.DarkRed : Brushes.SlateGray;
            this.MP2HaltButton.Background = plant.State.MP2_State == MotorState.Halt ? Brushes.MistyRose : Brushes.WhiteSmoke;
            this.MP2ForwardButton.BorderBrush = plant.State.MP2_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP2ForwardButton.Foreground = plant.State.MP2_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP2ForwardButton.Background = plant.State.MP2_State == MotorState.Forward ? Brushes.MintCream : Brushes.WhiteSmoke;
            // Pump buttons are green only when the pump's state equals MotorState.Forward. Every
            // other state, including Backward, paints them red.
            this.P12Button.BorderBrush = plant.State.P12_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P12Button.Foreground = plant.State.P12_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P12Button.Background = plant.State.P12_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            this.P3Button.BorderBrush = plant.State.P3_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P3Button.Foreground = plant.State.P3_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P3Button.Background = plant.State.P3_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            this.P4Button.BorderBrush = plant.State.P4_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P4Button.Foreground = plant.State.P4_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P4Button.Background = plant.State.P4_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            this.P5Button.BorderBrush = plant.State.P5_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P5Button.Foreground = plant.State.P5_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P5Button.Background = plant.State.P5_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            this.P6Button.BorderBrush = plant.State.P6_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P6Button.Foreground = plant.State.P6_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P6Button.Background = plant.State.P6_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            // Rebuilds the whole text block, with CRLF line breaks, from the press cross auger
            // state, press clearances, fill levels and the wanted versus actual mash tub
            // selection.
            this.Status.Text = 
                $"Presse Querschnecke: {plant.State.PressCrossAuger_State}\r\n" +
                $"Freigaben:\r\n" +
                $"  Presse 1: {plant.State.Press1_HasClearance}\r\n" +
                $"  Presse 2: {plant.State.Press2_HasClearance}\r\n" +
                $"Füllstände:\r\n" +
                $"  Maischewanne 1: {plant.State.MW1_FillLevel} (ausgewählt-soll: {plant.State.MW1_WantSelected}, ausgewählt-ist: {plant.State.MW1_IsSelected})\r\n" +
                $"  Maischewanne 2: {plant.State.MW2_FillLevel} (ausgewählt-soll: {plant.State.MW2_WantSelected}, ausgewählt-ist: {plant.State.MW2_IsSelected})\r\n" +
                $"  Tank 1: {plant.State.T1_FillLevel}\r\n" +
                $"  Tank 2: {plant.State.T2_FillLevel}\r\n" +
                $"  Tank 3: {plant.State.T3_FillLevel}\r\n" +
                $"  Tank 4: {plant.State.T4_FillLevel}\r\n" +
                $"  Tank 5: {plant.State.T5_FillLevel}\r\n" +
                $"  Tank 6: {plant.State.T6_FillLevel}\r\n" +
                $"  Tank 7: {plant.State.T7_FillLevel}\r\n" +
                $"  Tank 8: {plant.State.T8_FillLevel}\r\n" +
                $"  Tank 9: {plant.State.T9_FillLevel}";

        }

        /// <summary>
        /// Toggles the trough auger based on the last reported TroughAuger_IsActive. This flag may
        /// lag behind a command that has not yet shown up in State.
        /// </summary>
        private void TroughAugerButton_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            // Only NoClearanceException is handled here. Any other exception from the plant call
            // is not caught in this method.
            try
            {
                if (App.Plant.State.TroughAuger_IsActive)
                    App.Plant.StopTroughAuger();
                else
                    App.Plant.StartTroughAuger();
            }
            catch (NoClearanceException ex)
            {
                // The "?? \"\"" keeps MessageBox.Show from getting a null message. The dialog uses
                // the caption "Keine Freigabe" with an error icon and an OK button.
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same toggle pattern as the trough auger, driven by Rebler_IsActive.
        /// </summary>
        private void ReblerButton_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.Rebler_IsActive)
                    App.Plant.StopRebler();
                else
                    App.Plant.StartRebler();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stirrer toggles for each mash tub, each read from its own MW1 or MW2 flag, so the two
        /// stirrers switch independently.
        /// </summary>
        private void StirrerMW1Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.MW1_Stirrer_IsActive)
                    App.Plant.StopStirrerMW1();
                else
                    App.Plant.StartStirrerMW1();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void StirrerMW2Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.MW2_Stirrer_IsActive)
                    App.Plant.StopStirrerMW2();
                else
                    App.Plant.StartStirrerMW2();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The three auger handlers differ only in which flag they read and which Start or Stop
        /// pair they call.
        /// </summary>
        private void Auger1Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.Auger1_IsActive)
                    App.Plant.StopAuger1();
                else
                    App.Plant.StartAuger1();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Auger2Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.Auger2_IsActive)
                    App.Plant.StopAuger2();
                else
                    App.Plant.StartAuger2();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Auger3Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.Auger3_IsActive)
                    App.Plant.StopAuger3();
                else
                    App.Plant.StartAuger3();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The motor direction handlers are direct commands, not toggles. Clicking the direction
        /// already active sends the same command again instead of stopping the motor.
        /// </summary>
        private void MP1BackwardButton_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                App.Plant.StartMP1Backward();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Halting goes through the same clearance handling as starting, so a refused stop is shown
        /// to the user the same way.
        /// </summary>
        private void MP1HaltButton_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                App.Plant.StopMP1();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MP1ForwardButton_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                App.Plant.StartMP1Forward();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MP2BackwardButton_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                App.Plant.StartMP2Backward();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MP2HaltButton_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                App.Plant.StopMP2();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MP2ForwardButton_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                App.Plant.StartMP2Forward();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The pump toggles decide on P12_IsActive, while OnUpdate colours the button from
        /// P12_State. The click and the colour can therefore rest on different state fields.
        /// </summary>
        private void P12Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.P12_IsActive)
                    App.Plant.DisableP12();
                else
                    App.Plant.EnableP12();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same pattern as P12, using P3_IsActive with DisableP3 and EnableP3.
        /// </summary>
        private void P3Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.P3_IsActive)
                    App.Plant.DisableP3();
                else
                    App.Plant.EnableP3();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void P4Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.P4_IsActive)
                    App.Plant.DisableP4();
                else
                    App.Plant.EnableP4();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void P5Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.P5_IsActive)
                    App.Plant.DisableP5();
                else
                    App.Plant.EnableP5();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same pattern for P6, the last pump toggle, using P6_IsActive with DisableP6 and
        /// EnableP6.
        /// </summary>
        private void P6Button_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.P6_IsActive)
                    App.Plant.DisableP6();
                else
                    App.Plant.EnableP6();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
