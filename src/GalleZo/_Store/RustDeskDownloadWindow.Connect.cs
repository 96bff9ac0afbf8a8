/*
 * Launches RustDesk against a fixed relay server with a client's stored ID and password, after
 * making sure the application directory holds a verified copy of the latest stable Windows x86_64
 * build. connect takes the fast path when the shared Downloader already reports a ready file.
 * Otherwise it opens this window modally; the window drives Downloader.prepareAsync and hands back
 * the file name. Before launching, setAdaptiveView edits the peer's settings file so the session
 * uses adaptive view. One static Downloader serves every window, so the release lookup is cached
 * and preparations run one at a time.
 */
using Syravan;

using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

using Microsoft.Win32;

namespace GalleZo._Store;

/// <summary>
/// Manages the latest <c>x86_64</c> Windows release available at <c>api.github.com</c>
/// and, where possible, verifies the SHA-256 digest of the local file against the value in GitHub's release metadata.
///
/// If the file matches, it reuses the local copy, otherwise it will redownload it.
/// Releases without a digest in their metadata are only checked by size.
/// </summary>
public partial class RustDeskDownloadWindow
{
	/// <summary>
	/// Caches the release lookup in latestAsset and the last verified path in readyFileName for the
	/// instance's lifetime. The semaphore keeps two prepareAsync calls on one instance from running
	/// at the same time.
	/// </summary>
	private sealed class Downloader(string directory, HttpClient httpClient)
	{
		/// <summary>
		/// statusKey is a localization key that the window looks up; received and total are byte
		/// counts, and a total of zero means progress is unknown.
		/// </summary>
		public record Progress(string statusKey, string fileName = "", long received = 0, long total = 0);
		private record Asset(string name, Uri url, long size, string? sha256);

		private Asset? latestAsset;
		private string? readyFileName;
		private readonly SemaphoreSlim semaphore = new(1, 1);

		/// <summary>
		/// Cheap check with no hashing: the path comes back only after a successful prepareAsync
		/// and while the file still exists with the expected size, so a deleted or truncated file
		/// sends the caller through prepareAsync again.
		/// </summary>
		public string? getReadyFileName() => readyFileName is not null && latestAsset is not null && File.Exists(readyFileName) && new FileInfo(readyFileName).Length == latestAsset.size ? readyFileName : null;

