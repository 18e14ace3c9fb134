namespace RigelMonitor.Core.Net;

/// <summary>Where the elevated network helper stands.</summary>
public enum NetworkState
{
    Off,
    Starting,
    Running,
    Denied,
    HelperMissing,
    Failed
}
