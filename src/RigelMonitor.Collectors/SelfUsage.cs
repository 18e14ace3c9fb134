/*
 * Immutable value record that holds a CPU percentage and a private working-set figure.
 */
namespace RigelMonitor.Collectors;

public sealed record SelfUsage(double CpuPercent, long PrivateWorkingSet);
