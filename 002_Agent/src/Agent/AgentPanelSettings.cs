using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Agent;

/// <summary>
/// Persisted settings for the agent's native dashboard.
/// Stored as dashboard-settings.json in the application's base directory.
/// </summary>
internal sealed class AgentPanelSettings
{
    private static readonly string FilePath =
        Path.Combine(AppContext.BaseDirectory, "dashboard-settings.json");

    /// <summary>Master switch for toast notifications (balloon tips). Default: enabled.</summary>
    public bool NotificationsEnabled { get; set; } = true;

    /// <summary>
    /// Per-event notification toggles, keyed case-insensitively by event kind.
    /// Loading fills this dictionary rather than replacing it, so the comparer stays.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, bool> EventNotifications { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The event kind's own switch, which is on until it is set off.</summary>
    public bool IsEventEnabled(string eventKind) =>
        !EventNotifications.TryGetValue(eventKind, out var enabled) || enabled;

    /// <summary>A balloon tip for the event kind needs the master switch and the event's own.</summary>
    public bool ShouldNotify(string eventKind) => NotificationsEnabled && IsEventEnabled(eventKind);

    public static AgentPanelSettings Load()
    {
        try
        {
            // A missing file is not created here; it appears only after the first Save.
            if (!File.Exists(FilePath))
                return new AgentPanelSettings();

            var json = File.ReadAllText(FilePath, System.Text.Encoding.UTF8);
            // A JSON body of "null" deserializes to null, so it falls back to a fresh default
            // instance instead of returning null.
            var settings = JsonSerializer.Deserialize<AgentPanelSettings>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new AgentPanelSettings();

            // Ensure the dictionary is never null even if the JSON was missing it.
            settings.EventNotifications ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            return settings;
        }
        catch
        {
            // Any read or parse failure, such as a locked file or malformed JSON, yields defaults,
            // so Load never throws and never reports the cause.
            return new AgentPanelSettings();
        }
    }

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // The whole file is overwritten each time.
            File.WriteAllText(FilePath, json, System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // Save failures reach only the log, so callers cannot tell whether the settings were
            // persisted.
            Log.Warning(ex, "AgentPanelSettings: failed to save");
        }
    }
}
