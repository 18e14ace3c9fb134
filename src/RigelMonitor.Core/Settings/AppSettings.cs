using System.Text.Json;
using RigelMonitor.Core.Alerts;

namespace RigelMonitor.Core.Settings;

/// <summary>Everything the settings screen keeps, stored as one JSON file.</summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The sampling intervals the settings screen offers, in milliseconds.</summary>
    public static IReadOnlyList<int> AllowedIntervals { get; } = [250, 500, 1000, 2000, 5000];

    public string Language { get; set; } = "en";
    public int IntervalMs { get; set; } = 1000;
    public bool DarkTheme { get; set; }
    public int AlertSustainSeconds { get; set; } = 3;
    public bool AlertSound { get; set; } = true;
    public bool AlertNotifications { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public string OverlayHotkey { get; set; } = "Ctrl+Shift+O";
    public List<AlertRule> Alerts { get; set; } = [];
    public OverlaySettings Overlay { get; set; } = new();
    public bool IncludeChildren { get; set; } = true;
    public bool AutoReattach { get; set; } = true;

    /// <summary>Reads the settings; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>Writes the settings, creating the folder when needed.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
