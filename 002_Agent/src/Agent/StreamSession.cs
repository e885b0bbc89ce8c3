using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NAudio.Codecs;
using NAudio.Wave;
using SIPSorcery.Net;

namespace Agent;

/// <summary>
/// One WebRTC session with the app: answers its offer, trades candidates through the signaling
/// callback, and tells AgentService when the peer goes away or the streamed game ends. Either
/// event is raised at most once, and never after the session is disposed. Once connected it
/// streams the monitor and the audio input, and takes the app's input and quality reports from
/// the data channel.
/// </summary>
public sealed class StreamSession : IAsyncDisposable
{
    private const int GameCheckIntervalMs = 1000;
    private const int VideoClockRate = 90000;
    private const int AudioSampleRate = 8000;
    private const int MinJpegQuality = 10, MaxJpegQuality = 90, JpegQualityStep = 10;

    private readonly AgentConfiguration _config;
    private readonly ILogger<StreamSession> _logger;
    private readonly Func<string, Task> _sendSignal;
    private readonly int _maxBitrateKbps;
    private readonly WindowManager _windowManager;
    private readonly InputInjector _input;
    private readonly CancellationTokenSource _cts = new();
    private RTCPeerConnection? _peer;
    private WindowInfo? _gameWindow;
    private WaveInEvent? _waveIn;
    private int _ended;
    // The adaptive level choice, touched only from the data channel's messages.
    private int _level;
    private int _cleanTicks;
    private double _roundTripSumMs;
    private int _roundTripCount;
    private double _averageRoundTripMs;

    public event Func<Task>? OnGameProcessLost;
    public event Func<Task>? OnSessionEnded;

    public StreamSession(AgentConfiguration config, ILoggerFactory loggerFactory, Func<string, Task> sendSignal, int maxBitrateKbps)
    {
        _config         = config;
        _logger         = loggerFactory.CreateLogger<StreamSession>();
        _sendSignal     = sendSignal;
        _maxBitrateKbps = maxBitrateKbps;
        _windowManager  = new WindowManager(loggerFactory.CreateLogger<WindowManager>());
        _input          = new InputInjector(config, _windowManager);
    }

    public bool IsConnected => _peer?.connectionState == RTCPeerConnectionState.connected;

    /// <summary>
    /// Answers the app's offer and starts watching the streamed game: the selected PID, else the
    /// configured executable's first window.
    /// </summary>
    public async Task HandleOfferAsync(string sdp, int selectedPid, bool lanMode)
    {
        _gameWindow = FindGameWindow(selectedPid);
        var gamePid = selectedPid != 0 ? selectedPid : _gameWindow?.Pid ?? 0;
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
        _peer.ondatachannel += OnDataChannel;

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
        if (state == RTCPeerConnectionState.connected)
        {
            _ = Task.Run(StreamVideoAsync);
            StartAudio();
        }
        if (state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected)
            Raise(OnSessionEnded);
    }

    /// <summary>The selected PID's window, else the configured executable's first one.</summary>
    private WindowInfo? FindGameWindow(int selectedPid)
    {
        if (string.IsNullOrWhiteSpace(_config.GameExecutable)) return null;
        var windows = _windowManager.GetAllInstances(Path.GetFileNameWithoutExtension(_config.GameExecutable), _config.GameExecutable);
        return selectedPid != 0 ? windows.FirstOrDefault(w => w.Pid == selectedPid) : windows.FirstOrDefault();
    }

    /// <summary>
    /// What the video is sent at now: the adaptive level, or TargetFps and VideoBitrateKbps
    /// without adaptive streaming; the app's bitrate cap (0 = none) applies to either.
    /// </summary>
    internal QualityLevel CurrentLevel
    {
        get
        {
            var adaptive = _config.AdaptiveStreaming;
            var level = adaptive.Enabled
                ? adaptive.Levels[_level]
                : new QualityLevel { Name = "Fixed", Fps = _config.TargetFps, BitrateKbps = _config.VideoBitrateKbps };
            return new QualityLevel
            {
                Name         = level.Name,
                Fps          = level.Fps,
                BitrateKbps  = _maxBitrateKbps > 0 ? Math.Min(level.BitrateKbps, _maxBitrateKbps) : level.BitrateKbps,
                OutputWidth  = level.OutputWidth,
                OutputHeight = level.OutputHeight,
            };
        }
    }

    private Rectangle CaptureBounds => Screen.AllScreens[_config.CaptureMonitorIndex].Bounds;

