using System.Text.Json;

namespace Agent;

/// <summary>
/// A single adaptive quality step. Zero output sizes mean the level keeps the encoder's resolution.
/// </summary>
public sealed class QualityLevel
{
    public string Name { get; set; } = "SD";
    public int Fps { get; set; } = 20;
    public int BitrateKbps { get; set; } = 800;
    /// <summary>Optional output resolution hint for level generation. 0 = inherit from active encoder.</summary>
    public int OutputWidth { get; set; } = 0;
    /// <summary>Optional output resolution hint for level generation. 0 = inherit from active encoder.</summary>
    public int OutputHeight { get; set; } = 0;
}

/// <summary>
/// The levels are ordered from best to worst, and index 0 is the top quality. The loss thresholds
/// and upgrade count below refer to these positions.
/// </summary>
public sealed class AdaptiveStreamingConfig
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Level 0 (HD): Fps=25, 1500kbps, encoder resolution.
    /// Level 1 (SD): Fps=20, 800kbps, encoder resolution.
    /// Level 2 (Low): Fps=15, 400kbps, encoder resolution.
    /// Level 3 (VeryLow): Fps=12, 200kbps, 960x720
    /// Level 4 (Min): Fps=10, 100kbps, 640x480
    /// </summary>
    public List<QualityLevel> Levels { get; set; } = DefaultLevels();

    /// <summary>
    /// A new list is built on each call, so configuration instances never share or modify the same
    /// level objects.
    /// </summary>
    private static List<QualityLevel> DefaultLevels() =>
        new()
        {
            new() { Name="HD",      Fps=25, BitrateKbps=1500, OutputWidth=0,   OutputHeight=0   },
            new() { Name="SD",      Fps=20, BitrateKbps=800,  OutputWidth=0,   OutputHeight=0   },
            new() { Name="Low",     Fps=15, BitrateKbps=400,  OutputWidth=0,   OutputHeight=0   },
            new() { Name="VeryLow", Fps=12, BitrateKbps=200,  OutputWidth=960, OutputHeight=720  },
            new() { Name="Min",     Fps=10, BitrateKbps=100,  OutputWidth=640, OutputHeight=480  },
        };

    /// <summary>Packet loss % that triggers drop from Level 0 (HD) to Level 1 (SD).</summary>
    public int LossLevelDrop1Pct { get; set; } = 5;

    /// <summary>Packet loss % that triggers drop from Level 1 (SD) to Level 2 (Low).</summary>
    public int LossLevelDrop2Pct { get; set; } = 10;

    /// <summary>AvgRTT in ms above which the quality level is dropped one step.</summary>
    public int RttDropMs { get; set; } = 400;

    /// <summary>Number of consecutive good IceReport ticks required before upgrading one level.</summary>
    public int CleanTicksToUpgrade { get; set; } = 4;

    /// <summary>RTT ping interval in milliseconds. Controls how often the agent sends @Ping.</summary>
    public int PingIntervalMs { get; set; } = 2000;
}

/// <summary>
/// Property names act as the JSON keys in appsettings.json. Loading matches them
/// case-insensitively, and saving writes them with exact casing.
/// </summary>
public sealed class AgentConfiguration
{
    public string GameExecutable { get; set; } = string.Empty;
    public string GameWorkingDirectory { get; set; } = string.Empty;
    public int CaptureAdapterIndex { get; set; } = 0;
    public int CaptureMonitorIndex { get; set; } = 0;
    public int AudioInDeviceIndex { get; set; } = 0;
    public int TargetFps { get; set; } = 30;
    public int VideoBitrateKbps { get; set; } = 3000;
    public string AudioCodec { get; set; } = "PCMU";
    public bool ForceSendInput { get; set; } = false;
    public bool ForceToFocus { get; set; } = true;
    public string LocalIpAddress { get; set; } = "";
    public AdaptiveStreamingConfig AdaptiveStreaming { get; set; } = new();
    /// <summary>
    /// Optional Win32 launcher EXE to spawn BEFORE GameExecutable.
    /// Example: "C:\Games\GTAIV\launcher.exe"
    /// </summary>
    public string LauncherExecutable { get; set; } = string.Empty;

    /// <summary>
    /// Milliseconds to wait after the launcher process exits before spawning the game.
    /// Default: 3000.
    /// </summary>
    public int LauncherReadyDelayMs { get; set; } = 3000;

    /// <summary>
    /// Rewrites the whole file from the current object, so any keys in the file that have no
    /// matching property are lost.
    /// </summary>
    public async Task SaveAsync(string path)
    {
        // The options are built on each call; with no naming policy, the output keeps the
        // PascalCase property names.
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json);
    }
}
