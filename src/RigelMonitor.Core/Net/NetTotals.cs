namespace RigelMonitor.Core.Net;

/// <summary>One pid's cumulative network bytes since the helper started.</summary>
public sealed record NetTotals(long Received, long Sent, long LoopbackReceived, long LoopbackSent);
