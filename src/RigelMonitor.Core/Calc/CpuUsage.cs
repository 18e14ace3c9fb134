namespace RigelMonitor.Core.Calc;

/// <summary>Pure CPU math, kept free of OS calls so it can be unit-tested with known tick values.</summary>
public static class CpuUsage
{
    /// <summary>
    /// Percent of total CPU capacity spent on an entity's work between two samples.
    /// <paramref name="cpuTimeDelta"/> is the Δ of combined user+kernel CPU time in 100-ns ticks.
    /// It is normalized by the wall time and the number of logical cores, so the result is 0–100%
    /// of the whole machine (a single-threaded workload on an 8-core box tops out near 12.5%).
    /// </summary>
    public static double Percent(long cpuTimeDelta, long wallTimeDelta, int logicalProcessors)
    {
        // Zero or negative inputs yield 0 rather than dividing by zero or reporting negative usage
        // from a clock or counter that stepped back.
        if (wallTimeDelta <= 0 || logicalProcessors <= 0 || cpuTimeDelta <= 0)
            return 0;

        // Example: 4,000,000 ticks over 10,000,000 wall ticks on 4 cores gives 10%.
        var percent = cpuTimeDelta * 100.0 / wallTimeDelta / logicalProcessors;
        // Clamped because sampling jitter can push the ratio slightly past 100.
        return Math.Clamp(percent, 0, 100);
    }
}
