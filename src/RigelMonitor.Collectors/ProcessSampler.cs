using System.Diagnostics;
using RigelMonitor.Collectors.Native;
using RigelMonitor.Core.Calc;
using RigelMonitor.Core.Processes;

namespace RigelMonitor.Collectors;

/// <summary>
/// Per-process CPU, memory, disk and handle figures. Keeps an open handle per pid with its last
/// CPU time, so each sample's CPU share covers the time since that pid's previous sample.
/// </summary>
public sealed class ProcessSampler : IDisposable
{
    private sealed class PidState(KernelHandle handle)
    {
        public KernelHandle Handle { get; } = handle;
        public long CpuTime { get; set; }
        public long Timestamp { get; set; }
    }

    private readonly Dictionary<int, PidState> _states = [];
    /// <summary>Keys are (pid, slot): slot 0 bytes read, 1 bytes written.</summary>
    private readonly RateTracker<(int Pid, int Slot)> _io = new();

    /// <summary>Pids of the last <see cref="Sample"/> that could not be opened or read.</summary>
    public int DeniedCount { get; private set; }

    /// <summary>Reads every pid in <paramref name="pids"/> that the table holds and that can be read.</summary>
    public List<ProcessReading> Sample(IReadOnlySet<int> pids, List<ProcessEntry> table)
    {
        List<ProcessReading> readings = [];
        DeniedCount = 0;
        foreach (var row in table.Where(e => pids.Contains(e.Pid)))
        {
            if (!_states.TryGetValue(row.Pid, out var state))
            {
                var handle = Kernel32.OpenProcess(Kernel32.PROCESS_QUERY_LIMITED_INFORMATION, false, row.Pid);
                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    DeniedCount++;
                    continue;
                }
                _states[row.Pid] = state = new PidState(handle);
            }

            var now = Stopwatch.GetTimestamp();
            if (!Kernel32.GetProcessTimes(state.Handle, out _, out _, out var kernel, out var user)
                || !Kernel32.GetProcessIoCounters(state.Handle, out var io)
                || !Kernel32.GetProcessHandleCount(state.Handle, out var handles)
                || !ReadMemory(state.Handle, out var privateWorkingSet, out var memory))
            {
                DeniedCount++;
                continue;
            }

            // A pid's first sample has no earlier reading: its CPU and disk rates are 0.
            var elapsed = state.Timestamp == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(state.Timestamp, now);
            var cpu = state.Timestamp == 0 ? 0 : CpuUsage.Percent(kernel + user - state.CpuTime, elapsed.Ticks, Environment.ProcessorCount);
            state.CpuTime = kernel + user;
            state.Timestamp = now;
            var seconds = elapsed.TotalSeconds;
            var read = _io.Delta((row.Pid, 0), (long)io.ReadTransferCount);
            var written = _io.Delta((row.Pid, 1), (long)io.WriteTransferCount);

            readings.Add(new ProcessReading(
                row.Pid, row.Name, cpu, privateWorkingSet, (long)memory.PrivateUsage, (long)memory.WorkingSetSize,
                seconds > 0 ? read / seconds : 0, seconds > 0 ? written / seconds : 0, (int)handles, row.Threads));
        }
        return readings;
    }

    /// <summary>The process's creation time as a FILETIME; null when it can't be read.</summary>
    public long? CreationTime(int pid)
    {
        using var handle = Kernel32.OpenProcess(Kernel32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        return !handle.IsInvalid && Kernel32.GetProcessTimes(handle, out var created, out _, out _, out _) ? created : null;
    }

    /// <summary>Drops the state of pids no longer in the table, and disk baselines not used since the last prune.</summary>
    public void PruneCache(List<ProcessEntry> table)
    {
        var live = table.Select(e => e.Pid).ToHashSet();
        foreach (var pid in _states.Keys.Where(pid => !live.Contains(pid)).ToList())
        {
            _states[pid].Handle.Dispose();
            _states.Remove(pid);
        }
        _io.Sweep();
    }

    // Older systems lack the EX2 layout: the smaller one then gives the working set in its place.
    private static bool ReadMemory(KernelHandle handle, out long privateWorkingSet, out Psapi.PROCESS_MEMORY_COUNTERS_EX2 counters)
    {
        var ex2 = Psapi.GetProcessMemoryInfo(handle, out counters, Psapi.SizeEx2);
        if (!ex2 && !Psapi.GetProcessMemoryInfo(handle, out counters, Psapi.SizeEx))
        {
            privateWorkingSet = 0;
            return false;
        }
        privateWorkingSet = (long)(ex2 ? counters.PrivateWorkingSetSize : counters.WorkingSetSize);
        return true;
    }

    public void Dispose()
    {
        foreach (var state in _states.Values)
            state.Handle.Dispose();
        _states.Clear();
    }
}
