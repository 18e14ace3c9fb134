/*
 * Reports per-process GPU engine utilization and dedicated and shared GPU memory from PDH
 * counters, limited to a caller-supplied set of process ids. The constructor lists adapters
 * through DXGI, then opens one query holding three wildcard counters and collects it once. Each
 * Sample call collects the query again and has ReadArray render each counter into one shared
 * pinned buffer. ReadArray passes to a callback only instances whose name carries a pid in the set
 * and parses as a GpuInstanceName. The memory results are merged by instance name, and everything
 * is handed to GpuUsage.Aggregate.
 */
using System.Runtime.InteropServices;
using RigelMonitor.Collectors.Native;
using RigelMonitor.Core.Gpu;

namespace RigelMonitor.Collectors;

/// <summary>
/// Samples per-process GPU usage. Cumulative counters, so:
///   construct (primes the GPU Engine counter)
///   -> wait one interval
///   -> Sample(pids)  (collects, then reads, so the query covers that interval) <-- first real reading.
/// </summary>
public sealed class GpuSampler : IDisposable
{
    private nint _query;
    private nint _engineCounter;
    private nint _dedicatedCounter;
    private nint _sharedCounter;

    private const uint PDH_MORE_DATA = 0x800007D2;

    // Allocated pinned: the name pointers PDH writes into it are read after the call returns.
    private byte[] _buffer = GC.AllocateArray<byte>(64 * 1024, pinned: true);

    public GpuSampler()
    {
        try
        {
            Adapters = Dxgi.EnumerateAdapters();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or SEHException)
        {
            // Missing or failing DXGI only empties the adapter list; PDH setup below still runs,
            // so process data can be available without adapter data.
            Adapters = Array.Empty<GpuAdapter>();
        }

        if (Pdh.PdhOpenQuery(null, 0, out _query) != Pdh.ERROR_SUCCESS)
        {
            return; // Not a fatal error for the entire app, simply means no GPU data!
        }

        // The non-short-circuit | attempts all three adds even after one fails, and any failure
        // closes the whole query.
        if (Pdh.PdhAddEnglishCounter(_query, "\\GPU Engine(*)\\Utilization Percentage", 0, out _engineCounter) != Pdh.ERROR_SUCCESS
            |  Pdh.PdhAddEnglishCounter(_query, "\\GPU Process Memory(*)\\Dedicated Usage", 0, out _dedicatedCounter) != Pdh.ERROR_SUCCESS
            |  Pdh.PdhAddEnglishCounter(_query, "\\GPU Process Memory(*)\\Shared Usage", 0, out _sharedCounter) != Pdh.ERROR_SUCCESS)
        {
            Pdh.PdhCloseQuery(_query);
            // Zeroing the handle keeps Dispose from closing it again, and IsAvailable stays false.
            _query = 0;
            return;
        }

        // Prime the counters so later calls produce deltas.
        Pdh.PdhCollectQueryData(_query);
        IsAvailable = true;
    }