    /// <summary>
    /// Captures the monitor and sends it as JPEG at the current level's frame rate and size. The
    /// quality moves one step a frame toward the level's bitrate, so each frame is encoded once.
    /// </summary>
    private async Task StreamVideoAsync()
    {
        try
        {
            var bounds = CaptureBounds;
            using var captured = new Bitmap(bounds.Width, bounds.Height);
            using var graphics = Graphics.FromImage(captured);
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            var quality = MaxJpegQuality;
            _logger.LogInformation("Capturing monitor {Index} ({Width}x{Height})", _config.CaptureMonitorIndex, bounds.Width, bounds.Height);
            while (!_cts.IsCancellationRequested)
            {
                var started = Environment.TickCount;
                var level = CurrentLevel;
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                using var scaled = level.OutputWidth > 0 && level.OutputHeight > 0
                    ? new Bitmap(captured, level.OutputWidth, level.OutputHeight)
                    : null;
                using var stream = new MemoryStream();
                using var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                (scaled ?? captured).Save(stream, jpeg, parameters);
                var frame = stream.ToArray();
                _peer?.SendVideo((uint)(VideoClockRate / level.Fps), frame);

                // The frame's share of the level's bitrate, in bytes.
                var budget = level.BitrateKbps * 1000 / 8 / level.Fps;
                if (frame.Length > budget) quality = Math.Max(MinJpegQuality, quality - JpegQualityStep);
                else if (frame.Length < budget * 3 / 4) quality = Math.Min(MaxJpegQuality, quality + JpegQualityStep);

                await Task.Delay(Math.Max(0, 1000 / level.Fps - (Environment.TickCount - started)), _cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Video capture stopped");
        }
    }

    /// <summary>
    /// Captures the audio input as 8 kHz G.711 (one byte a sample, so the RTP clock counts bytes).
    /// </summary>
    private void StartAudio()
    {
        var aLaw = string.Equals(_config.AudioCodec, "PCMA", StringComparison.OrdinalIgnoreCase);
        try
        {
            _waveIn = new WaveInEvent
            {
                DeviceNumber       = _config.AudioInDeviceIndex,
                WaveFormat         = new WaveFormat(AudioSampleRate, 16, 1),
                BufferMilliseconds = 20,
            };
            _waveIn.DataAvailable += (_, e) =>
            {
                var encoded = new byte[e.BytesRecorded / 2];
                for (var i = 0; i < encoded.Length; i++)
                {
                    var sample = BitConverter.ToInt16(e.Buffer, i * 2);
                    encoded[i] = aLaw ? ALawEncoder.LinearToALawSample(sample) : MuLawEncoder.LinearToMuLawSample(sample);
                }
                _peer?.SendAudio((uint)encoded.Length, encoded);
            };
            _waveIn.StartRecording();
            _logger.LogInformation("Capturing audio from device {Index} as {Codec}", _config.AudioInDeviceIndex, aLaw ? "PCMA" : "PCMU");
        }
        catch (Exception ex)
        {
            // Not disposed: closing a device that never opened fails the same way.
            _waveIn = null;
            _logger.LogWarning("No audio capture from device {Index} ({Message}); streaming video alone",
                _config.AudioInDeviceIndex, ex.Message);
        }
    }

    private void OnDataChannel(RTCDataChannel channel)
    {
        _logger.LogInformation("Data channel {Label} open", channel.label);
        channel.onmessage += (_, _, data) => HandleChannelMessage(Encoding.UTF8.GetString(data));
        _ = PingAsync(channel);
    }

    private async Task PingAsync(RTCDataChannel channel)
    {
        try
        {
            while (true)
            {
                await Task.Delay(_config.AdaptiveStreaming.PingIntervalMs, _cts.Token);
                channel.send($"@Ping {Environment.TickCount}");
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The app's data channel messages: round trip answers, quality reports and input.</summary>
    internal void HandleChannelMessage(string text)
    {
        try
        {
            if (text.StartsWith("@Pong "))
            {
                _roundTripSumMs += unchecked(Environment.TickCount - int.Parse(text.Substring(6), CultureInfo.InvariantCulture));
                _roundTripCount++;
            }
            else if (text.StartsWith("@IceReport "))
                ApplyIceReport(double.Parse(text.Substring(11), CultureInfo.InvariantCulture));
            else
                HandleInput(JsonDocument.Parse(text).RootElement);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Data channel message not handled: {Text} ({Message})", text, ex.Message);
        }
    }

    /// <summary>
    /// One tick of the level choice (index 0 is the best): loss at the level's threshold, or an
    /// average round trip over RttDropMs, drops one level; CleanTicksToUpgrade clean ticks in a
    /// row rise one. The round trips averaged are those answered since the last tick.
    /// </summary>
    private void ApplyIceReport(double lossPct)
    {
        var adaptive = _config.AdaptiveStreaming;
        if (!adaptive.Enabled) return;
        if (_roundTripCount > 0)
        {
            _averageRoundTripMs = _roundTripSumMs / _roundTripCount;
            _roundTripSumMs     = 0;
            _roundTripCount     = 0;
        }
        var lossLimit = _level == 0 ? adaptive.LossLevelDrop1Pct : adaptive.LossLevelDrop2Pct;
        if (lossPct >= lossLimit || _averageRoundTripMs > adaptive.RttDropMs)
        {
            _cleanTicks = 0;
            if (_level < adaptive.Levels.Count - 1) SetLevel(_level + 1, lossPct);
        }
        else if (++_cleanTicks >= adaptive.CleanTicksToUpgrade)
        {
            _cleanTicks = 0;
            if (_level > 0) SetLevel(_level - 1, lossPct);
        }
    }

    private void SetLevel(int level, double lossPct)
    {
        _level = level;
        var current = CurrentLevel;
        _logger.LogInformation("Quality level {Name}: {Fps} fps, {Bitrate} kbps, {Width}x{Height} (loss {Loss}%, round trip {Rtt} ms)",
            current.Name, current.Fps, current.BitrateKbps, current.OutputWidth, current.OutputHeight, lossPct, _averageRoundTripMs);
    }

    /// <summary>Keys and clicks; x and y are fractions of the streamed picture, the whole monitor.</summary>
    private void HandleInput(JsonElement message)
    {
        var down = message.GetProperty("down").GetBoolean();
        switch (message.GetProperty("type").GetString())
        {
            case "key":
                _input.Key(_gameWindow, message.GetProperty("vk").GetInt32(), down);
                break;
            case "mouse":
                var bounds = CaptureBounds;
                var point = new Point(bounds.Left + (int)(message.GetProperty("x").GetDouble() * bounds.Width),
                                      bounds.Top + (int)(message.GetProperty("y").GetDouble() * bounds.Height));
                _input.Mouse(_gameWindow, point, message.GetProperty("button").GetString(), down);
                break;
        }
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
        _waveIn?.Dispose();
        _peer?.close("session ended");
        return default;
    }
}
