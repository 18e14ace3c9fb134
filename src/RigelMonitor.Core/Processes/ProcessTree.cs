namespace RigelMonitor.Core.Processes;

/// <summary>
/// Name matching and parent links over a process table. A parent link counts only when the
/// parent was created no later than the child, since Windows reuses the pid of an exited parent.
/// </summary>
public static class ProcessTree
{
    /// <summary>The name without a trailing ".exe", in any case.</summary>
    public static string StripExe(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    /// <summary>Whether two image names match, with or without ".exe", ignoring case.</summary>
    public static bool NameEquals(string a, string b) =>
        string.Equals(StripExe(a), StripExe(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Pids named <paramref name="name"/> whose parent is not also so named, oldest first.</summary>
    public static List<int> RootsByName(string name, List<ProcessEntry> table, Func<int, long?> creationTime)
    {
        var matches = table.Where(e => NameEquals(e.Name, name)).ToList();
        var pids = matches.Select(e => e.Pid).ToHashSet();
        return matches
            .Where(e => !(pids.Contains(e.ParentPid) && IsParent(e.ParentPid, e.Pid, creationTime)))
            .Select(e => e.Pid)
            .OrderBy(pid => creationTime(pid) ?? long.MaxValue)
            .ToList();
    }

    /// <summary>The roots and every process below them.</summary>
    public static HashSet<int> WithDescendants(IEnumerable<int> roots, List<ProcessEntry> table, Func<int, long?> creationTime)
    {
        var children = table.ToLookup(e => e.ParentPid, e => e.Pid);
        var result = new HashSet<int>(roots);
        var pending = new Queue<int>(result);
        while (pending.TryDequeue(out var parent))
            foreach (var child in children[parent])
                if (IsParent(parent, child, creationTime) && result.Add(child))
                    pending.Enqueue(child);
        return result;
    }

    // An unreadable creation time can't disprove the link, so it counts.
    private static bool IsParent(int parent, int child, Func<int, long?> creationTime) =>
        parent != child
        && !(creationTime(parent) is long p && creationTime(child) is long c && p > c);
}
