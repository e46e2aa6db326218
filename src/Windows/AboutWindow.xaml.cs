/*
 * Code-behind for an about window that shows the application version and opens hyperlinks, either
 * through the shell's default handler or through explorer.exe. Any failure to start the process is
 * swallowed.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace CalveRio.Windows
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // VersionText only exists after InitializeComponent has loaded the XAML, so it must
            // come after that call.
            VersionText.Text = App.Version.ToString();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs evt)
        {
            try
            {
                // UseShellExecute lets the shell choose the handler for the URI. Where it defaults
                // to false, Process.Start would try to run the URI as an executable.
                Process.Start(new ProcessStartInfo(evt.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private void Hyperlink_RequestNavigate_Explorer(object sender, RequestNavigateEventArgs evt)
        {
            try
            {
                // The URI is passed to explorer.exe as an argument, so explorer decides how to
                // open it.
                Process.Start("explorer.exe", evt.Uri.AbsoluteUri);
            }
            catch { }
        }
    }
}
