using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Agent.Tests;

/// <summary>
/// Runs the built agent under Mono from this folder, signed in, against the backend stand-in's
/// process, and drives it as the app does through the backend's standard input. The game is a
/// copy of stubs/win32/main under a name of its own, so games of other test runs are not counted.
/// </summary>
public sealed class AgentTests : IDisposable
{
    private const string GameName = "tallarel-game";
    private static readonly string Stubs = FindRepository("stubs/win32/main") + "/stubs/win32";

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
    private readonly string _game;
    private readonly List<string> _backendLines = new();
    private readonly StringBuilder _agentOutput = new();
    private readonly List<Process> _processes = new();
    private readonly Process _backend;
    private readonly string _agentUrl;

    public AgentTests()
    {
        Directory.CreateDirectory(_dir);
        _game = Path.Combine(_dir, GameName);
        File.Copy(Path.Combine(Stubs, "main"), _game);

        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var backendDll = Path.Combine(FindRepository("stubs/Backend"), "stubs/Backend/bin", configuration, "net10.0/Backend.dll");
        _backend = Start(new ProcessStartInfo("dotnet", $"{backendDll} {url}") { WorkingDirectory = _dir, RedirectStandardInput = true },
            line => { lock (_backendLines) _backendLines.Add(line); });
        WaitForBackend("backend: listening");

        using var http = new HttpClient();
        var login = http.PostAsync(url + "login", new StringContent("""{"email":"test@example.com","password":"pw"}""")).Result;
        using var token = JsonDocument.Parse(login.Content.ReadAsStringAsync().Result);
        SecureStorage.SaveToken(token.RootElement.GetProperty("token").GetString()!);
        _agentUrl = url.Replace("http", "ws") + "agent";
    }

