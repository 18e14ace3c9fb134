using RigelMonitor.Core.Metrics;
using RigelMonitor.Core.Net;
using RigelMonitor.Core.Processes;

namespace RigelMonitor.Collectors;

/// <summary>Everything one tick of the engine measured, for the views.</summary>
public sealed record MonitorSnapshot(
    MetricSample Sample, TargetState State, TargetSpec? Target, int? Pid,
    IReadOnlyList<ProcessReading> Top, IReadOnlyDictionary<string, double> GpuByEngineType,
    IReadOnlyList<AdapterUsage> Adapters, IReadOnlyList<GpuTelemetry> Telemetry,
    SelfUsage Self, NetworkState Network, int DeniedCount);
