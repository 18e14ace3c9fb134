using CommunityToolkit.Mvvm.ComponentModel;
using RigelMonitor.App.Localization;
using RigelMonitor.Core.Alerts;
using RigelMonitor.Core.Metrics;

namespace RigelMonitor.App.ViewModels;

/// <summary>
/// A configurable alert rule: a metric, whether it is enabled and its threshold. Changes are
/// reported to the owner.
/// </summary>
public sealed partial class AlertRuleViewModel : ObservableObject
{
    private readonly Action _changed;

    /// <summary>
    /// Construction never calls the change callback, because the backing fields are assigned
    /// directly and the generated change hooks are bypassed.
    /// </summary>
    public AlertRuleViewModel(AlertRule rule, Action changed)
    {
        Kind = rule.Kind;
        _enabled = rule.Enabled;
        _threshold = rule.Threshold;
        _changed = changed;
        // The name is computed on each read, so raising a change for it is all a language switch
        // needs. The singleton keeps this row alive through the handler.
        Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(Name));
    }

    /// <summary>The monitored metric.</summary>
    public MetricKind Kind { get; }

    /// <summary>The localized metric name shown in the list.</summary>
    public string Name => Loc.T("Metric" + Kind);

    /// <summary>The metric's unit label (%, MB or MB/s) used beside the threshold.</summary>
    public string Unit => MetricKinds.UnitOf(Kind) switch
    {
        MetricUnit.Percent => "%",
        MetricUnit.Bytes => "MB",
        _ => "MB/s",
    };

    /// <summary>Whether the rule fires alerts.</summary>
    [ObservableProperty] private bool _enabled;

    /// <summary>The value that triggers the alert.</summary>
    [ObservableProperty] private double _threshold;

    /// <summary>Builds the core rule from this row.</summary>
    public AlertRule ToRule() => new(Kind, Threshold, Enabled);

    partial void OnEnabledChanged(bool value) => _changed();

    /// <summary>
    /// The toolkit calls this only when the new value differs, so re-entering the same threshold
    /// reports nothing.
    /// </summary>
    partial void OnThresholdChanged(double value) => _changed();
}
