using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Windows.Forms;
using AgentUpdater;
using Microsoft.CSharp;
using Xunit;

namespace AgentUpdater.Tests;

/// <summary>
/// Runs the built AgentUpdater.exe under Mono in a folder of its own against a local update
/// server; the agent it starts is a small program that leaves a marker file.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly List<string> _requested = new();
    private readonly HttpListener _server = new();
    private readonly string _baseUrl;

    public UpdaterTests()
    {
        Directory.CreateDirectory(_dir);
        // The Updater with the libraries it loads; the test's own libraries come along unused.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Append(typeof(UpdaterForm).Assembly.Location))
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));

        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"http://127.0.0.1:{port}/agent";
        _server.Prefixes.Add(_baseUrl + "/");
        _server.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            var context = await _server.GetContextAsync();
            var name = context.Request.Url.AbsolutePath.Substring("/agent/".Length);
            lock (_requested) _requested.Add(name);
            if (_served.TryGetValue(name, out var body))
                context.Response.OutputStream.Write(body, 0, body.Length);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    [Fact]
    public void ClosesRunningAgentUnpacksZipAndStartsAgent()
    {
        File.WriteAllText(Path.Combine(_dir, "appsettings.json"), "kept");
        var updaterBytes = File.ReadAllBytes(Path.Combine(_dir, "AgentUpdater.exe"));
        var agentBytes = File.ReadAllBytes(CompileAgent("1.0.0.0"));

        using (var zip = new MemoryStream())
        {
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                Add(archive, "Agent_v2/TALLARELAgent.exe", agentBytes);
                Add(archive, "Agent_v2/AgentUpdater.exe", [1]);
                Add(archive, "Agent_v2/appsettings.json", [2]);
                Add(archive, "Agent_v2/data/readme.txt", [3]);
                Add(archive, "Agent_v2/../../escaped.txt", [4]);
            }
            _served["Agent.zip"] = zip.ToArray();
        }
        _served["version.txt"] = "2.0.0"u8.ToArray();

        // A process named like the agent, as the updater finds it by name.
        File.Copy("/bin/sleep", Path.Combine(_dir, "TALLARELAgent"));
        using var running = Process.Start(Path.Combine(_dir, "TALLARELAgent"), "60");

        RunUpdater();

        Assert.True(running.WaitForExit(1000), "the running agent was not closed");
        Assert.True(File.Exists(Path.Combine(_dir, "agent-started")), "the new agent was not started");
        Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(_dir, "data", "readme.txt")));
        Assert.Equal(updaterBytes, File.ReadAllBytes(Path.Combine(_dir, "AgentUpdater.exe")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(_dir, "appsettings.json")));
        Assert.False(File.Exists(Path.Combine(_dir, "..", "escaped.txt")));
        Assert.False(File.Exists(Path.Combine(_dir, "Agent_update.zip")));
    }

    [Fact]
    public void SkipsDownloadWhenVersionMatches()
    {
        File.Copy(CompileAgent("2.5.0.7"), Path.Combine(_dir, "TALLARELAgent.exe"));
        _served["version.txt"] = "2.5.0\n"u8.ToArray();

        RunUpdater();

        Assert.True(File.Exists(Path.Combine(_dir, "agent-started")));
        lock (_requested) Assert.Equal(new[] { "version.txt" }, _requested);
    }

    [Fact]
    public void ShowsUpdateFailedWithRetryOnHttp404()
    {
        Environment.SetEnvironmentVariable("AGENT_UPDATE_URL", _baseUrl);
        Form? form = null;
        var ui = new Thread(() =>
        {
            form = new UpdaterForm([]);
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();

        string status = "", detail = "";
        bool retryShown = false;
        for (var i = 0; i < 100 && status != "Update failed"; i++)
        {
            Thread.Sleep(200);
            if (form is not { IsHandleCreated: true }) continue;
            form.Invoke(() =>
            {
                var labels = form.Controls.OfType<Label>().ToList();
                status = labels[0].Text;
                detail = labels[1].Text;
                retryShown = form.Controls.OfType<Button>().Single(b => b.Text == "Retry").Visible;
            });
        }
        form?.Invoke(() => form.Close());
        ui.Join(5000);

        Assert.Equal("Update failed", status);
        Assert.Contains("HTTP 404", detail);
        Assert.True(retryShown);
    }

    private void RunUpdater()
    {
        var start = new ProcessStartInfo("mono", Path.Combine(_dir, "AgentUpdater.exe")) { UseShellExecute = false };
        start.EnvironmentVariables["AGENT_UPDATE_URL"] = _baseUrl;
        using var updater = Process.Start(start)!;
        Assert.True(updater.WaitForExit(60_000), "the updater did not finish");
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(_dir, "agent-started")); i++)
            Thread.Sleep(200);
    }

    /// <summary>An agent stand-in with the given file version that leaves a marker file when started.</summary>
    private string CompileAgent(string fileVersion)
    {
        var path = Path.Combine(Path.GetTempPath(), $"agent-{Guid.NewGuid():N}.exe");
        var result = new CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { OutputAssembly = path, GenerateExecutable = true },
            $$"""
            [assembly: System.Reflection.AssemblyFileVersion("{{fileVersion}}")]
            static class Agent
            {
                static void Main() => System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + "agent-started", "");
            }
            """);
        Assert.Empty(result.Errors);
        return path;
    }

    private static void Add(ZipArchive archive, string name, byte[] content)
    {
        using var stream = archive.CreateEntry(name).Open();
        stream.Write(content, 0, content.Length);
    }

    public void Dispose()
    {
        _server.Close();
        try { Directory.Delete(_dir, true); } catch { }
    }
}
