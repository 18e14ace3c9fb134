/*
 * Builds a list of running processes from one snapshot, giving each its memory figure, its full
 * image path when the process can be opened, and how many snapshot entries share its name once the
 * .exe suffix is stripped, ignoring case.
 */
using RigelMonitor.Collectors.Native;
using RigelMonitor.Core.Processes;

namespace RigelMonitor.Collectors;

public static class ProcessCatalog
{
    public static List<ProcessListItem> List()
    {
        var entries = ProcessTable.Snapshot();
        // Counts cover the whole snapshot, including PIDs 0 and 4 skipped below, so the lookup by
        // the same stripped name always finds a key.
        var instanceCounts = entries
            .GroupBy(e => ProcessTree.StripExe(e.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        var items = new List<ProcessListItem>(entries.Count);
        var buffer = new char[1024];

        foreach (var entry in entries)
        {
            if (entry.Pid is 0 or 4)
            {
                continue; // System Idle and System have no queryable image
            }

            long memory = 0;
            string? path = null;
            // When the open fails, the item is still added with memory 0 and a null path.
            using (var handle = Kernel32.OpenProcess(Kernel32.PROCESS_QUERY_LIMITED_INFORMATION, false, entry.Pid))
            {
                if (!handle.IsInvalid)
                {
                    if (Psapi.GetProcessMemoryInfo(handle, out var counters, Psapi.SizeEx2))
                    {
                        // Private working set.
                        memory = (long)counters.PrivateWorkingSetSize;
                    }
                    else if (Psapi.GetProcessMemoryInfo(handle, out counters, Psapi.SizeEx))
                    {
                        memory = (long)counters.WorkingSetSize; // older systems: fall back to the working set
                    }

                    // Capacity goes in as the buffer size and comes back as the written character
                    // count, so it is reset for each process; a path that does not fit makes the
                    // call fail and leaves path null.
                    var capacity = (uint)buffer.Length;
                    if (Kernel32.QueryFullProcessImageName(handle, 0, buffer, ref capacity))
                    {
                        path = new string(buffer, 0, (int)capacity);
                    }
                }
            }

            items.Add(new ProcessListItem(
                entry.Pid, entry.Name, memory, path,
                instanceCounts[ProcessTree.StripExe(entry.Name)]));
        }

        return items;
    }
}
