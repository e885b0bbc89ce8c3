using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// The agent's WebSocket to the backend: one JSON object per text frame each way. Messages are
/// raised on the receive loop's thread; sends are serialized because a WebSocket takes one at a
/// time.
/// </summary>
public sealed class SignalingClient : IDisposable
{
    private readonly Uri _url;
    private readonly ILogger<SignalingClient> _logger;
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();

    public event Action<string>? MessageReceived;

    public SignalingClient(string url, string token, string agentSecret, ILogger<SignalingClient> logger)
    {
        _url    = new Uri(url);
        _logger = logger;
        _socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        _socket.Options.SetRequestHeader("X-Agent-Secret", agentSecret);
    }

    public bool IsConnected => _socket.State == WebSocketState.Open;

    public async Task ConnectAsync(CancellationToken ct)
    {
        _logger.LogInformation("Connecting to {Url}", _url);
        await _socket.ConnectAsync(_url, ct);
        _logger.LogInformation("Connected to backend");
        _ = Task.Run(ReceiveLoopAsync);
    }

    public Task SendStatusAsync(string state, CancellationToken ct) =>
        SendRawAsync(JsonSerializer.Serialize(new { type = "status", state }), ct);

    public async Task SendRawAsync(string json, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync(ct);
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _logger.LogWarning("Backend closed the connection: {Status}", result.CloseStatus);
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                MessageReceived?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
            }
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            _logger.LogWarning("Connection to backend lost: {Message}", ex.Message);
        }
        catch
        {
            // Disposed on purpose; the retry loop already knows.
        }
    }

    public void Dispose()
    {
        // Abort rather than a close handshake: the retry loop notices through IsConnected and a
        // slow or dead backend cannot hold it up. ForceReconnect and the retry loop may both dispose.
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _socket.Abort();
        _socket.Dispose();
    }
}
