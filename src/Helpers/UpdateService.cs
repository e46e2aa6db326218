/*
 * Looks up the newest installer in a JSON update feed, streams it to disk with progress reporting,
 * and launches it through msiexec. GetLatestInstallerUrl returns a link that a caller can pass to
 * DownloadInstaller, and the file written there can then go to StartInstaller. Both network
 * methods create their own HttpClient with a five-second timeout and a user agent that carries the
 * app version, machine name and OS version.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Windows;

namespace CalveRio.Helpers;

public class PlantEventArgs : EventArgs
{
}

public static class UpdateService
{
	/// <summary>
	/// Takes the last entry of the feed's "data" array as the newest release. A non-success status,
	/// an empty array or a missing key ends in an exception, not a result.
	/// </summary>
	public static async Task<(string Version, string Link, long Size)?> GetLatestInstallerUrl(string feedUrl)
	{
		using HttpClient client = new()
		{
			Timeout = TimeSpan.FromSeconds(5)
		};
		client.DefaultRequestHeaders.UserAgent.Clear();
		client.DefaultRequestHeaders.UserAgent.ParseAdd($"CalveRio/{App.Version} ({Environment.MachineName}, {Environment.OSVersion})");
		client.DefaultRequestHeaders.Accept.Clear();
		client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		using HttpResponseMessage res = await client.GetAsync(feedUrl);
		res.EnsureSuccessStatusCode();
		JsonArray data = JsonNode.Parse(await res.Content.ReadAsStringAsync())!["data"]!.AsArray();
		JsonNode latest = data[^1]!;
		return (latest["version"]!.GetValue<string>(), latest["url"]!.GetValue<string>(), latest["size"]!.GetValue<long>());
	}

	public static async Task DownloadInstaller(string url, string filename, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
	{
		try
		{
			using HttpClient client = new()
			{
				Timeout = TimeSpan.FromSeconds(5)
			};
			client.DefaultRequestHeaders.UserAgent.Clear();
			client.DefaultRequestHeaders.UserAgent.ParseAdd($"CalveRio/{App.Version} ({Environment.MachineName}, {Environment.OSVersion})");
			client.DefaultRequestHeaders.Accept.Clear();
			using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
			response.EnsureSuccessStatusCode();
			// Content length is optional. When the server omits it, no intermediate progress is
			// reported and the caller sees only the final 1.
			long? contentLength = response.Content.Headers.ContentLength;
			await using (FileStream destination = new(filename, FileMode.Create))
			{
				await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
				byte[] buffer = new byte[81920];
				long downloaded = 0;
				int read;
				while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
				{
					await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
					downloaded += read;
					if (contentLength.HasValue)
					{
						// Reports a fraction from 0 to 1, e.g. 40960 of 163840 bytes reports 0.25.
						progress?.Report((double)downloaded / contentLength.Value);
					}
				}
			}
			progress?.Report(1);
		}
		catch
		{
			// On any failure, including cancellation, the file is deleted and then the exception
			// is rethrown.
			File.Delete(filename);
			throw;
		}
	}

	public static void StartInstaller(string fileName)
	{
		// With shell execute, the "runas" verb asks Windows for elevation, and /i tells msiexec to
		// install the package at its absolute path. A null process result is turned into an
		// exception.
		if (Process.Start(new ProcessStartInfo
		{
			FileName = "msiexec.exe",
			UseShellExecute = true,
			Verb = "runas",
			ArgumentList = { "/i", Path.GetFullPath(fileName) }
		}) is null)
			throw new InvalidOperationException("Der Installer konnte nicht gestartet werden.");
	}
}
