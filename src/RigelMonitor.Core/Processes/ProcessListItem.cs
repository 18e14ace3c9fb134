namespace RigelMonitor.Core.Processes;

/// <summary>A process offered in the target picker, with how many processes share its name.</summary>
public sealed record ProcessListItem(int Pid, string Name, long Memory, string? Path, int InstanceCount);
