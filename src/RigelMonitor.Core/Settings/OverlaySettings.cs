namespace RigelMonitor.Core.Settings;

/// <summary>How the floating overlay looks and where it stands.</summary>
public sealed class OverlaySettings
{
    /// <summary>The scales the settings screen offers.</summary>
    public static IReadOnlyList<double> AllowedScales { get; } = [0.75, 1, 1.25, 1.5, 2];

    /// <summary>The overlay's card ids, in display order.</summary>
    public static IReadOnlyList<string> AllMetrics { get; } = ["Cpu", "Ram", "Gpu", "Vram", "Disk", "Net"];

    public double Opacity { get; set; } = 1;
    public double BackgroundOpacity { get; set; } = 0.6;
    public double Scale { get; set; } = 1;
    public bool Vertical { get; set; }
    public bool ClickThrough { get; set; }
    public bool ShowName { get; set; } = true;
    public bool ShowBars { get; set; } = true;
    public bool Locked { get; set; }

    /// <summary>The visible card ids.</summary>
    public List<string> Metrics { get; set; } = ["Cpu", "Ram", "Gpu"];

    /// <summary>The overlay's position on screen, saved after a drag.</summary>
    public double Left { get; set; } = 40;
    public double Top { get; set; } = 40;
}
