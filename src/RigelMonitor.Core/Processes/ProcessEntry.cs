namespace RigelMonitor.Core.Processes;

/// <summary>One row of the process table.</summary>
public sealed record ProcessEntry(int Pid, int ParentPid, string Name, int Threads);
