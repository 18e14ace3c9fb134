namespace RigelMonitor.Core.Metrics;

/// <summary>The unit and sample value behind each <see cref="MetricKind"/>.</summary>
public static class MetricKinds
{
    /// <summary>Every metric kind, in enum order.</summary>
    public static IReadOnlyList<MetricKind> All { get; } = Enum.GetValues<MetricKind>();

    /// <summary>The unit a metric is measured in.</summary>
    public static MetricUnit UnitOf(MetricKind kind) => kind switch
    {
        MetricKind.Cpu or MetricKind.Gpu => MetricUnit.Percent,
        MetricKind.Ram or MetricKind.Vram => MetricUnit.Bytes,
        _ => MetricUnit.BytesPerSecond,
    };

    /// <summary>The sample's value for a metric, in base units.</summary>
    public static double ValueOf(MetricSample sample, MetricKind kind) => kind switch
    {
        MetricKind.Cpu => sample.CpuPercent,
        MetricKind.Ram => sample.PrivateWorkingSet,
        MetricKind.Gpu => sample.GpuPercent,
        MetricKind.Vram => sample.VramDedicated,
        MetricKind.DiskRead => sample.DiskReadBps,
        MetricKind.DiskWrite => sample.DiskWriteBps,
        MetricKind.NetDown => sample.NetDownBps,
        _ => sample.NetUpBps,
    };
}
