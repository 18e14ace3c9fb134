using CommunityToolkit.Mvvm.ComponentModel;
using RigelMonitor.App.Localization;

namespace RigelMonitor.App.ViewModels;

/// <summary>
/// A metric that can appear in the overlay, with its enabled state. Changes are
/// reported to the owner.
/// </summary>
public sealed partial class OverlayMetricOption : ObservableObject
{
    private readonly Action _changed;

    /// <summary>
    /// Setting the field directly keeps construction from reporting a change to the owner.
    /// </summary>
    public OverlayMetricOption(string kind, bool visible, Action changed)
    {
        Kind = kind;
        _isVisible = visible;
        _changed = changed;
        // The title is recomputed on read, so one notification refreshes it after a language
        // switch.
        Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(Title));
    }

    /// <summary>The metric kind.</summary>
    public string Kind { get; }

    /// <summary>The localized metric name.</summary>
    public string Title => Loc.T("Card" + Kind);

    /// <summary>Whether the metric is part of the overlay.</summary>
    [ObservableProperty] private bool _isVisible;

    partial void OnIsVisibleChanged(bool value) => _changed();
}
