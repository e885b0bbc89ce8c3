// Stand-in for the SIPSorcery WebRTC library: the configuration, description and candidate types
// that the peer connection takes and gives.
using System.Collections.Generic;
using System.Net;

namespace SIPSorcery.Net;

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = new();
    // The one local address the peer connection binds to and offers; null binds to all.
    public IPAddress? X_BindAddress { get; set; }
}

public class RTCIceServer
{
    public string urls { get; set; } = "";
}

public enum RTCSdpType { offer, answer }

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public enum SetDescriptionResultEnum { OK, Error }

public class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string sdpMid { get; set; } = "0";
    public ushort sdpMLineIndex { get; set; }
}

public class RTCIceCandidate
{
    public RTCIceCandidate(string candidate) => this.candidate = candidate;

    public string candidate { get; }
    public string sdpMid => "0";
    public ushort sdpMLineIndex => 0;
}

public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }

public enum DataChannelPayloadProtocols { WebRTC_String }
