namespace RigelMonitor.Collectors;

/// <summary>One NVIDIA device's whole-GPU readings; null where the device gives none.</summary>
public sealed record GpuTelemetry(
    string Name, uint? TemperatureC, double? PowerWatts, uint? GraphicsClockMHz, uint? MemoryClockMHz,
    uint? FanPercent, uint? Utilization, long? MemoryUsed, long? MemoryTotal);
