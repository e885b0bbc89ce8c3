namespace Agent;

/// <summary>
/// Where the service's connection to the backend stands; the tray and the panel show it.
/// </summary>
public enum AgentConnectionState
{
    Disconnected,
    WaitingForLogin,
    Connecting,
    Connected,
}
