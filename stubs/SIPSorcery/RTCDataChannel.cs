// Stand-in for the SIPSorcery WebRTC library: a data channel whose text travels in the peer
// connection's UDP datagrams.
using System;
using System.Text;

namespace SIPSorcery.Net;

public class RTCDataChannel
{
    private readonly RTCPeerConnection _peer;

    internal RTCDataChannel(RTCPeerConnection peer, string label)
    {
        _peer      = peer;
        this.label = label;
    }

    public string label { get; }

    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(string message) => _peer.SendChannelText(label, message);

    internal void Receive(byte[] data) => onmessage?.Invoke(this, DataChannelPayloadProtocols.WebRTC_String, data);
}
