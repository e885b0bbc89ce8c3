// Stand-in for the SIPSorcery WebRTC library: a peer connection over one plain UDP socket. It
// offers a host candidate for each local IPv4 address, loopback included, probes the remote
// candidates until a datagram arrives from one of them, and then carries video and audio frames
// (cut into datagrams and put together again on the other side), data channel text and a goodbye.
// There is no STUN, TURN, DTLS, SRTP or SCTP: ICE servers are taken and not used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.Sys;

namespace SIPSorcery.Net;

public class RTCPeerConnection
{
    // The first byte of each datagram says what it carries.
    private const byte Probe = (byte)'P', ProbeAck = (byte)'A', Open = (byte)'O', Text = (byte)'D',
                       Video = (byte)'V', Audio = (byte)'U', Goodbye = (byte)'B';
    private const int ChunkSize = 1200;

    private readonly UdpClient _udp;
    private readonly IPAddress? _bindAddress;
    private readonly List<IPEndPoint> _remoteCandidates = new();
    private readonly Dictionary<string, RTCDataChannel> _channels = new();
    private readonly object _lock = new();
    private readonly string _sessionId = DateTime.UtcNow.Ticks.ToString();
    private RTCSessionDescriptionInit? _remoteDescription;
    private volatile IPEndPoint? _remote;
    private uint _videoTimestamp, _audioTimestamp;
    private int _lastFrameId;
    private uint _receivingFrameId;
    private byte[]?[] _receivedChunks = new byte[0][];
    private int _missingChunks;

    public RTCPeerConnection(RTCConfiguration? configuration = null)
    {
        _bindAddress = configuration?.X_BindAddress;
        _udp = new UdpClient(new IPEndPoint(_bindAddress ?? IPAddress.Any, 0));
        // A video frame arrives as a burst of datagrams; a small buffer would lose part of it.
        _udp.Client.ReceiveBufferSize = 1 << 20;
        foreach (var server in configuration?.iceServers ?? new())
            Log.Logger.LogDebug("ICE server {Url} is not used: this stand-in has host candidates only", server.urls);
        _ = ReceiveLoopAsync();
    }

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCDataChannel>? ondatachannel;
    // A whole video frame as sent, with the sender's RTP timestamp.
    public event Action<IPEndPoint, uint, byte[]>? OnVideoFrameReceived;

    public RTCSessionDescriptionInit createOffer() => new()
    {
        type = RTCSdpType.offer,
        sdp  = $"v=0\r\no=- {_sessionId} 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n" +
               "m=video 9 UDP/TLS/RTP/SAVPF 26\r\na=mid:0\r\na=rtpmap:26 JPEG/90000\r\n" +
               "m=audio 9 UDP/TLS/RTP/SAVPF 0 8\r\na=mid:1\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:8 PCMA/8000\r\n" +
               "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\na=mid:2\r\n"
    };

