namespace RigelMonitor.Core.Processes;

/// <summary>One process's figures for one tick, in base units.</summary>
public sealed record ProcessReading(
    int Pid, string Name, double CpuPercent, long PrivateWorkingSet, long PrivateBytes,
    long WorkingSet, double DiskReadBps, double DiskWriteBps, int Handles, int Threads);
