using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Launcher.Tests;

/// <summary>
/// Runs the built Launcher in a folder of its own with the stand-ins of stubs/win32: the game's
/// launcher script, the game "main" and the user32 library. The agent is a copy of
/// "main", which waits until it is ended.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    private static readonly string Stubs = FindStubs();
    private readonly string _dir = Directory.CreateTempSubdirectory("launcher-").FullName;

    public LauncherTests()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Launcher.*"))
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Combine(_dir, "Agent"));
        File.Copy(Path.Combine(Stubs, "main"), Path.Combine(_dir, "Agent", "TALLARELAgent.exe"));
    }

    [Fact]
    public void StartsAgentOnceGameShowsAndEndsItWhenLauncherExits()
    {
        WriteConfig(Path.Combine(Stubs, "game-launcher"));

        var (log, _) = RunLauncher();

        Assert.Contains("'main' detected", log);
        var agent = Regex.Match(log, @"TALLARELAgent\.exe started — PID (\d+)");
        Assert.True(agent.Success, log);
        Assert.True(log.IndexOf("game-launcher exited. Shutting down agent...") > agent.Index, log);
        Assert.Contains($"TALLARELAgent.exe (PID {agent.Groups[1].Value}) terminated.", log);
        // The killed agent is reaped by init once the Launcher has exited, which may take a moment.
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists($"/proc/{agent.Groups[1].Value}"), 2000), "the agent still runs");
    }

    [Fact]
    public void MissingLauncherShowsErrorBoxAndLogsIt()
    {
        WriteConfig("missing-launcher.exe");

        var (log, stderr) = RunLauncher();

        Assert.Contains("ERROR — Launcher not found:", log);
        Assert.Contains("MessageBoxW: [TALLAREL Launcher] Launcher not found:", stderr);
        Assert.DoesNotContain("Starting", log);
    }

    private void WriteConfig(string gameLauncher) =>
        File.WriteAllText(Path.Combine(_dir, "launcher.json"),
            $"{{\n  \"GameLauncher\": \"{gameLauncher}\",\n  \"AgentDelayMs\": 500\n}}\n");

    private (string Log, string Stderr) RunLauncher()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(_dir, "Launcher.dll")) { RedirectStandardError = true };
        start.Environment["LD_LIBRARY_PATH"] = Stubs;
        using var launcher = Process.Start(start)!;
        var stderr = launcher.StandardError.ReadToEndAsync();
        Assert.True(launcher.WaitForExit(30_000), "the launcher did not finish");
        var log = File.ReadAllText(Path.Combine(_dir, "tallarel-launcher.log"));
        // The game outlives its launcher and holds the inherited stderr open until it is ended.
        var game = Regex.Match(log, @"'main' detected \(PID (\d+)\)");
        if (game.Success)
            Process.GetProcessById(int.Parse(game.Groups[1].Value)).Kill();
        return (log, stderr.Result);
    }

    private static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var stubs = Path.Combine(dir.FullName, "stubs", "win32");
            if (File.Exists(Path.Combine(stubs, "main")))
                return stubs;
        }
        throw new InvalidOperationException("stubs/win32 is not built: run make -C stubs/win32");
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
