namespace RigelMonitor.Core.Processes;

/// <summary>Where the tracked target stands.</summary>
public enum TargetState
{
    None,
    Waiting,
    Running,
    Exited,
    AccessDenied
}
