using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// Starts, stops and counts the game's processes, found by the configured executable's name.
/// Progress goes to the status callback, which AgentService forwards to the app.
/// </summary>
public sealed class ProcessManager
{
    private const int GameStartTimeoutMs = 60_000;

    private readonly AgentConfiguration _config;
    private readonly ILogger<ProcessManager> _logger;

    public ProcessManager(AgentConfiguration config, ILogger<ProcessManager> logger)
    {
        _config = config;
        _logger = logger;
    }

    private string GameName => Path.GetFileNameWithoutExtension(_config.GameExecutable);

    public bool IsGameRunning =>
        !string.IsNullOrWhiteSpace(_config.GameExecutable) && Process.GetProcessesByName(GameName).Length > 0;

    /// <summary>
    /// Runs the launcher first when one is set and waits for it to exit and for
    /// LauncherReadyDelayMs, then starts the game unless the launcher already did, and waits for
    /// its process. True once the game runs.
    /// </summary>
    public async Task<bool> StartGameAsync(Action<string> status, CancellationToken ct)
    {
        if (!GameExecutableExists(status)) return false;
        if (IsGameRunning)
        {
            status("TALLAREL is already running");
            return true;
        }

        if (!string.IsNullOrWhiteSpace(_config.LauncherExecutable))
        {
            status("Starting launcher...");
            using (var launcher = Start(_config.LauncherExecutable, Path.GetDirectoryName(_config.LauncherExecutable)))
            {
                while (!launcher.HasExited)
                    await Task.Delay(250, ct);
                _logger.LogInformation("Launcher exited with code {Code}", launcher.ExitCode);
            }
            status("Launcher finished, waiting for it to settle...");
            await Task.Delay(_config.LauncherReadyDelayMs, ct);
        }

        if (!IsGameRunning)
        {
            status("Starting TALLAREL...");
            Start(_config.GameExecutable, _config.GameWorkingDirectory).Dispose();
        }

        status("Waiting for TALLAREL...");
        for (var waited = 0; waited < GameStartTimeoutMs; waited += 500)
        {
            if (IsGameRunning)
            {
                status("TALLAREL is running");
                return true;
            }
            await Task.Delay(500, ct);
        }
        _logger.LogError("TALLAREL did not start within {Timeout} ms", GameStartTimeoutMs);
        status("TALLAREL did not start");
        return false;
    }

    /// <summary>Ends every instance of the game.</summary>
    public Task StopGameAsync() => Task.Run(() =>
    {
        if (string.IsNullOrWhiteSpace(_config.GameExecutable)) return;
        foreach (var process in Process.GetProcessesByName(GameName))
        {
            using (process)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                    _logger.LogInformation("Stopped TALLAREL PID {Pid}", process.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not stop PID {Pid}", process.Id);
                }
            }
        }
    });

    /// <summary>Starts one more game instance beside the running ones, without the launcher.</summary>
    public async Task<bool> OpenNewInstanceAsync(Action<string> status, CancellationToken ct)
    {
        if (!GameExecutableExists(status)) return false;
        status("Opening a new TALLAREL instance...");
        using var process = Start(_config.GameExecutable, _config.GameWorkingDirectory);
        // An instance that dies at once (a game that allows only one) is no new instance.
        await Task.Delay(500, ct);
        return !process.HasExited;
    }

    private bool GameExecutableExists(Action<string> status)
    {
        if (File.Exists(_config.GameExecutable)) return true;
        _logger.LogError("Game executable not found: {Path}", _config.GameExecutable);
        status("Game executable not found");
        return false;
    }

    /// <summary>Started in its own folder unless a working directory is given.</summary>
    private Process Start(string path, string? workingDirectory)
    {
        var start = new ProcessStartInfo(path)
        {
            WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory) ? Path.GetDirectoryName(path) : workingDirectory,
            UseShellExecute  = false,
        };
        var process = Process.Start(start)!;
        _logger.LogInformation("Started {Path} — PID {Pid}", path, process.Id);
        return process;
    }
}
