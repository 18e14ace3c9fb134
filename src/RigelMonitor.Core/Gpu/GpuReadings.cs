namespace RigelMonitor.Core.Gpu;

/// <summary>One engine instance's utilization percentage for one process.</summary>
public sealed record GpuEngineReading(GpuInstanceName Name, double Value);

/// <summary>One process's dedicated and shared GPU memory on one adapter, in bytes.</summary>
public sealed record GpuMemoryReading(GpuInstanceName Name, long Dedicated, long Shared);

/// <summary>A display adapter, keyed by its LUID as PDH names it.</summary>
public sealed record GpuAdapter(long Luid, string Name, long DedicatedVideoMemory);
