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
        public ManualControlWindow()
        {
            InitializeComponent();
            for (int Valve = 1; Valve <= 58; ++Valve)
            {
                Button ValveButton = new Button();
                ValveButton.Content = $"V{Valve}";
                ValveButton.Margin = new Thickness(10 + (Valve - 1) / 10 * 50, 10 + (Valve - 1) % 10 * 40, 10, 10);
                ValveButton.BorderThickness = new Thickness(2);
                ValveButton.FontWeight = FontWeights.Bold;
                ValveButton.VerticalAlignment = VerticalAlignment.Top;
                ValveButton.HorizontalAlignment = HorizontalAlignment.Left;
                ValveButton.Height = 30;
                ValveButton.Width = 40;
                ValveButton.FontSize = 14;
                Style style = new Style(typeof(Border));
                style.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(5)));
                ValveButton.Resources.Add(typeof(Border), style);
                ValveButton.Click += (sender, evt) =>
                {
                    if (App.Plant == null)
                        return;
                    if (!(sender is Button Button))
                        return;
                    int ValveSender = int.Parse($"{Button.Content}".Substring(1));
                    if (ValveSender == 58)
                    {
                        if (App.Plant.State.MW1_WantSelected)
                            App.Plant.SelectMW2();
                        else
                            App.Plant.SelectMW1();
                    }
                    else if (ValveSender <= 57)
                    {
                        if (App.Plant.State.Valve_WantOpen(ValveSender))
                            App.Plant.CloseV(ValveSender);
                        else
                            App.Plant.OpenV(ValveSender);
                    }
                };
                ValvePanel.Children.Add(ValveButton);
            }
            if (App.Plant == null)
                return;
            App.Plant.Update += new EventHandler<PlantEventArgs>(OnUpdate);
        }

        private void OnClosed(object? sender, EventArgs evt)
        {
            foreach (object Window in Application.Current.Windows)
            {
                if (Window is PlantSchemeWindow PlantSchemeWindow)
                    PlantSchemeWindow.Menu_Settings_ManualControl.IsChecked = false;
            }
        }

        public void OnUpdate(object? sender, PlantEventArgs evt)
        {
            if (!(sender is SelrafenPlant Plant))
                return;
            for (int Valve = 1; Valve <= 58; ++Valve)
            {
                bool ValveWantClosed = Plant.State.Valve_WantClosed(Valve);
                bool ValveIsClosed = Plant.State.Valve_IsClosed(Valve);
                if (this.ValvePanel.Children[Valve - 1] is Button child)
                {
                    child.BorderBrush = ValveWantClosed ? Brushes.DarkRed : Brushes.DarkGreen;
                    child.Foreground = ValveWantClosed ? Brushes.DarkRed : Brushes.DarkGreen;
                    child.Background = ValveIsClosed ? Brushes.MistyRose : Brushes.MintCream;
                }
            }
            this.ReblerButton.BorderBrush = Plant.State.Rebler_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.ReblerButton.Foreground = Plant.State.Rebler_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.ReblerButton.Background = Plant.State.Rebler_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.TroughAugerButton.BorderBrush = Plant.State.TroughAuger_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.TroughAugerButton.Foreground = Plant.State.TroughAuger_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.TroughAugerButton.Background = Plant.State.TroughAuger_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.StirrerMW1Button.BorderBrush = Plant.State.MW1_Stirrer_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.StirrerMW1Button.Foreground = Plant.State.MW1_Stirrer_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.StirrerMW1Button.Background = Plant.State.MW1_Stirrer_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.StirrerMW2Button.BorderBrush = Plant.State.MW2_Stirrer_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.StirrerMW2Button.Foreground = Plant.State.MW2_Stirrer_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.StirrerMW2Button.Background = Plant.State.MW2_Stirrer_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.Auger1Button.BorderBrush = Plant.State.Auger1_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger1Button.Foreground = Plant.State.Auger1_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger1Button.Background = Plant.State.Auger1_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.Auger2Button.BorderBrush = Plant.State.Auger2_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger2Button.Foreground = Plant.State.Auger2_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger2Button.Background = Plant.State.Auger2_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.Auger3Button.BorderBrush = Plant.State.Auger3_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger3Button.Foreground = Plant.State.Auger3_IsActive ? Brushes.DarkGreen : Brushes.DarkRed;
            this.Auger3Button.Background = Plant.State.Auger3_IsActive ? Brushes.MintCream : Brushes.MistyRose;
            this.MP1BackwardButton.BorderBrush = Plant.State.MP1_State == MotorState.Backward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP1BackwardButton.Foreground = Plant.State.MP1_State == MotorState.Backward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP1BackwardButton.Background = Plant.State.MP1_State == MotorState.Backward ? Brushes.MintCream : Brushes.WhiteSmoke;
            this.MP1HaltButton.BorderBrush = Plant.State.MP1_State == MotorState.Halt ? Brushes.DarkRed : Brushes.SlateGray;
            this.MP1HaltButton.Foreground = Plant.State.MP1_State == MotorState.Halt ? Brushes.DarkRed : Brushes.SlateGray;
            this.MP1HaltButton.Background = Plant.State.MP1_State == MotorState.Halt ? Brushes.MistyRose : Brushes.WhiteSmoke;
            this.MP1ForwardButton.BorderBrush = Plant.State.MP1_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP1ForwardButton.Foreground = Plant.State.MP1_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP1ForwardButton.Background = Plant.State.MP1_State == MotorState.Forward ? Brushes.MintCream : Brushes.WhiteSmoke;
            this.MP2BackwardButton.BorderBrush = Plant.State.MP2_State == MotorState.Backward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP2BackwardButton.Foreground = Plant.State.MP2_State == MotorState.Backward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP2BackwardButton.Background = Plant.State.MP2_State == MotorState.Backward ? Brushes.MintCream : Brushes.WhiteSmoke;
            this.MP2HaltButton.BorderBrush = Plant.State.MP2_State == MotorState.Halt ? Brushes.DarkRed : Brushes.SlateGray;
            this.MP2HaltButton.Foreground = Plant.State.MP2_State == MotorState.Halt ? Brushes.DarkRed : Brushes.SlateGray;
            this.MP2HaltButton.Background = Plant.State.MP2_State == MotorState.Halt ? Brushes.MistyRose : Brushes.WhiteSmoke;
            this.MP2ForwardButton.BorderBrush = Plant.State.MP2_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP2ForwardButton.Foreground = Plant.State.MP2_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.SlateGray;
            this.MP2ForwardButton.Background = Plant.State.MP2_State == MotorState.Forward ? Brushes.MintCream : Brushes.WhiteSmoke;
            this.P12Button.BorderBrush = Plant.State.P12_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P12Button.Foreground = Plant.State.P12_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P12Button.Background = Plant.State.P12_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            this.P3Button.BorderBrush = Plant.State.P3_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P3Button.Foreground = Plant.State.P3_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P3Button.Background = Plant.State.P3_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            this.P4Button.BorderBrush = Plant.State.P4_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P4Button.Foreground = Plant.State.P4_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P4Button.Background = Plant.State.P4_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            this.P5Button.BorderBrush = Plant.State.P5_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P5Button.Foreground = Plant.State.P5_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P5Button.Background = Plant.State.P5_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            this.P6Button.BorderBrush = Plant.State.P6_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P6Button.Foreground = Plant.State.P6_State == MotorState.Forward ? Brushes.DarkGreen : Brushes.DarkRed;
            this.P6Button.Background = Plant.State.P6_State == MotorState.Forward ? Brushes.MintCream : Brushes.MistyRose;
            this.Status.Text = 
                $"Presse Querschnecke: {Plant.State.PressCrossAuger_State}\r\n" +
                $"Freigaben:\r\n" +
                $"  Presse 1: {Plant.State.Press1_HasClearance}\r\n" +
                $"  Presse 2: {Plant.State.Press2_HasClearance}\r\n" +
                $"Füllstände:\r\n" +
                $"  Maischewanne 1: {Plant.State.MW1_FillLevel} (ausgewählt-soll: {Plant.State.MW1_WantSelected}, ausgewählt-ist: {Plant.State.MW1_IsSelected})\r\n" +
                $"  Maischewanne 2: {Plant.State.MW2_FillLevel} (ausgewählt-soll: {Plant.State.MW2_WantSelected}, ausgewählt-ist: {Plant.State.MW2_IsSelected})\r\n" +
                $"  Tank 1: {Plant.State.T1_FillLevel}\r\n" +
                $"  Tank 2: {Plant.State.T2_FillLevel}\r\n" +
                $"  Tank 3: {Plant.State.T3_FillLevel}\r\n" +
                $"  Tank 4: {Plant.State.T4_FillLevel}\r\n" +
                $"  Tank 5: {Plant.State.T5_FillLevel}\r\n" +
                $"  Tank 6: {Plant.State.T6_FillLevel}\r\n" +
                $"  Tank 7: {Plant.State.T7_FillLevel}\r\n" +
                $"  Tank 8: {Plant.State.T8_FillLevel}\r\n" +
                $"  Tank 9: {Plant.State.T9_FillLevel}";

        }

        private void TroughAugerButton_Click(object sender, RoutedEventArgs evt)
        {
            if (App.Plant == null)
                return;
            try
            {
                if (App.Plant.State.TroughAuger_IsActive)
                    App.Plant.StopTroughAuger();
                else
                    App.Plant.StartTroughAuger();
            }
            catch (NoClearanceException ex)
            {
                MessageBox.Show(ex.Message ?? "", "Keine Freigabe", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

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