    public RTCSessionDescriptionInit createAnswer()
    {
        if (_remoteDescription?.type != RTCSdpType.offer)
            throw new InvalidOperationException("An answer needs a remote offer.");
        // The answer keeps the offer's media sections under its own origin line.
        var lines = _remoteDescription.sdp.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0)
            .Select(l => l.StartsWith("o=") ? $"o=- {_sessionId} 1 IN IP4 127.0.0.1" : l);
        return new() { type = RTCSdpType.answer, sdp = string.Join("\r\n", lines) + "\r\n" };
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (!description.sdp.Contains("\nm=")) return SetDescriptionResultEnum.Error;
        _remoteDescription = description;
        return SetDescriptionResultEnum.OK;
    }

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        // Candidates are gathered after the description is set, so the caller can send its
        // description before them.
        _ = Task.Run(() =>
        {
            foreach (var candidate in GatherCandidates())
                onicecandidate?.Invoke(candidate);
        });
        _ = ProbeLoopAsync();
        return Task.CompletedTask;
    }

    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
        // "candidate:1 1 udp 2130706431 IP PORT typ host": the address and port are fields 4 and 5.
        var fields = candidate.candidate.Split(' ');
        if (fields.Length < 6 || !IPAddress.TryParse(fields[4], out var address) || !int.TryParse(fields[5], out var port))
        {
            Log.Logger.LogWarning("Remote candidate not understood: {Candidate}", candidate.candidate);
            return;
        }
        lock (_lock) _remoteCandidates.Add(new IPEndPoint(address, port));
        if (connectionState == RTCPeerConnectionState.@new) SetState(RTCPeerConnectionState.connecting);
    }

    public Task<RTCDataChannel> createDataChannel(string label)
    {
        var channel = new RTCDataChannel(this, label);
        lock (_lock) _channels[label] = channel;
        // A channel made before the connection is announced when it connects.
        if (_remote is { } remote) SendTo(remote, Labelled(Open, label, new byte[0]));
        return Task.FromResult(channel);
    }

    public void SendVideo(uint durationRtpUnits, byte[] sample) =>
        SendFrame(Video, _videoTimestamp += durationRtpUnits, sample);

    // Audio travels like video; the app stand-in plays none, so nothing raises it on arrival.
    public void SendAudio(uint durationRtpUnits, byte[] sample) =>
        SendFrame(Audio, _audioTimestamp += durationRtpUnits, sample);

    public void close(string reason) => Shutdown($"closed: {reason}", sayGoodbye: true);

    internal void SendChannelText(string label, string message)
    {
        if (_remote is { } remote) SendTo(remote, Labelled(Text, label, Encoding.UTF8.GetBytes(message)));
        else Log.Logger.LogWarning("Data channel {Label} is not open; message dropped", label);
    }

    private IEnumerable<RTCIceCandidate> GatherCandidates()
    {
        var port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
        var addresses = _bindAddress is { } bound && !bound.Equals(IPAddress.Any)
            ? new[] { bound }
            : NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().ToArray();
        foreach (var address in addresses)
        {
            Log.Logger.LogDebug("Host candidate {Address}:{Port}", address, port);
            yield return new RTCIceCandidate($"candidate:1 1 udp 2130706431 {address} {port} typ host");
        }
    }

    private async Task ProbeLoopAsync()
    {
        // Until a datagram arrives from the other side, every known remote candidate is probed.
        while (connectionState is RTCPeerConnectionState.@new or RTCPeerConnectionState.connecting)
        {
            IPEndPoint[] candidates;
            lock (_lock) candidates = _remoteCandidates.ToArray();
            foreach (var candidate in candidates) SendTo(candidate, new[] { Probe });
            await Task.Delay(100);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        while (true)
        {
            UdpReceiveResult result;
            try { result = await _udp.ReceiveAsync(); }
            catch (SocketException) when (connectionState != RTCPeerConnectionState.closed) { continue; }
            catch (Exception) { return; } // the socket was closed
            try { Handle(result.RemoteEndPoint, result.Buffer); }
            catch (Exception ex) { Log.Logger.LogWarning(ex, "Datagram from {Remote} dropped", result.RemoteEndPoint); }
        }
    }

    private void Handle(IPEndPoint from, byte[] datagram)
    {
        lock (_lock)
            if (connectionState == RTCPeerConnectionState.closed || !_remoteCandidates.Contains(from)) return;
        if (connectionState != RTCPeerConnectionState.connected)
        {
            // The first datagram from a remote candidate picks the path.
            _remote = from;
            if (!SetState(RTCPeerConnectionState.connected)) return;
            Log.Logger.LogInformation("Peer connection connected to {Remote}", from);
            string[] labels;
            lock (_lock) labels = _channels.Keys.ToArray();
            foreach (var label in labels) SendTo(from, Labelled(Open, label, new byte[0]));
        }
        switch (datagram[0])
        {
            case Probe:
                SendTo(from, new[] { ProbeAck });
                break;
            case Open:
                ChannelFor(Encoding.UTF8.GetString(datagram, 2, datagram[1]));
                break;
            case Text:
                ChannelFor(Encoding.UTF8.GetString(datagram, 2, datagram[1])).Receive(datagram.Skip(2 + datagram[1]).ToArray());
                break;
            case Video:
                ReceiveVideoChunk(from, datagram);
                break;
            case Goodbye:
                Shutdown("closed by the remote peer", sayGoodbye: false);
                break;
        }
    }

    private RTCDataChannel ChannelFor(string label)
    {
        RTCDataChannel? channel;
        bool opened;
        lock (_lock)
        {
            opened = !_channels.TryGetValue(label, out channel);
            if (opened) _channels[label] = channel = new RTCDataChannel(this, label);
        }
        if (opened) ondatachannel?.Invoke(channel!);
        return channel!;
    }

    // Chunk header: kind, frame id (4 bytes), chunk index (2), chunk count (2), timestamp (4).
    private void SendFrame(byte kind, uint timestamp, byte[] sample)
    {
        if (_remote is not { } remote) return;
        var frameId = (uint)Interlocked.Increment(ref _lastFrameId);
        var count = Math.Max(1, (sample.Length + ChunkSize - 1) / ChunkSize);
        for (var i = 0; i < count; i++)
        {
            var length = Math.Min(ChunkSize, sample.Length - i * ChunkSize);
            var datagram = new byte[13 + length];
            datagram[0] = kind;
            BitConverter.GetBytes(frameId).CopyTo(datagram, 1);
            BitConverter.GetBytes((ushort)i).CopyTo(datagram, 5);
            BitConverter.GetBytes((ushort)count).CopyTo(datagram, 7);
            BitConverter.GetBytes(timestamp).CopyTo(datagram, 9);
            Buffer.BlockCopy(sample, i * ChunkSize, datagram, 13, length);
            SendTo(remote, datagram);
        }
    }

    private void ReceiveVideoChunk(IPEndPoint from, byte[] datagram)
    {
        var frameId = BitConverter.ToUInt32(datagram, 1);
        var index   = BitConverter.ToUInt16(datagram, 5);
        var count   = BitConverter.ToUInt16(datagram, 7);
        if (frameId < _receivingFrameId) return;
        // A chunk of a newer frame drops an unfinished older one: a lost datagram loses its frame.
        if (frameId > _receivingFrameId)
        {
            _receivingFrameId = frameId;
            _receivedChunks   = new byte[count][];
            _missingChunks    = count;
        }
        if (index >= _receivedChunks.Length || _receivedChunks[index] != null) return;
        _receivedChunks[index] = datagram.Skip(13).ToArray();
        if (--_missingChunks == 0)
            OnVideoFrameReceived?.Invoke(from, BitConverter.ToUInt32(datagram, 9), _receivedChunks.SelectMany(c => c!).ToArray());
    }

    private static byte[] Labelled(byte kind, string label, byte[] payload)
    {
        var name = Encoding.UTF8.GetBytes(label);
        var datagram = new byte[2 + name.Length + payload.Length];
        datagram[0] = kind;
        datagram[1] = (byte)name.Length;
        name.CopyTo(datagram, 2);
        payload.CopyTo(datagram, 2 + name.Length);
        return datagram;
    }

    private void SendTo(IPEndPoint remote, byte[] datagram)
    {
        try { _udp.Send(datagram, datagram.Length, remote); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            Log.Logger.LogDebug("Datagram to {Remote} not sent: {Message}", remote, ex.Message);
        }
    }

    private bool SetState(RTCPeerConnectionState state)
    {
        lock (_lock)
        {
            if (connectionState == state || connectionState == RTCPeerConnectionState.closed) return false;
            connectionState = state;
        }
        onconnectionstatechange?.Invoke(state);
        return true;
    }

    private void Shutdown(string reason, bool sayGoodbye)
    {
        if (sayGoodbye && connectionState == RTCPeerConnectionState.connected && _remote is { } remote)
            SendTo(remote, new[] { Goodbye });
        if (!SetState(RTCPeerConnectionState.closed)) return;
        Log.Logger.LogInformation("Peer connection {Reason}", reason);
        _udp.Dispose();
    }
}
