/*
 * Shows an available update's version and its size in whole megabytes. On install it downloads the
 * MSI into App.TempPath while driving a progress bar, starts the installer and closes the dialog
 * with a true result. Closing the window cancels a running download through the shared
 * CancellationTokenSource, and that cancellation is ignored. Any other failure shows an error box
 * and puts the dialog back in its initial state so the user can retry.
 */
using CalveRio.Helpers;
using System.IO;
using System.Windows;

namespace CalveRio.Dialogs;

public partial class UpdateDialog : Window
{
    private readonly string Url;

    private readonly CancellationTokenSource Cancellation = new CancellationTokenSource();

    public UpdateDialog(string version, string url, long size)
    {
        Url = url;

        InitializeComponent();

        VersionText.Text = version;
        // Bytes are rounded up to whole megabytes, so 5,300,000 bytes gives 5.05 and shows as 6,
        // formatted with group separators.
        SizeText.Text = Math.Ceiling(size / 1024.0 / 1024.0).ToString("N0");
    }

    private void OnClosed(object sender, EventArgs evt)
    {
        // Cancel runs before Dispose so a pending DownloadInstaller sees the token fire and ends
        // with OperationCanceledException.
        Cancellation.Cancel();
        Cancellation.Dispose();
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs evt)
    {
        Description.Visibility = Visibility.Collapsed;
        DownloadPanel.Visibility = Visibility.Visible;
        InstallButton.IsEnabled = false;

        try
        {
            // Progress<T> is created on the UI thread, so reports are marshalled back to it;
            // values are scaled by 100, so a reported 0.42 shows as 42.
            var progress = new Progress<double>(value =>
            {
                DownloadProgress.Value = value * 100;
            });

            var filename = Path.Combine(App.TempPath, $"CalveRio-{VersionText.Text}.msi");

            await UpdateService.DownloadInstaller(Url, filename, progress, Cancellation.Token);

            StatusText.Text = $"Installer wird gestartet...";

            UpdateService.StartInstaller(filename);

            // Setting DialogResult closes a dialog shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch (Exception err)
        {
            MessageBox.Show($"Das Update konnte nicht installiert werden:\n\n{err.Message}", "Update installieren", MessageBoxButton.OK, MessageBoxImage.Error);
            Description.Visibility = Visibility.Visible;
            DownloadPanel.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
        }
    }
}
