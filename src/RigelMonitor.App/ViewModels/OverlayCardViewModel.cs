using CommunityToolkit.Mvvm.ComponentModel;
using RigelMonitor.App.Localization;
using RigelMonitor.Core.Metrics;

namespace RigelMonitor.App.ViewModels;

/// <summary>One overlay card: a metric's current value and its bar.</summary>
public sealed partial class OverlayCardViewModel : ObservableObject
{
    private const double Mebibyte = 1024 * 1024;
    // Figures with no natural ceiling fill the bar relative to the highest value seen so far.
    private double _peak;

    public OverlayCardViewModel(string kind)
    {
        Kind = kind;
        Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(Title));
    }

    /// <summary>The card id, one of OverlaySettings.AllMetrics.</summary>
    public string Kind { get; }

    /// <summary>The localized card title.</summary>
    public string Title => Loc.T("Card" + Kind);

    [ObservableProperty] private string _value = "–";

    /// <summary>How full the bar is, 0 to 1.</summary>
    [ObservableProperty] private double _fraction;

    public void Update(MetricSample sample)
    {
        var (value, text) = Kind switch
        {
            "Cpu" => (sample.CpuPercent, $"{sample.CpuPercent:0.0}%"),
            "Gpu" => (sample.GpuPercent, $"{sample.GpuPercent:0.0}%"),
            "Ram" => (sample.PrivateWorkingSet, $"{sample.PrivateWorkingSet / Mebibyte:0} MB"),
            "Vram" => (sample.VramDedicated, $"{sample.VramDedicated / Mebibyte:0} MB"),
            "Disk" => Rate(sample.DiskReadBps + sample.DiskWriteBps),
            _ => sample.HasNetwork ? Rate(sample.NetDownBps + sample.NetUpBps) : (0, "–"),
        };
        Value = text;
        if (Kind is "Cpu" or "Gpu")
        {
            Fraction = value / 100;
            return;
        }
        _peak = Math.Max(_peak, value);
        Fraction = _peak > 0 ? value / _peak : 0;
    }

    private static (double, string) Rate(double bytesPerSecond) => (bytesPerSecond, $"{bytesPerSecond / Mebibyte:0.0} MB/s");
}
