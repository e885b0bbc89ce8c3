using System.IO.Compression;

namespace AgentUpdater;

public sealed class UpdaterForm : Form
{
    // AGENT_UPDATE_URL, when set, replaces the base of both URLs so a run can use another server.
    private static readonly string UpdateBaseUrl =
        Environment.GetEnvironmentVariable("AGENT_UPDATE_URL")?.TrimEnd('/') ?? "https://updates.example/agent";
    private static readonly string ZipUrl     = $"{UpdateBaseUrl}/Agent.zip";
    private static readonly string VersionUrl = $"{UpdateBaseUrl}/version.txt";

    private readonly string[] _args;

    private readonly Label        _statusLabel;
    private readonly Label        _progressLabel;
    private readonly ProgressBar  _progressBar;
    private readonly Button       _retryButton;

    /// <summary>Shared HttpClient with explicit User-Agent.</summary>
    private static readonly HttpClient _http = CreateHttpClient();

    /// <summary>
    /// The download error message quotes this 5-minute timeout, so keep the two in step.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        return new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5),
            DefaultRequestHeaders =
            {
                { "User-Agent", "TALLARELAgent-Updater/1.0" }
            }
        };
    }

    // Explicit skip set — matched case-insensitively against bare filenames.
    private static readonly string[] SkipFiles =
    [
        "AgentUpdater.exe",
        "appsettings.json"
    ];

    public UpdaterForm(string[] args)
    {
        _args = args;

        Text            = "TALLAREL Agent Updater";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        MinimizeBox     = false;
        ClientSize      = new Size(460, 165);
        StartPosition   = FormStartPosition.CenterScreen;
        ControlBox      = false;

        _statusLabel = new Label
        {
            Text     = "Starting update...",
            Location = new Point(20, 18),
            Size     = new Size(420, 22),
            Font     = new Font("Segoe UI", 10f)
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(20, 52),
            Size     = new Size(420, 22),
            Minimum  = 0,
            Maximum  = 100
        };

        _progressLabel = new Label
        {
            Text      = "",
            Location  = new Point(20, 82),
            Size      = new Size(420, 40),
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = Color.Gray
        };

        _retryButton = new Button
        {
            Text      = "Retry",
            Location  = new Point(175, 128),
            Size      = new Size(110, 28),
            Visible   = false
        };
        // Retry reruns the full sequence, including closing the agent and the version check.
        _retryButton.Click += (_, _) => StartUpdate();

        Controls.AddRange([_statusLabel, _progressBar, _progressLabel, _retryButton]);
        // The work starts on Load, so the window is already showing while the update runs.
        Load += (_, _) => StartUpdate();
    }

    private void StartUpdate()
    {
        _retryButton.Visible  = false;
        _progressLabel.Text   = "";
        _progressLabel.ForeColor = Color.Gray;
        _statusLabel.ForeColor   = SystemColors.ControlText;
        ControlBox            = false;
        // The task is not awaited because RunUpdateAsync catches its own exceptions and shows them
        // through ShowError.
        _ = RunUpdateAsync();
    }

    private async Task RunUpdateAsync()
    {
        string? zipPath = null;
        try
        {
            // The agent is closed before the version check. Even when nothing is downloaded, the
            // agent is restarted, and its files are not held open during extraction.
            KillRunningAgent();

            if (await IsAlreadyUpToDateAsync())
            {
                SetStatus("Already up to date.");
                SetProgress(100, "No download needed — launching agent.");
                await Task.Delay(1500);
                LaunchNewAgent();
                // The return keeps the download from starting while Exit is still being processed.
                Application.Exit();
                return;
            }

            zipPath = await DownloadZipAsync();
            // Extraction runs off the UI thread. SetStatus and SetProgress marshal their updates
            // back through Invoke.
            await Task.Run(() => ExtractZip(zipPath));
            LaunchNewAgent();
            Application.Exit();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void KillRunningAgent()
    {
        SetStatus("Checking for running TALLAREL Agent...");

        try
        {
            var processes = System.Diagnostics.Process.GetProcessesByName("TALLARELAgent");
            if (processes.Length == 0)
            {
                SetProgress(25, "No running agent found.");
                return;
            }

            SetProgress(20, $"Found {processes.Length} running agent instance(s) — closing...");

            foreach (var proc in processes)
            {
                try
                {
                    proc.Kill();
                    // Wait up to 3 seconds for exit, but don't block forever.
                    if (!proc.WaitForExit(3000))
                    {
                        SetProgress(30, "Warning: Agent did not close gracefully — proceeding anyway.");
                    }
                }
                catch (Exception ex)
                {
                    SetProgress(30, $"Could not close agent: {ex.Message}");
                }
            }

            SetProgress(35, "Agent closed successfully.");
        }
        catch (Exception ex)
        {
            // Rethrowing stops the update, so nothing is extracted while the agent may still hold
            // its files.
            throw new Exception($"Failed to check or close the running TALLAREL Agent.\n\nDetails: {ex.Message}");
        }
    }

    private async Task<bool> IsAlreadyUpToDateAsync()
    {
        try
        {
            SetStatus("Checking version...");

            // Read the local agent version from its executable metadata.
            string agentExePath = Path.Combine(AppContext.BaseDirectory, "TALLARELAgent.exe");
            if (!File.Exists(agentExePath))
                return false;

            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(agentExePath);
            string? localVersion = versionInfo.FileVersion?.Trim();
            if (string.IsNullOrEmpty(localVersion))
                return false;

            // Fetch the server version.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // This 10-second cap is shorter than the client timeout. Any failure here returns
            // false and falls back to a full download.
            string serverVersion = (await _http.GetStringAsync(VersionUrl, cts.Token)).Trim();

            if (!Version.TryParse(localVersion, out var local))
                return false;
            if (!Version.TryParse(serverVersion, out var server))
                return false;

            // Compare major.minor.build; the revision number is ignored.
            return local.ToString(3) == server.ToString(3);
        }
        catch
        {
            // If version check fails for any reason, proceed with normal update.
            return false;
        }
    }

    private async Task<string> DownloadZipAsync()
    {
        SetStatus("Downloading update package...");

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead lets the body stream to disk in chunks, which allows progress
            // reporting instead of buffering the whole package.
            response = await _http.GetAsync(ZipUrl, HttpCompletionOption.ResponseHeadersRead);
        }
        catch (HttpRequestException ex)
        {
            throw new Exception($"Could not connect to the update server.\nCheck your internet connection and try again.\n\nDetails: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as a TaskCanceledException.
            throw new Exception("Download timed out after 5 minutes.\nCheck your internet connection and try again.");
        }

        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new Exception(
                $"Update server returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).\n" +
                $"The update package may not be available yet — try again later.\n\n" +
                $"URL: {ZipUrl}");
        }

        // The value is -1 when the server sends no Content-Length, and the loop then shows
        // megabytes only.
        long total = response.Content.Headers.ContentLength ?? -1L;
        // FileMode.Create truncates any package left behind by an earlier failed attempt.
        var tmpPath = Path.Combine(AppContext.BaseDirectory, "Agent_update.zip");

        using var src  = await response.Content.ReadAsStreamAsync();
        using var dest = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        var buffer   = new byte[81920];
        long received = 0;
        int  read;

        while ((read = await src.ReadAsync(buffer)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, read));
            received += read;

            if (total > 0)
            {
                // The multiply comes before the divide on longs, so 5,242,880 of 20,971,520 bytes
                // gives 25 rather than 0.
                int pct = (int)(received * 100 / total);
                double mbRec  = received / 1_048_576.0;
                double mbTot  = total    / 1_048_576.0;
                SetProgress(pct, $"Downloading... {mbRec:F1} MB / {mbTot:F1} MB");
            }
            else
            {
                double mbRec = received / 1_048_576.0;
                // With an unknown total size the bar stays at 0.
                SetProgress(0, $"Downloading... {mbRec:F1} MB received");
            }
        }

        return tmpPath;
    }

    private void ExtractZip(string zipPath)
    {
        SetStatus("Extracting files...");
        SetProgress(100, "");

        var destDir = AppContext.BaseDirectory;

        try
        {
            using var archive      = ZipFile.OpenRead(zipPath);
            var rootPrefix = GetZipRootPrefix(archive);

            foreach (var entry in archive.Entries)
            {
                // Directory entries end in '/', so their file name is empty and they are skipped.
                if (string.IsNullOrEmpty(Path.GetFileName(entry.FullName))) continue;

                // Strip the root folder prefix from the entry path
                var entryName = rootPrefix != null && entry.FullName.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                    ? entry.FullName[rootPrefix.Length..]
                    : entry.FullName;

                // This is empty when the entry is the wrapper folder itself.
                if (string.IsNullOrEmpty(entryName)) continue;

                // Skip protected files
                var fileName = Path.GetFileName(entryName);
                // Only the bare file name is compared, so these names are skipped in every
                // subfolder too.
                if (SkipFiles.Any(s => string.Equals(s, fileName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Prevent path traversal outside the app directory
                var fullPath = Path.GetFullPath(Path.Combine(destDir, entryName));
                // Entries that resolve outside the app folder are skipped silently rather than
                // failing the update.
                if (!fullPath.StartsWith(destDir, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Ensure the target directory exists
                var dir = Path.GetDirectoryName(fullPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir!);

                // Extract the file (overwrite if it already exists)
                entry.ExtractToFile(fullPath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to extract the update package.\nMake sure no files in the agent folder are open or locked.\n\nDetails: {ex.Message}");
        }
        finally
        {
            // The package is deleted on success and on failure, so Retry always downloads again. A
            // failed delete is ignored so that it cannot replace the extraction error.
            try { File.Delete(zipPath); } catch { }
        }
    }

    /// <summary>
    /// Entries "Agent_v1/a.dll" and "Agent_v1/sub/b.dll" give "Agent_v1/". An empty archive gives
    /// null.
    /// </summary>
    private static string? GetZipRootPrefix(ZipArchive archive)
    {
        // Returns the common first-level folder name, e.g. "Agent_v9.9.9/"
        // Returns null if there are files directly at the root.
        string? prefix = null;
        foreach (var entry in archive.Entries)
        {
            var firstSlash = entry.FullName.IndexOf('/');
            if (firstSlash < 0)
                return null;   // file at root level — no wrapper folder

            var candidate = entry.FullName[..(firstSlash + 1)];
            if (prefix == null)
                prefix = candidate;
            else if (!string.Equals(prefix, candidate, StringComparison.OrdinalIgnoreCase))
                return null;   // multiple root folders — treat as flat
        }
        return prefix;
    }

    private void LaunchNewAgent()
    {
        SetStatus("Launching TALLAREL Agent...");
        // This check catches a package that did not contain the agent executable.
        var agentExe = Path.Combine(AppContext.BaseDirectory, "TALLARELAgent.exe");
        if (!File.Exists(agentExe))
            throw new Exception($"TALLARELAgent.exe not found after extraction.\nThe update package may be incomplete.\n\nExpected path: {agentExe}");

        System.Diagnostics.Process.Start(agentExe);
    }

    private void ShowError(string message)
    {
        // Invoke blocks the calling thread until the UI has been updated.
        if (InvokeRequired) { Invoke(() => ShowError(message)); return; }

        _statusLabel.Text      = "Update failed";
        _statusLabel.ForeColor = Color.FromArgb(192, 0, 0);
        _progressBar.Value     = 0;
        _progressLabel.Text    = message;
        _progressLabel.ForeColor = Color.FromArgb(160, 0, 0);
        _retryButton.Visible  = true;
        // The window can be closed only after a failure, because ControlBox is off during a run.
        ControlBox             = true;
    }

    private void SetStatus(string text)
    {
        if (InvokeRequired) { Invoke(() => SetStatus(text)); return; }
        _statusLabel.Text = text;
    }

    private void SetProgress(int pct, string detail)
    {
        if (InvokeRequired) { Invoke(() => SetProgress(pct, detail)); return; }
        if (_progressBar.Style != ProgressBarStyle.Continuous)
            _progressBar.Style = ProgressBarStyle.Continuous;
        // The clamp keeps the value in range if more bytes arrive than Content-Length announced.
        _progressBar.Value  = Math.Clamp(pct, 0, 100);
        _progressLabel.Text = detail;
    }
}
