namespace RigelMonitor.Core.Metrics;

/// <summary>One tick's figures for the tracked target, in base units (%, bytes, bytes/s).</summary>
public sealed record MetricSample
{
    public DateTime Timestamp { get; init; }
    public double CpuPercent { get; init; }
    public double GpuPercent { get; init; }
    public long PrivateWorkingSet { get; init; }
    public long PrivateBytes { get; init; }
    public long WorkingSet { get; init; }
    public long VramDedicated { get; init; }
    public long VramShared { get; init; }
    public double DiskReadBps { get; init; }
    public double DiskWriteBps { get; init; }
    public double NetDownBps { get; init; }
    public double NetUpBps { get; init; }
    public double NetLoopbackBps { get; init; }
    public bool HasNetwork { get; init; }
    public int Handles { get; init; }
    public int Threads { get; init; }
    public int ProcessCount { get; init; }

    /// <summary>A sample that holds only its timestamp, for ticks with no live target.</summary>
    public static MetricSample Empty(DateTime timestamp) => new() { Timestamp = timestamp };
}