    public bool IsAvailable { get; }
    public IReadOnlyList<GpuAdapter> Adapters { get; }
    public GpuUsage Sample(IReadOnlySet<int> pids)
    {
        // An empty pid set returns before collecting, so the next collecting call measures from
        // the last collect instead.
        if (!IsAvailable || pids.Count == 0)
        {
            return GpuUsage.None;
        }

        if (Pdh.PdhCollectQueryData(_query) != Pdh.ERROR_SUCCESS)
        {
            return GpuUsage.None;
        }

        List<GpuEngineReading> engines = [];
        unsafe
        {
            // NOCAP100 keeps values above 100 instead of clamping them.
            ReadArray<Pdh.PDH_FMT_COUNTERVALUE_ITEM_DOUBLE>(_engineCounter,
                Pdh.PDH_FMT_DOUBLE | Pdh.PDH_FMT_NOCAP100, pids,
                (item, name) =>
                {
                    if (Pdh.IsValid(item.CStatus))
                    {
                        engines.Add(new GpuEngineReading(name, item.Value));
                    }
                });
        }

        Dictionary<GpuInstanceName, long> dedicated = [];
        unsafe
        {
            ReadArray<Pdh.PDH_FMT_COUNTERVALUE_ITEM_LARGE>(_dedicatedCounter,
                Pdh.PDH_FMT_LARGE, pids,
                (item, name) =>
                {
                    if (Pdh.IsValid(item.CStatus))
                    {
                        // If two kept instances parse to the same name, the later one overwrites
                        // the earlier.
                        dedicated[name] = item.Value;
                    }
                });
        }

        Dictionary<GpuInstanceName, long> shared = [];
        unsafe
        {
            ReadArray<Pdh.PDH_FMT_COUNTERVALUE_ITEM_LARGE>(_sharedCounter,
                Pdh.PDH_FMT_LARGE, pids,
                (item, name) =>
                {
                    if (Pdh.IsValid(item.CStatus))
                    {
                        shared[name] = item.Value;
                    }
                });
        }

        // Keys from both maps are united and a missing side defaults to 0, so an instance seen
        // only in dedicated with 512 yields (name, 512, 0).
        IEnumerable<GpuMemoryReading> memory = dedicated.Keys.Union(shared.Keys).Select(
            k => new GpuMemoryReading(
                k,
                dedicated.GetValueOrDefault(k),
                shared.GetValueOrDefault(k)));

        return GpuUsage.Aggregate(pids, engines, memory);
    }

    // Renders one counter's succeeded instances, resizing once if the buffer is too small.
    private unsafe void ReadArray<T>(nint counter, uint format, IReadOnlySet<int> pids,
                                     Action<T, GpuInstanceName> onItem) where T : unmanaged
    {
        uint size = (uint)_buffer.Length;
        uint count, status;
        fixed (byte* p = _buffer)
        {
            status = Pdh.PdhGetFormattedCounterArray(counter, format, ref size, out count, (nint)p);
        }

        if (status == PDH_MORE_DATA)
        {
            // The replacement array is the reported size plus 4096 bytes and is kept in the field,
            // so later calls reuse it; only one retry is made, and a second failure skips onItem
            // entirely.
            _buffer = GC.AllocateArray<byte>((int)size + 4096, pinned: true);
            size = (uint)_buffer.Length;
            fixed (byte* p = _buffer)
            {
                status = Pdh.PdhGetFormattedCounterArray(counter, format, ref size, out count, (nint)p);
            }
        }

        if (status != Pdh.ERROR_SUCCESS)
        {
            return;
        }

        fixed (byte* p = _buffer)
        {
            T* items = (T*)p;
            for (int i = 0; i < count; i++)
            {
                // Each item struct starts with a pointer to its UTF-16 instance name, which points
                // into the same buffer.
                char* namePtr = (char*)(*(nint*)(items + i));
                int pid = ParsePid(namePtr);
                // The pid check runs before any string is allocated; names that don't parse give
                // -1 and are skipped unless the set holds -1.
                if (!pids.Contains(pid))
                {
                    continue;
                }

                if (GpuInstanceName.TryParse(new string(namePtr), out GpuInstanceName name))
                {
                    onItem(items[i], name);
                }
            }
        }
    }

    // PDH instance names are "pid_<n>_..." — parse the number back out.
    private static unsafe int ParsePid(char* s)
    {
        // The checks short-circuit in order, so a string shorter than four characters fails on its
        // terminator before later characters are read.
        if (s == null || s[0] != 'p' || s[1] != 'i' || s[2] != 'd' || s[3] != '_')
        {
            return -1;
        }

        int value = 0;
        // "pid_1234_luid..." gives 1234, stopping at the underscore; "pid_" followed by a
        // non-digit gives 0.
        for (char* c = s + 4; *c >= '0' && *c <= '9'; c++)
        {
            value = value * 10 + (*c - '0');
        }

        return value;
    }

    public void Dispose()
    {
        // Close the PDH handle
        if (_query != 0)
        {
            _ = Pdh.PdhCloseQuery(_query);
        }

        // The handle is zeroed, so a second Dispose closes nothing.
        _query = 0;
    }
}
