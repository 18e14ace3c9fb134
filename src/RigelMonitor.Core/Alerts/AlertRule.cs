using RigelMonitor.Core.Metrics;

namespace RigelMonitor.Core.Alerts;

/// <summary>
/// An alert on one metric. <paramref name="Threshold"/> is in the unit the settings screen shows:
/// %, MB or MB/s, where MB is 1024 × 1024 bytes.
/// </summary>
public sealed record AlertRule(MetricKind Kind, double Threshold, bool Enabled)
{
    private const double Mebibyte = 1024 * 1024;

    /// <summary>The threshold in the sample's base units: percent as is, bytes and bytes/s scaled.</summary>
    public double ThresholdInBaseUnits =>
        MetricKinds.UnitOf(Kind) == MetricUnit.Percent ? Threshold : Threshold * Mebibyte;
}
