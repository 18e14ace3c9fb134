namespace RigelMonitor.Core.Metrics;

/// <summary>How a metric is measured, which decides how readings are scaled and charted.</summary>
public enum MetricUnit
{
    /// <summary>
    /// Values are kept in base units, so Bytes and BytesPerSecond are unscaled.
    /// </summary>
    Percent,
    Bytes,
    BytesPerSecond
}

/// <summary>A single value the user can watch, set an alert on, or chart.</summary>
public enum MetricKind
{
    Cpu,
    Ram,
    Gpu,
    Vram,
    DiskRead,
    DiskWrite,
    NetDown,
    NetUp
}
