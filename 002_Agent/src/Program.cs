using System.Text.Json;
using Agent;
using DiscordRPC;
using DiscordRPC.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Events;

// ──────────────────────────────────────────────
// Logging setup — Serilog wired into Microsoft.Extensions.Logging
// so that ALL SIPSorcery internal logs are captured alongside
// agent logs with consistent formatting.
// ──────────────────────────────────────────────

internal class Program
{
    /// <summary>
    /// Binds to the parent process console when launched from a shell, so Serilog's console sink
    /// has somewhere to write in a Windows Forms process.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    internal static extern bool AttachConsole(int dwProcessId);

    [STAThread]
    private static void Main(string[] args)
    {
        // ── Single instance guard ──
        using var singleInstance = new Mutex(true, "Global\\TalreRo-SingleInstance", out bool createdNew);

        // The mutex name carries the "Global\" prefix, so the guard spans every session on the
        // machine, not only the current one.
        if (!createdNew)
        {
            // Another Agent is already running — signal it to show the panel and exit
            try
            {
                // This only succeeds while the first instance holds the event; it is created after
                // the mutex check, so a very early second launch can find nothing to open.
                using var evt = System.Threading.EventWaitHandle.OpenExisting("Global\\TalreRo-Activate");
                evt.Set();
            }
            catch
            {
                // Named event not found — can't activate — just exit
            }
            // Exits without touching logging, configuration or forms, so a second launch leaves
            // the running agent and its log file alone.
            return;
        }

        // Named event for activate signal (set by second instance, watched by first)
        var activateEvent = new System.Threading.EventWaitHandle(
            false,
            System.Threading.EventResetMode.AutoReset,
            "Global\\TalreRo-Activate");

        // The activate event is disposed in the finally block even if startup throws before the
        // tray app runs.
        try
        {
        // ── Attach to parent process console so stdout is visible there ──
        AttachConsole(-1); // ATTACH_PARENT_PROCESS

        // ── Configure unhandled exception logging ──
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Flushes right away because the process may end straight after this handler returns,
            // which would lose buffered log events.
            Log.Fatal(e.ExceptionObject as Exception, "UNHANDLED EXCEPTION (terminating={IsTerminating})", e.IsTerminating);
            Log.CloseAndFlush();
        };

        // Windows Forms must be initialized before creating forms
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // Also sets SystemAware DPI mode after PerMonitorV2 was requested on the line above;
        // whichever call Windows accepts first for the process is the one that stays in effect.
        ApplicationConfiguration.Initialize();

        // The log sits next to the executable, so that directory must be writable or the delete
        // and the file sink fail.
        var logPath = Path.Combine(AppContext.BaseDirectory, "agent.log");

        // Delete old log so file starts fresh on each run
        if (File.Exists(logPath)) File.Delete(logPath);

        // SIPSorcery is capped at Warning, and the filter then drops specific noisy templates by
        // substring; a change to a library message template stops it from matching.
        Serilog.Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("SIPSorcery", LogEventLevel.Warning)
            .Filter.ByExcluding(e =>
                e.MessageTemplate.Text.Contains("SetSecurityContext") ||
                e.MessageTemplate.Text.Contains("SendRtpPacket cannot") ||
                e.MessageTemplate.Text.Contains("unrecognised well known media format") ||
                e.MessageTemplate.Text.Contains("RTCPCompoundPacket did not recognise") ||
                e.MessageTemplate.Text.Contains("Allocate request to turn:") ||
                e.MessageTemplate.Text.Contains("error response for an Allocate") ||
                e.MessageTemplate.Text.Contains("Mismatched allocation") ||
                e.MessageTemplate.Text.Contains("SRTCP unprotect failed"))
            .WriteTo.Console(outputTemplate:
                "{Timestamp:HH:mm:ss} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(logPath,
                outputTemplate:
                    "{Timestamp:HH:mm:ss} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Infinite,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1024 * 1024 * 1024)
            .WriteTo.Sink(new StatusFormSink())
            .CreateLogger();

        // Fall back to a default AGENT_SECRET when the environment has none
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AGENT_SECRET")))
        {
            // The value is set only for this process, so child processes and later reads of the
            // variable in this process see it.
            Environment.SetEnvironmentVariable("AGENT_SECRET", "YOUR_AGENT_SECRET");
        }

        var version = typeof(Program).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .Cast<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "unknown";
        Serilog.Log.Logger.Information("═══════════════════════════════════════════════════");
        Serilog.Log.Logger.Information("  TALLAREL Agent v{Version}", version);
        Serilog.Log.Logger.Information("═══════════════════════════════════════════════════");

        // Load configuration
        var candidatePaths = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "agent", "appsettings.json")
        };

