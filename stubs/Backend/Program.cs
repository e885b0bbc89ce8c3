// Stand-in for the backend and the phone app. It signs the agent in (POST /login), takes the
// agent's WebSocket on /agent when it brings a token issued here, prints every agent message as
// "agent: <json>", and plays the app's side of a streaming session through the SIPSorcery
// stand-in. Standard input drives it:
//   {...}         sent to the agent as it is
//   offer         the app's peer connection with data channel "input": offer, candidates, answer
//   offer lan     the same, after set_ice_mode "lan"
//   send <text>   text on the data channel
//   close         closes the app's peer connection
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SIPSorcery.Net;

var prefix    = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var framePath = Path.GetFullPath("last-frame.jpg");
// Issued tokens are kept in tokens.txt ("token email" lines), so an agent signed in before a
// restart is still known after it, as by a real backend.
var tokensPath = Path.GetFullPath("tokens.txt");
var tokens    = new ConcurrentDictionary<string, string>(File.Exists(tokensPath)
    ? File.ReadAllLines(tokensPath).Select(l => l.Split(' ', 2)).ToDictionary(p => p[0], p => p[1])
    : new Dictionary<string, string>());
var sendLock  = new SemaphoreSlim(1, 1);
WebSocket? agent = null;
RTCPeerConnection? app = null;
RTCDataChannel? input = null;

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"backend: listening on {prefix}; the app keeps the last video frame in {framePath}");
_ = Task.Run(async () =>
{
    while (true)
    {
        var context = await listener.GetContextAsync();
        _ = Task.Run(() => HandleRequestAsync(context));
    }
});

while (Console.ReadLine() is { } line)
{
    line = line.Trim();
    try
    {
        if (line.StartsWith('{')) await SendToAgentAsync(line);
        else if (line is "offer" or "offer lan") await OfferAsync(lan: line == "offer lan");
        else if (line.StartsWith("send ")) input?.send(line[5..]);
        else if (line == "close") app?.close("closed by the app");
        else if (line.Length > 0) Console.WriteLine($"backend: unknown command: {line}");
    }
    catch (Exception ex) { Console.WriteLine($"backend: {ex.Message}"); }
}
// With its input at an end (started in the background), it goes on serving.
await Task.Delay(Timeout.Infinite);

async Task HandleRequestAsync(HttpListenerContext context)
{
    var request  = context.Request;
    var response = context.Response;
    try
    {
        if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/login")
        {
            using var body = await JsonDocument.ParseAsync(request.InputStream);
            var email    = body.RootElement.TryGetProperty("email", out var e) ? e.GetString() : null;
            var password = body.RootElement.TryGetProperty("password", out var p) ? p.GetString() : null;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                Console.WriteLine("backend: login refused: empty e-mail or password");
                response.StatusCode = 401;
                response.Close();
                return;
            }
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = email;
            lock (tokens) File.AppendAllText(tokensPath, $"{token} {email}\n");
            Console.WriteLine($"backend: {email} signed in");
            response.ContentType = "application/json";
            response.Close(JsonSerializer.SerializeToUtf8Bytes(new { token }), willBlock: false);
        }
        else if (request.Url!.AbsolutePath == "/agent" && request.IsWebSocketRequest)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization[7..], out var email))
            {
                Console.WriteLine("backend: agent refused: unknown token");
                response.StatusCode = 401;
                response.Close();
                return;
            }
            var socket = (await context.AcceptWebSocketAsync(subProtocol: null)).WebSocket;
            agent = socket;
            Console.WriteLine($"backend: agent of {email} connected, secret \"{request.Headers["X-Agent-Secret"]}\"");
            await ReceiveFromAgentAsync(socket);
        }
        else
        {
            response.StatusCode = 404;
            response.Close();
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"backend: {request.Url?.AbsolutePath}: {ex.Message}");
        try { response.StatusCode = 400; response.Close(); } catch { }
    }
}

async Task ReceiveFromAgentAsync(WebSocket socket)
{
    var buffer = new byte[64 * 1024];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }
            var json = Encoding.UTF8.GetString(message.ToArray());
            Console.WriteLine($"agent: {json}");
            try { HandleAgentMessage(json); }
            catch (Exception ex) { Console.WriteLine($"backend: agent message not understood: {ex.Message}"); }
        }
    }
    finally
    {
        Console.WriteLine("backend: agent disconnected");
    }
}

// The app's side of what the agent sends: its answer and its candidates.
void HandleAgentMessage(string json)
{
    using var document = JsonDocument.Parse(json);
    var root = document.RootElement;
    switch (root.GetProperty("type").GetString())
    {
        case "answer":
            var sdp = root.GetProperty("sdp").GetProperty("sdp").GetString() ?? "";
            var result = app?.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp });
            if (result is SetDescriptionResultEnum.Error) Console.WriteLine("app: answer refused");
            break;
        case "ice":
            var candidate = root.GetProperty("candidate").GetProperty("candidate").GetString() ?? "";
            app?.addIceCandidate(new RTCIceCandidateInit { candidate = candidate });
            break;
    }
}

async Task OfferAsync(bool lan)
{
    if (lan) await SendToAgentAsync("""{"type":"set_ice_mode","mode":"lan"}""");
    app?.close("replaced by a new offer");
    var peer = new RTCPeerConnection(new RTCConfiguration());
    app = peer;
    peer.onconnectionstatechange += state => Console.WriteLine($"app: {state}");
    peer.onicecandidate += candidate => _ = SendToAgentAsync(JsonSerializer.Serialize(new
    {
        type      = "ice",
        candidate = new { candidate.candidate, candidate.sdpMid, candidate.sdpMLineIndex }
    }));
    peer.OnVideoFrameReceived += (_, _, frame) =>
    {
        Console.WriteLine($"app: video frame {frame.Length} bytes");
        File.WriteAllBytes(framePath, frame);
    };
    var channel = await peer.createDataChannel("input");
    input = channel;
    channel.onmessage += (_, _, data) =>
    {
        var text = Encoding.UTF8.GetString(data);
        Console.WriteLine($"app: data {text}");
        if (text.StartsWith("@Ping ")) channel.send("@Pong " + text[6..]);
    };
    var offer = peer.createOffer();
    // The offer goes out before the candidates that setting it gathers: the agent drops
    // candidates that came before their offer.
    await SendToAgentAsync(JsonSerializer.Serialize(new { type = "offer", sdp = new { type = "offer", offer.sdp } }));
    await peer.setLocalDescription(offer);
}

async Task SendToAgentAsync(string json)
{
    if (agent is not { State: WebSocketState.Open } socket)
    {
        Console.WriteLine("backend: no agent connected");
        return;
    }
    await sendLock.WaitAsync();
    try { await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { sendLock.Release(); }
}
