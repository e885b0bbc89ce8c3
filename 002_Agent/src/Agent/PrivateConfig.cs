namespace Agent;

/// <summary>
/// Backend addresses. Each environment variable, when set, replaces its default so a run can use
/// another backend; they are read on every use, so a change takes effect on the next connection.
/// </summary>
internal static class PrivateConfig
{
    public static string BackendUrl =>
        Environment.GetEnvironmentVariable("AGENT_BACKEND_URL") ?? "wss://backend.example/agent";

    public static string LoginUrl =>
        Environment.GetEnvironmentVariable("AGENT_LOGIN_URL") ?? "https://backend.example/login";

    /// <summary>Comma-separated STUN/TURN URLs.</summary>
    public static string[] IceServers =>
        (Environment.GetEnvironmentVariable("AGENT_ICE_SERVERS") ?? "stun:stun.example:3478")
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
}
