/*
 * Keeps a desktop agent connected to a signaling backend and turns the backend's JSON messages
 * into game-process and streaming actions. StartAsync runs ConnectWithRetryAsync, which waits for
 * a stored login token, builds a SignalingClient, reports idle status and the machine's IPs, then
 * polls the connection and counts down five seconds before each retry. Each incoming message is
 * logged synchronously in OnMessageReceived and then handled on its own task by
 * HandleMessageAsync, which holds _msgLock so only one message is processed at a time. An offer
 * either goes straight to HandleOfferAsync or is parked in _pendingOfferSdp until select_instance
 * names a PID, and ICE candidates that arrive before a StreamSession exists are buffered and
 * replayed once the session has taken the offer.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Diagnostics;

namespace Agent;

/// <summary>
/// Holds one SignalingClient and at most one StreamSession in mutable fields that reconnects,
/// control messages, session callbacks and the watchdog all replace or null, so code that runs
/// later reads the fields again instead of trusting an earlier reference.
/// </summary>
public sealed class AgentService : IDisposable
{
    private readonly AgentConfiguration _config;
    private readonly ILogger<AgentService> _logger;
    private readonly ILogger<SignalingClient> _signalingLogger;
    private readonly ILoggerFactory _loggerFactory;
    private SignalingClient? _signalingClient;
    private StreamSession? _streamSession;
    private string? _pendingOfferSdp;
    private readonly ProcessManager _processManager;
    /// <summary>
    /// Shared by every instance; the 5 second timeout bounds the public IP lookup, so a slow lookup
    /// delays the Connected state by about that long at most.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Set by set_ice_mode and cleared right after the next HandleOfferAsync call, so it applies to
    /// one stream start only; while an offer waits for instance selection it stays set until
    /// select_instance uses it.
    /// </summary>
    private bool _lanModeRequested;
    /// <summary>
    /// Nothing in this class resets it, so the last value received is passed to every later
    /// StreamSession; it is 0 until the first set_bitrate arrives.
    /// </summary>
    private int _pendingMaxBitrateKbps; // set by set_bitrate signal before offer arrives

    /// <summary>
    /// Seconds left in the reconnect countdown, from 5 down to 1; every other state is raised with
    /// 0.
    /// </summary>
    public int ConnectionRetryIn { get; private set; }
    public event Action<AgentConnectionState, int>? ConnectionStateChanged;

    /// <summary>
    /// Both properties are written before the event fires, so a handler that reads
    /// CurrentConnectionState or ConnectionRetryIn sees the new values; handlers run synchronously
    /// on whatever thread raised the change, usually the reconnect loop.
    /// </summary>
    private void RaiseConnectionState(AgentConnectionState state, int retryIn = 0)
    {
        CurrentConnectionState = state;
        ConnectionRetryIn = retryIn;
        ConnectionStateChanged?.Invoke(state, retryIn);
    }

    /// <summary>
    /// Replaced in StartAsync and cancelled by Stop and Dispose; besides ending the reconnect loop
    /// it is the token for auto-start, instance opening and the 20 second watchdog, so cancelling
    /// it ends those too.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Scopes game start operations from control messages; start, stop and restart each cancel the
    /// current source and install a fresh one, so a StartGameAsync still running sees cancellation
    /// on its captured token.
    /// </summary>
    private CancellationTokenSource _gameOpsCts = new();
    /// <summary>
    /// Capacity one; HandleMessageAsync holds it for the whole of a message, including awaited game
    /// start, session disposal and delays, so a slow offer holds back every later message such as
    /// ICE or control.
    /// </summary>
    private readonly SemaphoreSlim _msgLock = new(1, 1);
    private readonly List<string> _pendingIceJson = new(); // buffered until streaming session exists

    public AgentConnectionState CurrentConnectionState { get; private set; } = AgentConnectionState.Disconnected;

    /// <summary>Force an immediate reconnect by disposing the signaling client so the retry loop reconnects.</summary>
    public void ForceReconnect()
    {
        _signalingClient?.Dispose();
    }

    /// <summary>
    /// Only stores dependencies and creates the ProcessManager; no network work happens until
    /// StartAsync.
    /// </summary>
    public AgentService(AgentConfiguration config, ILoggerFactory loggerFactory)
    {
        _config = config;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AgentService>();
        _signalingLogger = loggerFactory.CreateLogger<SignalingClient>();
        _processManager = new ProcessManager(config, loggerFactory.CreateLogger<ProcessManager>());
    }

    /// <summary>
    /// The returned task completes only when the retry loop exits, which happens on cancellation,
    /// so a caller that awaits it waits for the agent's whole connected lifetime.
    /// </summary>
    public async Task StartAsync()
    {
        _cts = new CancellationTokenSource();
        await ConnectWithRetryAsync(_cts.Token);
    }

    /// <summary>Reconnects indefinitely (every 5s) until connected. Re-reads token each attempt so login completed after startup is handled.</summary>
    private async Task ConnectWithRetryAsync(CancellationToken ct)
    {
        // Each pass is one connection attempt: wait for a token, connect, announce, poll until the
        // link drops, then count down before the next pass.
        while (!ct.IsCancellationRequested)
        {
            // Read again on every pass, so a login finished after startup, or a token replaced
            // while disconnected, is used on the next attempt.
            var userToken = SecureStorage.LoadToken();

            if (string.IsNullOrEmpty(userToken))
            {
                RaiseConnectionState(AgentConnectionState.WaitingForLogin);
                // Poll every 500ms until login completes, then loop again
                while (string.IsNullOrEmpty(SecureStorage.LoadToken()) && !ct.IsCancellationRequested)
                    await Task.Delay(500, ct).ContinueWith(_ => { });
                // Goes back to the top so the token is loaded again rather than reusing the empty
                // value read above.
                continue;
            }

            try
            {
                RaiseConnectionState(AgentConnectionState.Connecting);

                // Tear down any stale stream session from the previous connection.
                if (_streamSession != null)
                {
                    // The old session is moved into a local and the field nulled first, so the
                    // disposal acts on that instance only; it is not awaited, so a slow teardown
                    // does not delay the new connection.
                    var stale = _streamSession;
                    _streamSession = null;
                    _ = Task.Run(() => stale.DisposeAsync().AsTask()); // fire-and-forget cleanup
                }
                // A held offer and buffered candidates belong to the previous peer connection and
                // must not be applied to one negotiated over the new link.
                _pendingOfferSdp = null;
                _pendingIceJson.Clear();

                // The previous client is disposed before its replacement is created, so at most
                // one client is live at a time.
                _signalingClient?.Dispose();
                var agentSecret = Environment.GetEnvironmentVariable("AGENT_SECRET") ?? "";
                _signalingClient = new SignalingClient(PrivateConfig.BackendUrl, userToken, agentSecret, _signalingLogger);
                _signalingClient.MessageReceived += OnMessageReceived;
                // If connecting throws, the general catch below logs it and the countdown retries;
                // a cancellation lands in the OperationCanceledException branch and ends the loop.
                await _signalingClient.ConnectAsync(ct);

                // Always start in idle state
                await _signalingClient.SendStatusAsync("idle", ct);
                _logger.LogInformation("Agent ready — status: idle");

                // Announce this agent's IP addresses to the backend
                var lanIps = GetAllLocalIps();
                // An empty string when the lookup fails or times out, so agent_info is still sent
                // and connecting is never blocked by it.
                var publicIp = await GetPublicIpAsync();
                _logger.LogInformation("Agent IPs — LANs: {Lans}  Public: {Pub}",
                    string.Join(", ", lanIps), publicIp);

                // The anonymous object serializes with its member names as keys, giving type
                // "agent_info", a lanIps array and a publicIp string; CancellationToken.None lets
                // this send finish even if Stop is called meanwhile.
                await _signalingClient.SendRawAsync(
                    JsonSerializer.Serialize(new { type = "agent_info", lanIps, publicIp }), CancellationToken.None);

                RaiseConnectionState(AgentConnectionState.Connected);

                // Polls once a second, so a dropped link is noticed within about a second; the
                // delay throws on cancellation, which reaches the Disconnected branch below.
                while (_signalingClient.IsConnected && !ct.IsCancellationRequested)
                {
                    await Task.Delay(1000, ct);
                }
                _logger.LogWarning("Disconnected. Reconnecting in {Delay}s...", 5);
            }
            catch (OperationCanceledException)
            {
                // The only place the loop raises Disconnected; the break leaves the outer while
                // without a countdown.
                RaiseConnectionState(AgentConnectionState.Disconnected);
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Connection error. Retrying in {Delay}s...", 5);
            }

            if (!ct.IsCancellationRequested)
            {
                // Countdown so the UI can show a timer
                for (int i = 5; i > 0 && !ct.IsCancellationRequested; i--)
                {
                    // For example the state goes Connecting with retryIn 5, 4, 3, 2, 1, one second
                    // apart, then the next pass starts; a cancelled delay is swallowed and the
                    // loop condition stops both loops.
                    RaiseConnectionState(AgentConnectionState.Connecting, retryIn: i);
                    await Task.Delay(1000, ct).ContinueWith(_ => { });
                }
            }
        }
    }

    /// <summary>
    /// Runs on the SignalingClient receive path, so it only parses for logging and hands the real
    /// work to another task; bad JSON, a missing type or a wrongly typed field throws inside the
    /// empty catch, yet the message is still dispatched.
    /// </summary>
    private void OnMessageReceived(string json)
    {
        // Log any incoming message immediately so nothing is silent
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("type", out var t))
            {
                // GetString gives null for a JSON null, which is logged as "unknown"; a non-string
                // type value throws and is swallowed by the catch below.
                var typeStr = t.GetString() ?? "unknown";

                // Build a rich description for known message types
                string detail = typeStr switch
                {
                    "ice" => ExtractIceDetail(root),
                    "offer" => "WebRTC offer",
                    "answer" => "WebRTC answer",
                    "control" => ExtractControlDetail(root),
                    "select_instance" => ExtractPidDetail(root, "instance selection"),
                    "close_instance" => ExtractPidDetail(root, "close request"),
                    "open_instance" => "new instance request",
                    "list_instances" => "instance list request",
                    "set_ice_mode" => ExtractIceModeDetail(root),
                    "set_bitrate" => ExtractBitrateDetail(root),
                    "status" => ExtractStatusDetail(root),
                    _ => typeStr,
                };
                // Logged before HandleMessageAsync is started, so the log order follows arrival
                // even when handling queues behind _msgLock.
                _logger.LogInformation("Message received: {Detail}", detail);
            }
        }
        catch { }

        // Handle all messages async so heavy work doesn't block the SignalingClient receive loop
        _ = HandleMessageAsync(json);
    }

    // ── Message detail helpers ──

    private static string ExtractIceDetail(JsonElement root)
    {
        // For a candidate line such as "candidate:1234 1 udp ...", the first space-separated token
        // loses its "candidate:" prefix and parses to 1234, giving "connection request (1234)"; a
        // token that does not parse falls back to the plain label.
        if (root.TryGetProperty("candidate", out var c) &&
            c.TryGetProperty("candidate", out var cv))
        {
            var parts = (cv.GetString() ?? "").Split(' ');
            if (parts.Length > 0 && int.TryParse(parts[0].Replace("candidate:", ""), out var n))
                return $"connection request ({n})";
        }
        return "connection request";
    }

    private static string ExtractControlDetail(JsonElement root)
    {
        if (root.TryGetProperty("action", out var a))
            return $"control ({a.GetString()})";
        return "control";
    }

    /// <summary>
    /// GetInt32 throws when pid is not a whole number, and the exception is swallowed by
    /// OnMessageReceived, so only the log line is lost.
    /// </summary>
    private static string ExtractPidDetail(JsonElement root, string label)
    {
        if (root.TryGetProperty("pid", out var p))
            return $"{label} (PID {p.GetInt32()})";
        return label;
    }

    private static string ExtractIceModeDetail(JsonElement root)
    {
        if (root.TryGetProperty("mode", out var m))
            return $"Network mode ({m.GetString()})";
        return "Network mode";
    }

    private static string ExtractBitrateDetail(JsonElement root)
    {
        if (root.TryGetProperty("bitrateKbps", out var b))
            return $"bitrate setting ({b.GetInt32()} kbps)";
        return "bitrate setting";
    }

    private static string ExtractStatusDetail(JsonElement root)
    {
        if (root.TryGetProperty("state", out var s))
            return $"status update ({s.GetString()})";
        return "status update";
    }

    /// <summary>
    /// Started without being awaited, so every exception is caught here and logged, and the finally
    /// block always releases _msgLock, letting the next queued message run.
    /// </summary>
    private async Task HandleMessageAsync(string json)
    {
        // Serialize: only one message processed at a time.
        await _msgLock.WaitAsync();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("type", out var typeEl))
            {
                var type = typeEl.GetString();

                // Builds only a debug line; a missing field falls back to "unknown" or PID 0 and
                // does not affect handling below.
                var processingMsg = type switch
                {
                    "ice"             => "Processing connection request...",
                    "offer"           => "Processing WebRTC offer...",
                    "answer"          => "Processing WebRTC answer...",
                    "control"         => $"Processing control: {(root.TryGetProperty("action", out var ca) ? ca.GetString() : "unknown")}",
                    "select_instance" => $"Processing instance selection: PID {(root.TryGetProperty("pid", out var sip) ? sip.GetInt32() : 0)}",
                    "set_bitrate"     => $"Processing bitrate setting: {(root.TryGetProperty("bitrateKbps", out var br) ? br.GetInt32() : 0)} kbps",
                    "open_instance"   => "Processing new instance request...",
                    "close_instance"  => $"Processing instance close: PID {(root.TryGetProperty("pid", out var cip) ? cip.GetInt32() : 0)}",
                    "list_instances"  => "Processing instance list request...",
                    "set_ice_mode"    => $"Processing ICE mode: {(root.TryGetProperty("mode", out var im) ? im.GetString() : "unknown")}",
                    _                 => $"Processing {type}..."
                };
                _logger.LogDebug("{ProcessingMsg}", processingMsg);

                // Types with no case here, such as answer or status, are only logged.
                switch (type)
                {
                    case "offer":
                    {
                        // GetProperty throws when sdp is missing and is caught at the end of this
                        // method; both {"sdp":"v=0..."} and
                        // {"sdp":{"type":"offer","sdp":"v=0..."}} are accepted, and a JSON null
                        // gives an empty SDP.
                        var innerSdp = root.GetProperty("sdp");
                        var sdp = (innerSdp.ValueKind == JsonValueKind.Object && innerSdp.TryGetProperty("sdp", out var s) ? s.GetString() : null) ??
                                  innerSdp.GetString() ?? "";
                        _logger.LogInformation("Offer SDP length: {Len}", sdp.Length);
                        // Kept so a later select_instance can start streaming with it; candidates
                        // buffered for an earlier offer are dropped because they do not match this
                        // negotiation.
                        _pendingOfferSdp = sdp;
                        _pendingIceJson.Clear();
                        // Check if we should prompt for instance selection
                        if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                        {
                            var exeName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                            var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                            // With 0 or 1 matching windows the offer is handled at once with PID
                            // 0; with 2 or more the app gets an instance_list and streaming waits
                            // for select_instance.
                            var instances = wm.GetAllInstances(exeName, _config.GameExecutable);
                            if (instances.Count > 1)
                            {
                                _logger.LogInformation("Multiple instances detected ({Count}) — sending instance_list", instances.Count);
                                // Dispose any stale stream session before prompting — we'll create a new one on instance select
                                if (_streamSession is not null)
                                {
                                    // Awaited while _msgLock is held, so no other message runs
                                    // until the old session is gone.
                                    await _streamSession.DisposeAsync();
                                    _streamSession = null;
                                }
                                var list = instances.Select(i => new { pid = i.Pid, title = i.Title }).ToList();
                                var payload = JsonSerializer.Serialize(new { type = "instance_list", instances = list });
                                if (_signalingClient is not null)
                                    await _signalingClient.SendRawAsync(payload, CancellationToken.None);
                                // Leaves the switch with _lanModeRequested still set, so the later
                                // select_instance honours the LAN request.
                                break; // don't start stream — wait for user selection from app
                            }
                        }
                        // Single instance or no executable configured — proceed directly (no PID → fallback by executable name)
                        await HandleOfferAsync(sdp, selectedPid: 0, lanMode: _lanModeRequested);
                        _lanModeRequested = false;
                        break;
                    }
                    case "select_instance":
                    {
                        // Throws when pid is missing, caught below; _pendingOfferSdp is not
                        // cleared after use, so another select_instance restarts streaming with
                        // the same offer on the newly named PID.
                        var pid = root.GetProperty("pid").GetInt32();
                        _logger.LogInformation("Instance selected: PID {Pid}", pid);

                        // Start streaming the selected instance using the offer held back for selection
                        if (_pendingOfferSdp != null)
                        {
                            // When no offer is held, the selection is only logged and nothing
                            // starts.
                            await HandleOfferAsync(_pendingOfferSdp, selectedPid: pid, lanMode: _lanModeRequested);
                            _lanModeRequested = false;
                        }
                        break;
                    }
                    case "ice":
                    {
                        // With a live session the candidate is applied at once, and a message
                        // without a candidate field is ignored; with no session the whole raw JSON
                        // is buffered.
                        if (_streamSession != null && root.TryGetProperty("candidate", out var cand))
                            await _streamSession.HandleIceCandidateAsync(cand);
                        else if (_streamSession == null)
                        {
                            // Stays buffered until an offer is processed, replayed after session
                            // setup, or cleared by an offer, stop, restart or reconnect.
                            _pendingIceJson.Add(json);
                        }
                        break;
                    }
                    case "list_instances":
                    {
                        // Without a configured executable no reply is sent at all.
                        if (string.IsNullOrWhiteSpace(_config.GameExecutable)) break;
                        var exeName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                        var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                        var instances = wm.GetAllInstances(exeName, _config.GameExecutable);
                        var list = instances.Select(i => new { pid = i.Pid, title = i.Title }).ToList();
                        var payload = JsonSerializer.Serialize(new { type = "instance_list", instances = list });
                        if (_signalingClient is not null)
                            await _signalingClient.SendRawAsync(payload, CancellationToken.None);
                        break;
                    }
                    case "close_instance":
                    {
                        // Throws when pid is missing, caught below.
                        var pid = root.GetProperty("pid").GetInt32();
                        _logger.LogInformation("Close instance requested: PID {Pid}", pid);
                        var isGameInstance = false;
                        if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                        {
                            var gameExeName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                            var gameWm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                            // The kill happens only if the PID is among the windows found for the
                            // configured executable, so any other PID is refused; with no
                            // executable configured every request is refused.
                            isGameInstance = gameWm.GetAllInstances(gameExeName, _config.GameExecutable).Any(i => i.Pid == pid);
                        }
                        if (!isGameInstance)
                        {
                            _logger.LogWarning("PID {Pid} is not a game instance — close request ignored", pid);
                        }
                        else
                        {
                            // Kill() without arguments ends only that process; a failure such as
                            // the process having already exited is logged and the refresh below
                            // still runs.
                            try { Process.GetProcessById(pid).Kill(); _logger.LogInformation("Killed process PID {Pid}", pid); }
                            catch (Exception ex) { _logger.LogWarning(ex, "Could not kill PID {Pid}", pid); }
                        }
                        // Small delay then refresh instance list
                        await Task.Delay(1000);
                        // Sent after a 1 second pause whether or not the kill worked, so the app
                        // sees the list as it now is; the pause is spent holding _msgLock.
                        if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                        {
                            var exeName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                            var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                            var instances = wm.GetAllInstances(exeName, _config.GameExecutable);
                            var list = instances.Select(i => new { pid = i.Pid, title = i.Title }).ToList();
                            var payload = JsonSerializer.Serialize(new { type = "instance_list", instances = list });
                            if (_signalingClient is not null)
                                await _signalingClient.SendRawAsync(payload, CancellationToken.None);
                        }
                        break;
                    }
                    // Runs on the thread pool so _msgLock is released at once; OpenInstanceAsync
                    // then runs outside the lock and can overlap later messages.
                    case "open_instance":
                        // Launch new client instance in background so the signaling handler stays responsive.
                        _ = Task.Run(OpenInstanceAsync);
                        break;

                    case "set_ice_mode":
                    {
                        var iceModeStr = root.GetProperty("mode").GetString();
                        // Any mode other than "lan" clears the flag; a missing mode throws from
                        // GetProperty and changes nothing.
                        _lanModeRequested = iceModeStr == "lan";
                        _logger.LogInformation("Network mode set to: {Mode}", iceModeStr);
                        _logger.LogInformation("ICE mode set to: {Mode}", iceModeStr);
                        break;
                    }

                    // Only logged; no reply is sent from here.
                    case "ping":
                        // Signaling-layer heartbeat
                        if (_streamSession == null)
                            _logger.LogDebug("[AGENT] Received heartbeat ping (no streaming)");
                        break;

                    case "set_bitrate":
                    {
                        // Bitrate preset arrives before the next offer — store it so StreamSession picks it up
                        if (root.TryGetProperty("bitrateKbps", out var kbpsEl))
                        {
                            // GetInt32 throws for a non-integer value such as 2500.5, leaving the
                            // previous value in place.
                            _pendingMaxBitrateKbps = kbpsEl.GetInt32();
                            _logger.LogInformation("[AGENT] Bitrate preset from app: {Br}kbps", _pendingMaxBitrateKbps);
                        }
                        break;
                    }

                    // Only logged; when the server then closes the link, the reconnect loop
                    // notices and retries as usual.
                    case "kicked":
                        _logger.LogWarning("Kicked by server — another agent connected with the same account");
                        break;

                    case "control":
                    {
                        // A missing action throws and is caught below; actions other than the four
                        // handled here are only logged.
                        var action = root.GetProperty("action").GetString();
                        _logger.LogInformation("Control: {Action}", action);
                        if (action == "start")
                        {
                            // Cancels any start still running before a new one begins, so two
                            // starts never both report status.
                            _gameOpsCts.Cancel();
                            _gameOpsCts = new CancellationTokenSource();
                            // Captured into a local so this task keeps its own token after
                            // _gameOpsCts is replaced by a later control message.
                            var ct = _gameOpsCts.Token;
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    // Boot progress is forwarded to the app without awaiting each
                                    // send; the start runs outside _msgLock, so stop and restart
                                    // can cancel it while it is in progress.
                                    var started = await _processManager.StartGameAsync(msg => _ = OnBootStatusAsync(msg), ct);
                                    // A cancelled start sends no status, because the stop or
                                    // restart that cancelled it sends idle itself.
                                    if (ct.IsCancellationRequested) return;
                                    // Bring the game window to foreground
                                    if (started && !string.IsNullOrWhiteSpace(_config.GameExecutable))
                                    {
                                        // Foregrounding is skipped when the start failed, no
                                        // executable is configured, or no window is found.
                                        var exeName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                                        var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                                        var win = wm.GetWindowInfo(exeName);
                                        if (win is not null) wm.BringToForeground(win.Hwnd);
                                    }
                                    if (_signalingClient != null && _signalingClient.IsConnected)
                                        await _signalingClient.SendStatusAsync(started ? "game_running" : "idle", CancellationToken.None);
                                }
                                catch (OperationCanceledException)
                                {
                                    _logger.LogInformation("Game startup cancelled");
                                }
                            });
                        }
                        else if (action == "stop")
                        {
                            // Cancel immediately so UI releases the button right away
                            _gameOpsCts.Cancel();
                            // The fresh source must be installed before the next start, otherwise
                            // that start would get an already cancelled token.
                            _gameOpsCts = new CancellationTokenSource();

                            // Awaited under _msgLock, so the session teardown and the idle status
                            // follow the game stop in order.
                            await _processManager.StopGameAsync();
                            if (_streamSession != null) { await _streamSession.DisposeAsync(); _streamSession = null; }
                            _pendingOfferSdp = null;
                            _pendingIceJson.Clear();
                            if (_signalingClient is not null && _signalingClient.IsConnected)
                                await _signalingClient.SendStatusAsync("idle", CancellationToken.None);
                        }
                        else if (action == "restart")
                        {
                            // Clean up the current session and return to idle so the launcher is shown.
                            _logger.LogInformation("Restart requested — disposing session and returning to idle");
                            // Cancel any ongoing game-start operation FIRST to prevent race conditions
                            _gameOpsCts.Cancel();
                            // Unlike stop, restart leaves the game process running and only drops
                            // the stream and held negotiation state.
                            _gameOpsCts = new CancellationTokenSource();
                            if (_streamSession != null) { await _streamSession.DisposeAsync(); _streamSession = null; }
                            _pendingOfferSdp = null;
                            _pendingIceJson.Clear();
                            if (_signalingClient is not null && _signalingClient.IsConnected)
                                await _signalingClient.SendStatusAsync("idle", CancellationToken.None);
                        }
                        else if (action == "reconnect")
                        {
                            // App requests agent to reconnect (e.g. after app restart while agent is streaming)
                            // This restarts the signaling connection without killing the game process
                            _logger.LogInformation("[AGENT] Mobile App requesting reconnect — restarting connection to server");
                            // The game and the ProcessManager are untouched; when the loop
                            // reconnects it discards the old stream session, any held offer and
                            // buffered candidates.
                            ForceReconnect();
                        }
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling message: {Json}", json);
        }
        finally
        {
            _msgLock.Release();
        }
    }

    /// <summary>
    /// Called only from HandleMessageAsync while _msgLock is held, so no other message can change
    /// the session or the buffers during setup; it starts the game when needed, builds a
    /// StreamSession, feeds it the offer and buffered candidates, reports streaming and starts a
    /// watchdog.
    /// </summary>
    private async Task HandleOfferAsync(string offerSdp, int selectedPid = 0, bool lanMode = false)
    {
        _logger.LogInformation("HandleOfferAsync start");
        try
        {
            if (!_processManager.IsGameRunning)
            {
                _logger.LogInformation("Game not running — auto-starting via launcher...");
                // The text is also logged by OnStatusMessage, and the send is skipped when the
                // client is not connected.
                await OnStatusMessage("TALLAREL not open");
                // Uses the agent-wide token rather than _gameOpsCts, so only Stop or Dispose can
                // cancel this start; a failed start tells the app to go idle and no session is
                // created.
                if (!await _processManager.StartGameAsync(msg => _ = OnStatusMessage(msg), _cts.Token))
                {
                    _logger.LogError("Auto-start failed — aborting stream");
                    if (_signalingClient != null && _signalingClient.IsConnected)
                        await _signalingClient.SendStatusAsync("idle", CancellationToken.None);
                    return;
                }
                // Waits 2 seconds after an auto-start before building the session; a cancellation
                // here throws into the catch below.
                await Task.Delay(2000, _cts.Token);
            }

            // Create new streaming session
            await OnStatusMessage("Attempting stream...");

            // The field still points at the disposed session until the assignment below, and that
            // session's callbacks compare against their own captured reference, so they do nothing
            // once it is replaced.
            if (_streamSession != null) await _streamSession.DisposeAsync();
            // The send delegate reads _signalingClient each time it runs, so after a reconnect the
            // session's messages go through the new client; the current bitrate preset is passed
            // in at construction.
            _streamSession = new StreamSession(_config, _loggerFactory, async msg =>
            {
                if (_signalingClient != null)
                    await _signalingClient.SendRawAsync(msg, CancellationToken.None);
            }, _pendingMaxBitrateKbps);
            // Capture session reference by variable so long-lived delegate closures don't
            // accidentally kill a *replacement* session that was created after this one.
            var thisSession = _streamSession;
            // Fired by the session when the game process is gone; the reference check stops an old
            // session from tearing down the one that replaced it.
            _streamSession.OnGameProcessLost += async () =>
            {
                if (!ReferenceEquals(_streamSession, thisSession))
                {
                    _logger.LogDebug("GameProcessLost from a replaced session — ignoring");
                    return;
                }
                _logger.LogWarning("Game process lost — no TALLAREL window running, ending session");
                _streamSession = null; // detach before dispose to avoid double-dispose
                await thisSession.DisposeAsync();
                if (_signalingClient != null && _signalingClient.IsConnected)
                    await _signalingClient.SendStatusAsync("idle", CancellationToken.None);
            };
            // Same pattern as the handler above: only the session that is still current detaches
            // itself, is disposed and sends idle.
            _streamSession.OnSessionEnded += async () =>
            {
                if (!ReferenceEquals(_streamSession, thisSession))
                {
                    _logger.LogDebug("OnSessionEnded from a replaced session — ignoring");
                    return;
                }
                _logger.LogInformation("Session ended — disposing and returning to idle");
                _streamSession = null; // detach before dispose
                await thisSession.DisposeAsync();
                if (_signalingClient != null && _signalingClient.IsConnected)
                    await _signalingClient.SendStatusAsync("idle", CancellationToken.None);
            };
            // Must finish before buffered candidates are applied, since a candidate can only be
            // added once the remote description from the offer is set.
            await _streamSession.HandleOfferAsync(offerSdp, selectedPid: selectedPid, lanMode: lanMode);
            // Apply any ICE candidates that arrived before the session was ready
            if (_pendingIceJson.Count > 0)
            {
                // Candidates that fail to parse or lack a candidate field are skipped silently, so
                // one bad entry does not stop the rest.
                _logger.LogInformation("Applying {Count} buffered ICE candidates", _pendingIceJson.Count);
                // A copy, because a reconnect clears the buffer without taking _msgLock.
                foreach (var iceJson in _pendingIceJson.ToArray())
                {
                    try
                    {
                        using var iceDoc = JsonDocument.Parse(iceJson);
                        if (iceDoc.RootElement.TryGetProperty("candidate", out var cand))
                            await _streamSession.HandleIceCandidateAsync(cand);
                    }
                    catch { }
                }
                // Cleared after replay so a later offer does not apply these candidates again.
                _pendingIceJson.Clear();
            }

            _logger.LogInformation("StreamSession.HandleOfferAsync completed — sending streaming status");
            // Streaming is reported once the offer is processed, before the peer connection is up;
            // the watchdog below reverts to idle if it never connects.
            if (_signalingClient != null)
                await _signalingClient.SendStatusAsync("streaming", CancellationToken.None);
            _logger.LogInformation("Status 'streaming' sent");

            // Safety: if WebRTC hasn't connected within 20s, force idle so app isn't stuck on streaming overlay
            _ = Task.Run(async () =>
            {
                try
                {
                    // For example, a session created at t=0 that is still current and not
                    // connected at t=20 s is detached, disposed and reported idle; a session that
                    // connected by then is left alone; Stop cancels the wait without any action.
                    await Task.Delay(TimeSpan.FromSeconds(20), _cts.Token);
                    // Like the session callbacks, the watchdog acts only on its own session, so it
                    // cannot end a newer one that is still connecting.
                    if (ReferenceEquals(_streamSession, thisSession) && !thisSession.IsConnected)
                    {
                        _logger.LogWarning("WebRTC did not connect within 20 s — forcing idle");
                        _streamSession = null;
                        await thisSession.DisposeAsync();
                        if (_signalingClient != null && _signalingClient.IsConnected)
                            await _signalingClient.SendStatusAsync("idle", CancellationToken.None);
                    }
                }
                catch (OperationCanceledException) { }
            });
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown. The caller then clears the LAN flag whether or
            // not streaming started. The session stored by then, which may be one this offer left
            // half built, is ended and the app is told to return to idle.
            _logger.LogError("HandleOfferAsync FAILED [{Type}]: {Message}\n{Stack}", ex.GetType().Name, ex.Message, ex.StackTrace);
            if (_streamSession != null) { await _streamSession.DisposeAsync(); _streamSession = null; }
            if (_signalingClient != null && _signalingClient.IsConnected)
                await _signalingClient.SendStatusAsync("idle", CancellationToken.None);
        }
    }

    /// <summary>
    /// Returns the response body trimmed of whitespace; any failure, including the 5 second
    /// timeout, yields an empty string instead of an exception.
    /// </summary>
    private static async Task<string> GetPublicIpAsync()
    {
        try { return (await _http.GetStringAsync("https://api.ipify.org")).Trim(); }
        catch { return ""; }
    }

    private static List<string> GetAllLocalIps()
    {
        var ips = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (System.Net.IPAddress.IsLoopback(addr.Address)) continue;
                // Skip APIPA (169.254.*)
                var bytes = addr.Address.GetAddressBytes();
                // GetAddressBytes returns four bytes for IPv4, which is the only family reaching
                // this check, so indexing the first two is in range.
                if (bytes[0] == 169 && bytes[1] == 254) continue;
                ips.Add(addr.Address.ToString());
            }
        }
        return ips;
    }

    /// <summary>
    /// Cancels only the agent-wide token; a game start begun by a control message runs on
    /// _gameOpsCts and is not cancelled here.
    /// </summary>
    public void Stop() => _cts.Cancel();

    /// <summary>
    /// Opens a new game instance and sends the refreshed instance list to the app.
    /// </summary>
    private async Task OpenInstanceAsync()
    {
        // Runs on the thread pool outside _msgLock; any failure, including cancellation through
        // _cts, is caught and logged below.
        try
        {
            var opened = await _processManager.OpenNewInstanceAsync(
                msg => _ = OnStatusMessageAsync(msg),
                _cts.Token);

            // Opening a window succeeded but with no executable configured, nothing is sent, since
            // there is no name to look instances up by.
            if (opened && !string.IsNullOrWhiteSpace(_config.GameExecutable))
            {
                // Delay slightly so the new window has time to appear
                await Task.Delay(2000, _cts.Token);
                var exeName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                var list = wm.GetAllInstances(exeName, _config.GameExecutable)
                             .Select(i => new { pid = i.Pid, title = i.Title })
                             .ToList();
                if (_signalingClient != null)
                    await _signalingClient.SendRawAsync(
                        JsonSerializer.Serialize(new { type = "instance_list", instances = list }),
                        CancellationToken.None);
            }
            else if (!opened)
            {
                // Reported to the app as a status_message, so the failure is visible there as well
                // as in the log.
                await OnStatusMessageAsync("Failed to open new instance");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "open_instance handler failed");
        }
    }

    private async Task OnStatusMessageAsync(string msg)
    {
        // Sends only while the client is connected; otherwise the message is dropped with no retry
        // or buffering.
        if (_signalingClient != null && _signalingClient.IsConnected)
            await _signalingClient.SendRawAsync(JsonSerializer.Serialize(new { type = "status_message", message = msg }), CancellationToken.None);
    }

    private async Task OnBootStatusAsync(string msg)
    {
        // Sends the same status_message shape as OnStatusMessageAsync and is dropped in the same
        // way while disconnected.
        if (_signalingClient != null && _signalingClient.IsConnected)
            await _signalingClient.SendRawAsync(JsonSerializer.Serialize(new { type = "status_message", message = msg }), CancellationToken.None);
    }

    private void OnBootStatus(string msg)
    {
        // Discards the task so it fits where a synchronous Action<string> callback is expected.
        _ = OnBootStatusAsync(msg);
    }

    private async Task OnStatusMessage(string msg)
    {
        // Unlike the two senders above, it also logs each message, so progress shows in the agent
        // log even while disconnected.
        _logger.LogInformation("Progress → app: {Msg}", msg);
        if (_signalingClient != null && _signalingClient.IsConnected)
            await _signalingClient.SendRawAsync(JsonSerializer.Serialize(new { type = "status_message", message = msg }), CancellationToken.None);
    }

    public void Dispose()
    {
        // Both tokens are cancelled first so the retry loop, watchdog and pending game start stop
        // waiting, then the session is disposed synchronously with the calling thread blocked, and
        // the signaling client is disposed last.
        _cts.Cancel();
        _cts.Dispose();
        _gameOpsCts.Cancel();
        _gameOpsCts.Dispose();
        _streamSession?.DisposeAsync().AsTask().Wait();
        _signalingClient?.Dispose();
    }
}
