/*
 * Starts the WPF application: the constructor creates the data and temp folders and loads the
 * configuration, then startup reads the app version and creates Plant from Config.PlcPort. When an
 * update URL is set and automatic updates are on, update checks run shortly after startup and then
 * hourly, with failures ignored. Manual checks pass showResult to report outcomes in message boxes
 * instead of rethrowing. On exit Plant is disposed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CalveRio;

public partial class App : System.Windows.Application
{
	public static readonly string DataPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			"Anlagensteuerung Selrafen");
	public static readonly string ConfigPath = Path.Combine(DataPath, "config.ini");
	public static readonly string InstallPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
			"Anlagensteuerung Selrafen");
	public static readonly string TempPath = Path.Combine(
			Path.GetTempPath(),
			"Anlagensteuerung Selrafen");
	public static Helpers.Config Config { get; private set; } = null!;
	public static Version Version { get; private set; } = new();

	public static Helpers.SelrafenPlant Plant = null!;

	public static Dispatcher MainDispatcher = null!;
	private readonly DispatcherTimer AutoUpdateTimer = new() { Interval = TimeSpan.FromHours(1) };

	public App()
	{
		Directory.CreateDirectory(TempPath);
		Directory.CreateDirectory(DataPath);
		MainDispatcher = Dispatcher;
		string[] args = Environment.GetCommandLineArgs();
		// The first argument after the executable path, if given, replaces the default config file
		// and is resolved to an absolute path.
		Config = new(args.Length >= 2 ? Path.GetFullPath(args[1]) : ConfigPath);
	}

	protected override async void OnStartup(StartupEventArgs evt)
	{
		if (Config == null)
		{
			return;
		}

		// Build metadata after '+' is dropped so System.Version can parse it, e.g. 1.4.2+abc123
		// becomes 1.4.2; without the attribute the version is 0.0.0.
		Version = new(typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0");
		Plant = new(Config.PlcPort);
		base.OnStartup(evt);

		if (Config.UpdateUrl != null && Config.UpdateAuto)
		{
			AutoUpdateTimer.Tick += async (_, _) =>
			{
				try
				{
					await CheckForUpdates();
				}
				catch
				{ }
			};
			AutoUpdateTimer.Start();
			// The first check waits 1.5 seconds after startup, and the timer repeats it hourly;
			// both swallow every exception.
			await Dispatcher.BeginInvoke(async () =>
			{
				await Task.Delay(1500);
				try
				{
					await CheckForUpdates();
				}
				catch
				{ }
			});
		}
	}

	public static async Task CheckForUpdates(bool showResult = false)
	{
		if (Config.UpdateUrl == null)
		{
			return;
		}

		// Returning while an update dialog is open keeps the timer and a manual check from
		// stacking dialogs.
		foreach (var window in Current.Windows)
		{
			if (window is Dialogs.UpdateDialog)
			{
				return;
			}
		}

		try
		{
			var availableUpdate = await Helpers.UpdateService.GetLatestInstallerUrl(Config.UpdateUrl);
			if (availableUpdate != null && new Version(availableUpdate.Value.Version) > Version)
			{
				var updateDialog = new Dialogs.UpdateDialog(availableUpdate.Value.Version, availableUpdate.Value.Link, availableUpdate.Value.Size);
				updateDialog.Owner = Current.MainWindow;
				// A true dialog result shuts the application down.
				if (updateDialog.ShowDialog() == true)
				{
					Current.Shutdown();
				}
			}
			else if (showResult)
			{
				MessageBox.Show($"Die Anlagensteuerung ist auf dem aktuellen Stand.\n(Version {Version})", "Nach Updates suchen", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
		catch(OperationCanceledException)
		{
			if (showResult)
			{
				MessageBox.Show($"Zeitüberschreitung beim Abrufen der Update-Informationen.", "Nach Updates suchen", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else
			{
				// Background checks rethrow so the caller's catch handles it; only manual checks
				// show an error.
				throw;
			}
		}
		catch(Exception ex)
		{
			if (showResult)
			{
				MessageBox.Show($"Die Update-Informationen konnten nicht abgerufen werden:\n\n{ex.Message}", "Nach Updates suchen", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else
			{
				throw;
			}
		}
	}

	protected async void Application_Exit(object sender, ExitEventArgs evt)
	{
		// Plant stays null if OnStartup returned before creating it.
		Plant?.Dispose();
	}
}