        // Candidates are tried in order, so a file beside the executable wins over one in the
        // working directory.
        var finalConfigPath = candidatePaths.FirstOrDefault(File.Exists);
        AgentConfiguration configuration;
        if (finalConfigPath != null)
        {
            var json = File.ReadAllText(finalConfigPath);
            // A JSON literal null deserializes to null, and the fallback then gives default
            // settings; malformed JSON throws here instead and aborts startup.
            configuration = JsonSerializer.Deserialize<AgentConfiguration>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new AgentConfiguration();

            Serilog.Log.Logger.Information("Loaded config from {Path}. ForceSendInput={Value}", finalConfigPath, configuration.ForceSendInput);
        }
        else
        {
            configuration = new AgentConfiguration();
            Serilog.Log.Logger.Warning("No appsettings.json found. Using defaults. ForceSendInput={Value}", configuration.ForceSendInput);
        }

        // Create ILoggerFactory with Serilog backend — used by the agent for structured logging.
        // The same factory is passed to the agent service and the tray app.
        using var agentLoggerFactory = LoggerFactory.Create(builder =>
        {
            // Trace here lets every Microsoft.Extensions.Logging event through, and Serilog's
            // Debug minimum and SIPSorcery override decide what is written.
            builder.AddSerilog(Serilog.Log.Logger)
                   .SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
        });

        // Also inject into SIPSorcery's internal logger singleton via reflection.
        // SIPSorcery.Sys.Log.Logger is a static, non-public property.
        try
        {
            // This is a reflection lookup by name. If the type or property is renamed, it silently
            // gives null and takes the warning branch.
            var sipSorceryType = typeof(SIPSorcery.Net.RTCPeerConnection).Assembly.GetType("SIPSorcery.Sys.Log");
            var loggerProp = sipSorceryType?.GetProperty("Logger",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (loggerProp != null)
            {
                loggerProp.SetValue(null, agentLoggerFactory.CreateLogger("SIPSorcery"));
                Serilog.Log.Logger.Information("SIPSorcery internal logging injected successfully.");
            }
            else
            {
                Serilog.Log.Logger.Warning("SIPSorcery.Sys.Log.Logger property not found — no internal logs.");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Logger.Warning("Failed to inject SIPSorcery internal logging: {Message}", ex.Message);
        }

        // With no config file found, saves go to the executable's directory, the first place
        // searched on the next start.
        var configPath = finalConfigPath
            ?? Path.Combine(AppContext.BaseDirectory, "appsettings.json");

        var service = new AgentService(configuration, agentLoggerFactory);
        var trayApp = new Agent.TrayApp(service, configuration, configPath, agentLoggerFactory);

        // Watch for activate signal from second instance
        using var cts = new CancellationTokenSource();
        // It polls with a 500 ms timeout so the loop can notice cancellation. ActivatePanel is
        // called from this worker thread, not the UI thread.
        _ = Task.Run(() =>
        {
            while (!cts.Token.IsCancellationRequested)
            {
                if (activateEvent.WaitOne(500))
                    trayApp.ActivatePanel();
            }
        }, cts.Token);

        // Blocks until the tray app closes; the code after it runs only on a normal exit.
        Application.Run(trayApp);

        // Stop the activate-event listener before disposing
        cts.Cancel();
        }
        finally
        {
            // Cancellation is only requested and never awaited, so the listener may still be
            // inside WaitOne when the handle is disposed.
            activateEvent.Dispose();
        }
    }
}
