/*
 * Starts a game launcher from the executable's own folder and waits for a named game process to
 * appear. It then starts a companion agent after a delay, and kills the agent's process tree once
 * the launcher exits. Settings come from an optional launcher.json beside the executable, with
 * defaults from the Config constructor. Every step is logged to a file in the same folder, and
 * failures also show a message box through Error. InitLog must run before anything logs, and Main
 * disposes the writer on the way out.
 */
namespace Launcher;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static partial class Program
{
    [STAThread]
    static void Main()
    {
        // BaseDirectory is the executable's folder, not the current directory, so all configured
        // relative paths resolve beside the launcher.
        string dir = AppContext.BaseDirectory;
        InitLog(dir);

        try
        {
            Log("Launcher started");
            Log($"Base directory: {dir}");

            Config cfg = ReadConfig(dir);

            Log($"Config — GameLauncher={cfg.GameLauncher}, GameProcess={cfg.GameProcess}, " +
                $"AgentRelativePath={cfg.AgentRelativePath}, AgentExe={cfg.AgentExe}, AgentDelayMs={cfg.AgentDelayMs}");

            string launcherPath = Path.Combine(dir, cfg.GameLauncher);
            string agentDir     = Path.Combine(dir, cfg.AgentRelativePath);
            string agentPath    = Path.Combine(agentDir, cfg.AgentExe);

            Log($"Launcher path : {launcherPath} — exists={File.Exists(launcherPath)}");
            Log($"Agent exe path: {agentPath} — exists={File.Exists(agentPath)}");

            // Both files are checked before anything is started, so a missing agent stops the run
            // before the game launcher is opened.
            if (!File.Exists(launcherPath)) { Error($"Launcher not found:\n{launcherPath}"); return; }
            if (!File.Exists(agentPath))    { Error($"Agent not found:\n{agentPath}");        return; }

            Process? launcher = Launch(launcherPath, dir, cfg.GameLauncher);
            if (launcher is null) return;

            Process? agent = null;
            // Lookup by name takes no extension, so a configured "main.exe" becomes "main", and
            // the default "main" passes through unchanged.
            string gameProcessName = Path.GetFileNameWithoutExtension(cfg.GameProcess);
            Log($"Waiting for process '{gameProcessName}'...");

            // Polls once a second while the launcher runs. If Launch returns null for the agent,
            // agent stays null and the next pass detects the game and tries again.
            while (!launcher.HasExited)
            {
                Thread.Sleep(1_000);

                if (agent is null)
                {
                    Process[] detected = Process.GetProcessesByName(gameProcessName);
                    if (detected.Length > 0)
                    {
                        Log($"'{gameProcessName}' detected (PID {detected[0].Id}). Waiting {cfg.AgentDelayMs} ms before starting agent...");
                        // This sleep blocks the loop, so a launcher exit during the delay is
                        // noticed only afterwards.
                        Thread.Sleep(cfg.AgentDelayMs);
                        agent = Launch(agentPath, agentDir, cfg.AgentExe);
                    }
                }
            }

            Log($"{cfg.GameLauncher} exited. Shutting down agent...");

            if (agent is not null && !agent.HasExited)
            {
                try
                {
                    // Killing the whole tree also ends processes the agent started itself; a
                    // failure here is only logged.
                    agent.Kill(entireProcessTree: true);
                    Log($"{cfg.AgentExe} (PID {agent.Id}) terminated.");
                }
                catch (Exception ex)
                {
                    Log($"Could not terminate {cfg.AgentExe}: {ex.Message}");
                }
            }

            Log("Launcher exiting.");
        }
        catch (Exception ex)
        {
            Log($"UNHANDLED EXCEPTION: {ex}");
            Error($"Unexpected error:\n{ex.Message}\n\nSee tallarel-launcher.log for details.");
        }
        finally
        {
            _log?.Dispose();
        }
    }

