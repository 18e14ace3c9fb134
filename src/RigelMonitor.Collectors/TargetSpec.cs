namespace RigelMonitor.Collectors;

/// <summary>
/// Identifies a process the user wants tracked, by image name, by an explicit
/// PID, or by both, optionally covering all instances.
/// </summary>
public sealed record TargetSpec(string Name, int? Pid = null, bool AllInstances = false);