    /// <summary>
    /// Starts the agent with the game stand-in and waits until it has connected. The settings are
    /// saved as the panel saves them, so each run shows that the agent's loading reads them back.
    /// </summary>
    private void StartAgent(bool forceSendInput = false)
    {
        new AgentConfiguration { GameExecutable = _game, ForceSendInput = forceSendInput }
            .SaveAsync(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Wait();

        var agent = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "TALLARELAgent.exe"));
        agent.EnvironmentVariables["AGENT_BACKEND_URL"] = _agentUrl;
        agent.EnvironmentVariables["LD_LIBRARY_PATH"]   = Stubs;
        agent.EnvironmentVariables["LD_PRELOAD"]        = Path.Combine(Stubs, "libuser32.dll.so");
        Start(agent, line => { lock (_agentOutput) _agentOutput.AppendLine(line); });
        WaitForAgent("agent_info");
    }

    [Fact]
    public void SignedInAgentConnectsWithIdleAndAgentInfo()
    {
        StartAgent();
        WaitForBackend("backend: agent of test@example.com connected, secret \"YOUR_AGENT_SECRET\"");
        var idle = WaitForStatus("idle");
        var info = WaitForAgent("agent_info");
        Assert.True(info > idle);
    }

    [Fact]
    public void ControlStartAndStopRunAndEndTheGame()
    {
        StartAgent();

        SendToBackend("""{"type":"control","action":"start"}""");
        WaitForStatus("game_running");
        WaitForAgent("status_message", m => m.GetProperty("message").GetString() == "TALLAREL is running");
        Assert.Single(Process.GetProcessesByName(GameName), p => !p.HasExited);

        SendToBackend("""{"type":"control","action":"stop"}""");
        WaitForStatus("idle", after: "game_running");
        Assert.DoesNotContain(Process.GetProcessesByName(GameName), p => !p.HasExited);
    }

    [Fact]
    public void ListsInstancesAndClosesOnlyGameInstances()
    {
        StartAgent();
        var first  = StartGame();
        var second = StartGame();
        var other  = Start(new ProcessStartInfo("sleep", "60"), _ => { });

        SendToBackend("""{"type":"list_instances"}""");
        Assert.Equal(new[] { first.Id, second.Id }, ListedPids(1));

        SendToBackend($$"""{"type":"close_instance","pid":{{other.Id}}}""");
        Assert.Equal(new[] { first.Id, second.Id }, ListedPids(2));
        Assert.False(other.HasExited, "a process that is not the game was closed");

        SendToBackend($$"""{"type":"close_instance","pid":{{first.Id}}}""");
        Assert.Equal(new[] { second.Id }, ListedPids(3));
        Assert.True(first.HasExited);
    }

    [Fact]
    public void OfferIsAnsweredAndStreamsUntilTheAppCloses()
    {
        StartAgent();
        StartGame();

        SendToBackend("offer");
        var answer = WaitForAgent("answer");
        Assert.True(WaitForAgent("ice") > answer);
        WaitForStatus("streaming");
        WaitForBackend("app: connected");

        SendToBackend("close");
        WaitForStatus("idle", after: "streaming");
    }

    /// <summary>
    /// The offer's SDP may come as a plain string. An offer that replaces a session which never
    /// connected gets its own 20 s: the replaced session's watchdog leaves the new one alone.
    /// </summary>
    [Fact]
    public void PlainOfferIsAnsweredAndItsReplacementOutlivesTheFirstWatchdog()
    {
        const string plainOffer = """{"type":"offer","sdp":"v=0\r\nm=video 9 UDP/TLS/RTP/SAVPF 26\r\n"}""";
        StartAgent();
        StartGame();

        SendToBackend(plainOffer);
        WaitForAgent("answer");
        WaitForStatus("streaming");
        Thread.Sleep(12_000);
        SendToBackend(plainOffer);
        WaitForAgent("answer", after: "streaming");
        Thread.Sleep(10_000);
        Assert.Equal(new[] { "idle", "streaming", "streaming" },
            AgentMessages().Where(m => m.Type == "status").Select(m => m.Message.GetProperty("state").GetString()));
    }

    [Fact]
    public void OfferWithTwoInstancesWaitsForSelectionAndEndsWithTheSelectedGame()
    {
        StartAgent();
        StartGame();
        var selected = StartGame();

        SendToBackend("offer");
        ListedPids(1);
        Assert.DoesNotContain(AgentMessages(), m => m.Type == "answer");

        SendToBackend($$"""{"type":"select_instance","pid":{{selected.Id}}}""");
        WaitForStatus("streaming");
        WaitForBackend("app: connected");

        selected.Kill();
        WaitForStatus("idle", after: "streaming");
    }

    [Fact]
    public void StreamsTheScreenAndScalesItDownWhenTheAppReportsLoss()
    {
        StartAgent();
        StartGame();

        SendToBackend("offer");
        WaitForBackend("app: video frame");
        // Three lossy reports take the level from HD (the captured size) down to VeryLow, 960x720.
        for (var i = 0; i < 3; i++) SendToBackend("send @IceReport 20");
        Wait(() => LastFrameSize() == new Size(960, 720), "a 960x720 frame");
    }

    [Theory]
    [InlineData(false, "PostMessageW: window {0}, message 0x100, wParam 65", "PostMessageW: window {0}, message 0x201, wParam 1")]
    [InlineData(true, "SendInput: key 65, flags 0x0", "SendInput: mouse")]
    public void KeysAndClicksReachTheRaisedGameByTheConfiguredRoute(bool forceSendInput, string key, string click)
    {
        StartAgent(forceSendInput);
        var game = StartGame();
        SendToBackend("offer");
        WaitForBackend("app: connected");

        SendToBackend("""send {"type":"key","vk":65,"down":true}""");
        SendToBackend("""send {"type":"mouse","x":0.5,"y":0.5,"button":"left","down":true}""");
        var raised = WaitForAgentOutput($"SetForegroundWindow: raised window {game.Id}");
        Assert.True(WaitForAgentOutput(string.Format(key, game.Id)) > raised);
        WaitForAgentOutput(string.Format(click, game.Id));
    }

    private Process StartGame() => Start(new ProcessStartInfo(_game), _ => { });

    private Process Start(ProcessStartInfo start, Action<string> onLine)
    {
        start.UseShellExecute        = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError  = true;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.ErrorDataReceived  += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    private void SendToBackend(string line)
    {
        _backend.StandardInput.WriteLine(line);
        _backend.StandardInput.Flush();
    }

    private List<(string Type, JsonElement Message)> AgentMessages()
    {
        lock (_backendLines)
            return _backendLines.Where(l => l.StartsWith("agent: "))
                .Select(l => JsonDocument.Parse(l.Substring(7)).RootElement)
                .Select(m => (m.GetProperty("type").GetString()!, m)).ToList();
    }

    /// <summary>Index of the first status message with the state, after the first "after" state.</summary>
    private int WaitForStatus(string state, string? after = null) =>
        WaitForAgent("status", m => m.GetProperty("state").GetString() == state, after);

    /// <summary>Index of the first agent message of the type that fits, after the first "after" state.</summary>
    private int WaitForAgent(string type, Func<JsonElement, bool>? fits = null, string? after = null)
    {
        var index = -1;
        Wait(() =>
        {
            var messages = AgentMessages();
            var start = after == null ? 0 : messages.FindIndex(m => m.Type == "status" && m.Message.GetProperty("state").GetString() == after);
            index = start < 0 ? -1 : messages.FindIndex(start, m => m.Type == type && (fits == null || fits(m.Message)));
            return index >= 0;
        }, $"agent message {type}");
        return index;
    }

    /// <summary>The PIDs of the n-th instance_list the agent sent.</summary>
    private int[] ListedPids(int n)
    {
        List<JsonElement> lists = new();
        Wait(() => (lists = AgentMessages().Where(m => m.Type == "instance_list").Select(m => m.Message).ToList()).Count >= n,
            $"instance_list #{n}");
        return lists[n - 1].GetProperty("instances").EnumerateArray().Select(i => i.GetProperty("pid").GetInt32()).OrderBy(p => p).ToArray();
    }

    /// <summary>The app's last frame, or null while there is none or it is being written.</summary>
    private Size? LastFrameSize()
    {
        try
        {
            using var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(_dir, "last-frame.jpg"))));
            return image.Size;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private int WaitForAgentOutput(string text)
    {
        var index = -1;
        Wait(() => { lock (_agentOutput) return (index = _agentOutput.ToString().IndexOf(text, StringComparison.Ordinal)) >= 0; }, text);
        return index;
    }

    private void WaitForBackend(string line) =>
        Wait(() => { lock (_backendLines) return _backendLines.Any(l => l.StartsWith(line)); }, line);

    /// <summary>
    /// Up to 15 s: less than the agent's 20 s watchdog, which would send idle of its own.
    /// </summary>
    private void Wait(Func<bool> done, string what)
    {
        for (var i = 0; i < 75; i++)
        {
            if (done()) return;
            Thread.Sleep(200);
        }
        lock (_backendLines) lock (_agentOutput)
            Assert.Fail($"no {what}\n--- backend ---\n{string.Join("\n", _backendLines)}\n--- agent ---\n{_agentOutput}");
    }

    private static string FindRepository(string path)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, path)) || Directory.Exists(Path.Combine(dir.FullName, path)))
                return dir.FullName;
        throw new InvalidOperationException($"{path} is not there: run make -C stubs/win32");
    }

    public void Dispose()
    {
        // The games the agent started are not its children once it is gone, so they are ended by name.
        foreach (var process in _processes.AsEnumerable().Reverse().Concat(Process.GetProcessesByName(GameName)))
            try { process.Kill(); } catch { }
        try { Directory.Delete(_dir, true); } catch { }
    }
}