    static Process? Launch(string exePath, string workDir, string name)
    {
        Log($"Starting {name} — path={exePath}, workingDir={workDir}");
        try
        {
            // With UseShellExecute false the file is started directly in the given working
            // directory. Process.Start may return null, which the caller treats the same as a
            // failure.
            var p = Process.Start(new ProcessStartInfo
            {
                FileName         = exePath,
                WorkingDirectory = workDir,
                UseShellExecute  = false,
            });
            Log($"{name} started — PID {p?.Id}");
            return p;
        }
        catch (Exception ex)
        {
            Log($"Failed to start {name}: {ex}");
            Error($"Error starting {name}:\n{ex.Message}");
            return null;
        }
    }

    static void InitLog(string dir)
    {
        try
        {
            string logPath = Path.Combine(dir, "tallarel-launcher.log");
            // append false overwrites the previous run's log, and AutoFlush writes each line at
            // once.
            _log = new StreamWriter(logPath, append: false, encoding: Encoding.UTF8)
            {
                AutoFlush = true
            };
        }
        catch { /* se não conseguir criar o log, continua sem */ }
    }

    static StreamWriter? _log;

    static void Log(string msg)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}";
        // Write errors are swallowed so logging never stops the launcher; with no writer the line
        // is dropped.
        try { _log?.WriteLine(line); } catch { }
    }

    static void Error(string msg)
    {
        Log($"ERROR — {msg}");
        MessageBoxW(0, msg, "TALLAREL Launcher", 0x10);
    }

    struct Config
    {
        public string GameLauncher;
        public string GameProcess;
        public string AgentRelativePath;
        public string AgentExe;
        public int    AgentDelayMs;

        /// <summary>
        /// The explicit parameterless constructor makes new() fill in the defaults, while
        /// default(Config) would skip it and leave the strings null.
        /// </summary>
        public Config()
        {
            GameLauncher       = "TALLAREL.exe";
            GameProcess        = "main";
            AgentRelativePath  = "Agent";
            AgentExe           = "TALLARELAgent.exe";
            AgentDelayMs       = 3000;
        }
    }

    /// <summary>
    /// Leitura manual de chaves simples — sem dependências, evita erros
    /// silenciosos do WPF/System.Text.Json na inicialização.
    /// </summary>
    static Config ReadConfig(string dir)
    {
        Config cfg = new();
        string configPath = Path.Combine(dir, "launcher.json");

        if (!File.Exists(configPath))
        {
            Log("launcher.json not found — using defaults");
            return cfg;
        }

        // Every line is tried against every key, so each line carries at most one useful key and a
        // key seen again later overrides the earlier value.
        foreach (string line in File.ReadLines(configPath))
        {
            string trimmed = line.Trim().TrimEnd(',');
            TryApply(trimmed, "GameLauncher",      ref cfg.GameLauncher);
            TryApply(trimmed, "GameProcess",        ref cfg.GameProcess);
            TryApply(trimmed, "AgentRelativePath",  ref cfg.AgentRelativePath);
            TryApply(trimmed, "AgentExe",           ref cfg.AgentExe);
            TryApplyInt(trimmed, "AgentDelayMs",    ref cfg.AgentDelayMs);
        }

        return cfg;
    }

    static void TryApply(string line, string key, ref string field)
    {
        // The key must sit right against its colon and is matched case-insensitively. For
        // "AgentExe": "Foo.exe" the value text is "Foo.exe" with its quotes, the closing quote is
        // at index 8, and field becomes Foo.exe. An unquoted value leaves the field unchanged.
        string prefix = $"\"{key}\":";
        int idx = line.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return;

        string value = line[(idx + prefix.Length)..].Trim();
        if (value.Length < 2 || value[0] != '"') return;

        int end = value.IndexOf('"', 1);
        if (end < 0) return;

        field = value[1..end];
    }

    static void TryApplyInt(string line, string key, ref int field)
    {
        string prefix = $"\"{key}\":";
        int idx = line.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return;

        string value = line[(idx + prefix.Length)..].Trim();
        // The number ends at the first space, comma, brace or line break, so for "AgentDelayMs":
        // 5000 } the text 5000 is parsed; text that fails to parse keeps the previous value.
        int end = value.IndexOfAny([' ', ',', '}', '\r', '\n']);
        if (int.TryParse(end < 0 ? value : value[..end], out int result))
            field = result;
    }

    [LibraryImport("user32.dll", EntryPoint = "MessageBoxW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
