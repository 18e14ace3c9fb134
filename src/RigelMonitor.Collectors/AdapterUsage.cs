/*
 * Immutable value record that pairs a name with dedicated and total counts.
 */
namespace RigelMonitor.Collectors;

public sealed record AdapterUsage(string Name, long Dedicated, long Total);
