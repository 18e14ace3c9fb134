using RigelMonitor.Core.Metrics;

namespace RigelMonitor.Core.Alerts;

/// <summary>
/// Watches successive samples and fires an alert once per crossing.
/// A rule fires only after its threshold has been exceeded for <see cref="SustainSamples"/>
/// consecutive samples, and then stays quiet until the value drops back under the threshold.
/// That keeps a brief spike from crying wolf every few seconds.
/// State lives here rather than in the view model, so it's unit-testable with no clock or UI.
/// </summary>
public sealed class AlertEvaluator
{
    private readonly Dictionary<MetricKind, int> _streak = new();
    private readonly HashSet<MetricKind> _active = new();

    /// <summary>Consecutive over-threshold samples required before an alert fires.</summary>
    public int SustainSamples { get; set; } = 3;

    /// <summary>Whether this metric's alert has fired and not yet cleared.</summary>
    public bool IsActive(MetricKind kind) => _active.Contains(kind);

    /// <summary>Run the enabled rules against one sample and return the alerts that fire on it.</summary>
    public IReadOnlyList<AlertRule> Evaluate(MetricSample sample, IEnumerable<AlertRule> rules)
    {
        List<AlertRule>? fired = null;

        foreach (var rule in rules)
        {
            // Disabling a rule clears its streak and active flag, so re-enabling starts counting
            // from zero.
            if (!rule.Enabled)
            {
                _streak.Remove(rule.Kind);
                _active.Remove(rule.Kind);
                continue;
            }

            // No network adapter this sample means the network rates genuinely have no value.
            // Skip them rather than reading a missing reading as "below threshold" and silently
            // clearing an active alert just because there was nothing to measure.
            if (rule.Kind is MetricKind.NetDown or MetricKind.NetUp && !sample.HasNetwork)
                continue;

            var value = MetricKinds.ValueOf(sample, rule.Kind);

            // Strictly greater: a value equal to the threshold counts as below and resets the
            // streak.
            if (value > rule.ThresholdInBaseUnits)
            {
                // The streak keeps growing while over threshold; only the first sample at or
                // beyond the sustain count fires.
                var streak = _streak.GetValueOrDefault(rule.Kind) + 1;
                _streak[rule.Kind] = streak;

                // A sustain count of 0 or less is treated as 1. Add returns false when already
                // active, which limits firing to once per crossing.
                if (streak >= Math.Max(1, SustainSamples) && _active.Add(rule.Kind))
                    (fired ??= new List<AlertRule>()).Add(rule);
            }
            else
            {
                // Any sample at or below threshold ends the crossing, so the next sustained run
                // can fire again.
                _streak.Remove(rule.Kind);
                _active.Remove(rule.Kind);
            }
        }

        // The shared empty array avoids allocating on the common no-alert path.
        return fired is null ? Array.Empty<AlertRule>() : fired;
    }

    /// <summary>Forget all state.</summary>
    public void Reset()
    {
        _streak.Clear();
        _active.Clear();
    }
}
