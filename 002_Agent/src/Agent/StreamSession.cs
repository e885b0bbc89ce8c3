using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace Agent;

/// <summary>
/// One WebRTC session with the app: answers its offer, trades candidates through the signaling
/// callback, and tells AgentService when the peer goes away or the streamed game ends. Either
/// event is raised at most once, and never after the session is disposed.
/// </summary>
public sealed class StreamSession : IAsyncDisposable
{
    private const int GameCheckIntervalMs = 1000;

    private readonly AgentConfiguration _config;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<StreamSession> _logger;
    private readonly Func<string, Task> _sendSignal;
    private readonly int _maxBitrateKbps;
    private readonly CancellationTokenSource _cts = new();
    private RTCPeerConnection? _peer;
    private int _ended;

    public event Func<Task>? OnGameProcessLost;
    public event Func<Task>? OnSessionEnded;

    public StreamSession(AgentConfiguration config, ILoggerFactory loggerFactory, Func<string, Task> sendSignal, int maxBitrateKbps)
    {
        _config         = config;
        _loggerFactory  = loggerFactory;
        _logger         = loggerFactory.CreateLogger<StreamSession>();
        _sendSignal     = sendSignal;
        _maxBitrateKbps = maxBitrateKbps;
    }

    public bool IsConnected => _peer?.connectionState == RTCPeerConnectionState.connected;

    /// <summary>
    /// Answers the app's offer and starts watching the streamed game: the selected PID, else the
    /// configured executable's first window.
    /// </summary>
    public async Task HandleOfferAsync(string sdp, int selectedPid, bool lanMode)
    {
        var gamePid = selectedPid != 0 ? selectedPid : FindGamePid();
        _logger.LogInformation("Answering offer — game PID {Pid}, LAN mode {Lan}, bitrate cap {Cap} kbps",
            gamePid, lanMode, _maxBitrateKbps);

        // LAN mode keeps to host candidates, so no STUN or TURN server is handed over.
        _peer = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers    = lanMode ? new() : PrivateConfig.IceServers.Select(url => new RTCIceServer { urls = url }).ToList(),
            X_BindAddress = IPAddress.TryParse(_config.LocalIpAddress, out var bindAddress) ? bindAddress : null,
        });
        _peer.onicecandidate += candidate => _ = _sendSignal(JsonSerializer.Serialize(new
        {
            type      = "ice",
            candidate = new { candidate.candidate, candidate.sdpMid, candidate.sdpMLineIndex }
        }));
        _peer.onconnectionstatechange += OnConnectionStateChange;

        if (_peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp }) != SetDescriptionResultEnum.OK)
            throw new InvalidOperationException("The app's offer was not accepted");
        var answer = _peer.createAnswer();
        // The answer goes out before the candidates that setting it gathers, so the app has it first.
        await _sendSignal(JsonSerializer.Serialize(new { type = "answer", sdp = new { type = "answer", answer.sdp } }));
        await _peer.setLocalDescription(answer);

        if (gamePid != 0) _ = WatchGameAsync(gamePid);
    }

    public Task HandleIceCandidateAsync(JsonElement candidate)
    {
        _peer?.addIceCandidate(new RTCIceCandidateInit
        {
            candidate     = candidate.GetProperty("candidate").GetString() ?? "",
            sdpMid        = candidate.TryGetProperty("sdpMid", out var mid) ? mid.GetString() ?? "0" : "0",
            sdpMLineIndex = candidate.TryGetProperty("sdpMLineIndex", out var index) ? index.GetUInt16() : (ushort)0,
        });
        return Task.CompletedTask;
    }

    private void OnConnectionStateChange(RTCPeerConnectionState state)
    {
        _logger.LogInformation("WebRTC connection state: {State}", state);
        if (state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected)
            Raise(OnSessionEnded);
    }

    private int FindGamePid()
    {
        if (string.IsNullOrWhiteSpace(_config.GameExecutable)) return 0;
        var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
        return wm.GetWindowInfo(Path.GetFileNameWithoutExtension(_config.GameExecutable))?.Pid ?? 0;
    }

    private async Task WatchGameAsync(int pid)
    {
        try
        {
            while (true)
            {
                await Task.Delay(GameCheckIntervalMs, _cts.Token);
                if (IsRunning(pid)) continue;
                _logger.LogWarning("Streamed game PID {Pid} has ended", pid);
                Raise(OnGameProcessLost);
                return;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private void Raise(Func<Task>? handler)
    {
        if (Interlocked.Exchange(ref _ended, 1) == 0 && handler != null)
            _ = handler();
    }

    public ValueTask DisposeAsync()
    {
        // Marked ended first, so the close below raises no OnSessionEnded of its own.
        Interlocked.Exchange(ref _ended, 1);
        _cts.Cancel();
        _peer?.close("session ended");
        return default;
    }
}
