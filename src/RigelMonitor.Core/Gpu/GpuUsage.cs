namespace RigelMonitor.Core.Gpu;

/// <summary>GPU figures for a set of processes.</summary>
public sealed record GpuUsage(
    double Percent, long Dedicated, long Shared,
    IReadOnlyDictionary<string, double> ByEngineType,
    IReadOnlyDictionary<long, long> DedicatedByAdapter)
{
    /// <summary>No GPU use at all.</summary>
    public static GpuUsage None { get; } = new(0, 0, 0, new Dictionary<string, double>(), new Dictionary<long, long>());

    /// <summary>
    /// Sums each physical engine over the pids, then reports the busiest engine, overall and per
    /// engine type: two processes on one engine share it, while engines run side by side.
    /// </summary>
    public static GpuUsage Aggregate(IReadOnlySet<int> pids, List<GpuEngineReading> engines, IEnumerable<GpuMemoryReading> memory)
    {
        var perEngine = engines
            .Where(r => pids.Contains(r.Name.Pid))
            .GroupBy(r => (r.Name.Luid, r.Name.Phys, r.Name.Engine))
            .Select(g => (Type: g.First().Name.EngineType ?? string.Empty, Value: g.Sum(r => r.Value)))
            .ToList();
        var byType = perEngine
            .GroupBy(e => e.Type)
            .ToDictionary(g => g.Key, g => g.Max(e => e.Value));
        var percent = perEngine.Count == 0 ? 0 : Math.Min(100, perEngine.Max(e => e.Value));

        var mine = memory.Where(m => pids.Contains(m.Name.Pid)).ToList();
        var byAdapter = mine
            .GroupBy(m => m.Name.Luid)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Dedicated));
        return new GpuUsage(percent, mine.Sum(m => m.Dedicated), mine.Sum(m => m.Shared), byType, byAdapter);
    }
}