		public async Task<string> prepareAsync(IProgress<Progress> progress, CancellationToken cancellationToken)
		{
			// Reported before waiting on the semaphore, so the window shows a status while another
			// preparation holds it.
			progress.Report(new("TextBlock_RustDeskWaiting"));
			await semaphore.WaitAsync(cancellationToken);
			try
			{
				// The lookup runs only until it first succeeds; later calls reuse latestAsset,
				// while a failed lookup leaves it null and the next call asks again.
				if (latestAsset is null)
				{
					progress.Report(new("TextBlock_RustDeskChecking"));
					using HttpRequestMessage request = new(HttpMethod.Get, "https://api.github.com/repos/rustdesk/rustdesk/releases/latest");
					request.Headers.UserAgent.ParseAdd("GalleZo-RustDesk/1.0");
					request.Headers.Accept.ParseAdd("application/vnd.github+json");
					using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
					response.EnsureSuccessStatusCode();
					using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
					JsonElement release = document.RootElement;
					// Drafts, prereleases and any tag containing nightly are rejected outright,
					// since only the latest release is queried.
					if (release.GetProperty("draft").GetBoolean() || release.GetProperty("prerelease").GetBoolean() || release.GetProperty("tag_name").GetString()!.Contains("nightly", StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException(L.i["MessageBoxMessage_RustDeskNoStableAsset"]);

					// Exactly one asset must match. The pattern accepts rustdesk-1.2.3-x86_64.exe
					// but not an .msi or another architecture suffix, and zero or several matches
					// both count as no stable asset.
					JsonElement[] assets = [.. release.GetProperty("assets").EnumerateArray().Where(asset => Regex.IsMatch(asset.GetProperty("name").GetString() ?? "", "^rustdesk-[0-9][0-9A-Za-z._-]*-x86_64\\.exe$"))];
					if (assets.Length != 1)
						throw new InvalidDataException(L.i["MessageBoxMessage_RustDeskNoStableAsset"]);
					JsonElement asset = assets[0];
					string name = asset.GetProperty("name").GetString()!;
					Uri url = new(asset.GetProperty("browser_download_url").GetString()!);
					long size = asset.GetProperty("size").GetInt64();
					// The download URL must be https on github.com under the project's release
					// download path. The size must be positive because it bounds the download loop
					// and every size check.
					if (url.Scheme != Uri.UriSchemeHttps || url.Host != "github.com" || !url.AbsolutePath.StartsWith("/rustdesk/rustdesk/releases/download/", StringComparison.Ordinal) || size <= 0)
						throw new InvalidDataException(L.i["MessageBoxMessage_RustDeskNoStableAsset"]);
					string? digest = asset.TryGetProperty("digest", out JsonElement digestElement) ? digestElement.GetString() : null;
					// A digest such as sha256:<64 hex> keeps only what follows the seven-character
					// prefix; a missing digest or another algorithm leaves sha256 null, which
					// limits verification to the size.
					string? sha256 = digest?.StartsWith("sha256:", StringComparison.Ordinal) == true ? digest[7..] : null;
					// A sha256 value that is not 64 hex characters fails outright instead of
					// quietly falling back to the size check.
					if (sha256 is not null && !Regex.IsMatch(sha256, "^[0-9a-fA-F]{64}$"))
						throw new InvalidDataException(L.i["MessageBoxMessage_RustDeskInvalidDownload"]);
					latestAsset = new(name, url, size, sha256);
				}

				string fileName = Path.Combine(directory, latestAsset.name);
				progress.Report(new("TextBlock_RustDeskVerifying", latestAsset.name));
				// An existing file with the right size and hash is reused without downloading.
				if (await verifyAsync(fileName, latestAsset, cancellationToken))
				{
					readyFileName = fileName;
					return fileName;
				}

				// Downloading into a uniquely named sibling keeps a partial file from ever sitting
				// at fileName, and CreateNew fails rather than overwrite an existing file.
				string temporaryFileName = fileName + "." + Guid.NewGuid().ToString("N") + ".download";
				try
				{
					progress.Report(new("TextBlock_RustDeskDownloading", latestAsset.name, 0, latestAsset.size));
					using HttpRequestMessage request = new(HttpMethod.Get, latestAsset.url);
					request.Headers.UserAgent.ParseAdd("GalleZo-RustDesk/1.0");
					using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
					response.EnsureSuccessStatusCode();
					await using (Stream input = await response.Content.ReadAsStreamAsync(cancellationToken))
					await using (FileStream output = new(temporaryFileName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
					{
						byte[] buffer = new byte[64 * 1024];
						long received = 0;
						var timer = Stopwatch.StartNew();
						while (true)
						{
							int count = await input.ReadAsync(buffer, cancellationToken);
							if (count == 0)
								break;
							await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
							received += count;
							// Stops as soon as the body exceeds the advertised size, instead of
							// writing an unbounded file.
							if (received > latestAsset.size)
								throw new InvalidDataException(L.i["MessageBoxMessage_RustDeskInvalidDownload"]);
							// Reports at most about every 100 ms, plus one report when the last
							// byte arrives so the bar reaches 100%.
							if (timer.ElapsedMilliseconds >= 100 || received == latestAsset.size)
							{
								progress.Report(new("TextBlock_RustDeskDownloading", latestAsset.name, received, latestAsset.size));
								timer.Restart();
							}
						}
					}
					// Despite earlier verification at some point we can't be sure the network didn't fail us.
					progress.Report(new("TextBlock_RustDeskVerifying", latestAsset.name, latestAsset.size, latestAsset.size));
					if (!await verifyAsync(temporaryFileName, latestAsset, cancellationToken))
						throw new InvalidDataException(L.i["MessageBoxMessage_RustDeskInvalidDownload"]);

					// This is the last cancellation point; once the file is moved, it counts as
					// ready.
					cancellationToken.ThrowIfCancellationRequested();
					// Overwriting replaces a stale or corrupted copy that failed the first
					// verification.
					File.Move(temporaryFileName, fileName, true);
					readyFileName = fileName;
					return fileName;
				}
				finally
				{
					// This also runs on success, but then the temporary name no longer exists. On
					// failure or cancellation it removes the partial file.
					if (File.Exists(temporaryFileName))
						File.Delete(temporaryFileName);
				}
			}
			finally
			{
				semaphore.Release();
			}
		}

		/// <summary>
		/// We only check the sha256 sum if the github release data provides one.
		/// </summary>
		private static async Task<bool> verifyAsync(string fileName, Asset asset, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// A missing file or one of the wrong size fails without hashing; when there is no
			// digest, the size alone decides.
			if (!File.Exists(fileName) || new FileInfo(fileName).Length != asset.size)
				return false;
			if (asset.sha256 is null)
				return true;

			await using FileStream stream = new(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
			byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
			// Convert.ToHexString produces uppercase, so the comparison ignores case and accepts
			// either form from the metadata.
			return Convert.ToHexString(hash).Equals(asset.sha256, StringComparison.OrdinalIgnoreCase);
		}
	}

	private const string server = "rustdesk.relay.example:21116";
	private const string key = "YOUR_SERVER_PUBLIC_KEY";

	/// <summary>
	/// Static, so every window and every connect call share one cache and one semaphore; files go
	/// to the application's base directory.
	/// </summary>
	private static readonly Downloader sharedDownload = new(AppContext.BaseDirectory, new());
	private readonly CancellationTokenSource cancellation = new();
	private readonly Downloader download;
	/// <summary>
	/// Set once preparation ends; the window's code-behind uses it to allow closing and to ignore
	/// late progress reports.
	/// </summary>
	private bool finished;
	private string? fileName;

	private RustDeskDownloadWindow(Downloader download)
	{
		this.download = download;
		InitializeComponent();
	}

	/// <summary>
	/// Returns true only when a process was started. With Shift held, it shows the ID and password
	/// instead of connecting.
	/// </summary>
	public static bool connect(Window owner, Client client, bool isShiftPressed)
	{
		string caption = client.store?.name + " - " + client.nameOrNumber;
		ClientLive? live = client.live0;
		if (isShiftPressed)
		{
			norveRio.wMessageBox.show(owner, string.Format(L.i["MessageBoxMessage_RustDeskConnectionInfo"], live?.rustdeskId, live?.rustdeskPassword), L.i["MessageBoxTitle_RustDeskConnectionInfo"] + " - " + caption, icon: MessageBoxImage.Information);
			return false;
		}
		// Checked before any download, so missing credentials never start one.
		if (string.IsNullOrEmpty(live?.rustdeskId) || string.IsNullOrEmpty(live.rustdeskPassword))
		{
			norveRio.wMessageBox.show(owner, L.i["MessageBoxMessage_RustDeskCredentialsMissing"], caption, icon: MessageBoxImage.Information);
			return false;
		}

		string? fileName;
		try
		{
			fileName = sharedDownload.getReadyFileName();
			Process? process;
			if (fileName is null)
			{
				RustDeskDownloadWindow window = new(sharedDownload) { Owner = owner };
				// A cancelled or failed dialog leaves DialogResult unset and fileName null, so
				// nothing is launched.
				if (window.ShowDialog() != true || window.fileName is null)
					return false;
				fileName = window.fileName;
			}

			// Read again after the dialog, which may have taken a while, so the launch uses the
			// credentials current at that moment.
			live = client.live0;
			if (string.IsNullOrEmpty(live?.rustdeskId) || string.IsNullOrEmpty(live.rustdeskPassword))
				throw new InvalidOperationException(L.i["MessageBoxMessage_RustDeskCredentialsMissing"]);
			setAdaptiveView(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config", "peers"), live.rustdeskId);
			using (process = Process.Start(new ProcessStartInfo(fileName)
			{
				WorkingDirectory = AppContext.BaseDirectory,
				UseShellExecute = false,
				ArgumentList = { $"rustdesk://connect/{Uri.EscapeDataString(live.rustdeskId)}@{server}?key={Uri.EscapeDataString(key)}&password={Uri.EscapeDataString(live.rustdeskPassword)}" },
			}))
			{
				// Process.Start can return null without throwing; that case is reported like any
				// other start failure.
				if (process is null)
					throw new InvalidOperationException(L.i["MessageBoxMessage_RustDeskStartFailed"]);
				return true;
			}
		}
		catch (Exception ex)
		{
			norveRio.wMessageBox.show(owner, string.Format(L.i["MessageBoxMessage_RustDeskConnectFailed"], ex.Message), caption, icon: MessageBoxImage.Error);
			return false;
		}
	}

	/// <summary>
	/// Sets view_style = 'adaptive' among the top-level keys of the peer's TOML file and leaves
	/// every other line and section unchanged.
	/// </summary>
	private static void setAdaptiveView(string peerDirectory, string rustdeskId)
	{
		// The file name embeds the Base64 of id@server; for ID 123 that is the Base64 of "123@"
		// followed by the server constant.
		string rd_id_in_peer = Convert.ToBase64String(Encoding.UTF8.GetBytes(rustdeskId + "@" + server));
		string peerFile = Path.Combine(peerDirectory, $"base64_{rd_id_in_peer}.toml");
		string peerContent = File.Exists(peerFile) ? File.ReadAllText(peerFile) : "";
		// Only text before the first [table] header is searched, so a view_style inside a section
		// is left alone and a top-level line is added.
		Match sectionMatch = Regex.Match(peerContent, @"(?m)^[ \t]*\[");
		string topLevelContent = sectionMatch.Success ? peerContent[..sectionMatch.Index] : peerContent;
		Match setting = Regex.Match(topLevelContent, @"(?m)^[ \t]*view_style[ \t]*=[^\r\n]*");
		// An existing line such as view_style = 'default' is replaced in place; otherwise the
		// setting is prepended so it stays at top level.
		string updatedContent = setting.Success
			? peerContent[..setting.Index] + "view_style = 'adaptive'" + peerContent[(setting.Index + setting.Length)..]
			: "view_style = 'adaptive'\r\n" + peerContent;
		// Nothing is written when the line already holds exactly the adaptive setting.
		if (updatedContent == peerContent)
			return;

		Directory.CreateDirectory(peerDirectory);
		// Writing to a temporary file and then moving it over peerFile means a failed write never
		// leaves the peer file half written.
		string temporaryFile = peerFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllText(temporaryFile, updatedContent, new UTF8Encoding(false));
			File.Move(temporaryFile, peerFile, true);
		}
		finally
		{
			// Removes the temporary file after a failed write; after a successful move the name no
			// longer exists and File.Delete does nothing.
			File.Delete(temporaryFile);
		}
	}
}
