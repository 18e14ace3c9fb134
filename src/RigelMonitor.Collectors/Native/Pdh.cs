using System.Runtime.InteropServices;

namespace RigelMonitor.Collectors.Native;

/// <summary>Performance Data Helper calls for the GPU counters.</summary>
public static class Pdh
{
    public const uint ERROR_SUCCESS = 0;
    public const uint PDH_FMT_DOUBLE = 0x00000200;
    public const uint PDH_FMT_LARGE = 0x00000400;
    public const uint PDH_FMT_NOCAP100 = 0x00008000;

    private const uint PDH_CSTATUS_VALID_DATA = 0;
    private const uint PDH_CSTATUS_NEW_DATA = 1;

    /// <summary>One instance of a counter array, formatted as a double.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PDH_FMT_COUNTERVALUE_ITEM_DOUBLE
    {
        public nint szName;
        public uint CStatus;
        public double Value;
    }

    /// <summary>One instance of a counter array, formatted as a 64-bit integer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PDH_FMT_COUNTERVALUE_ITEM_LARGE
    {
        public nint szName;
        public uint CStatus;
        public long Value;
    }

    /// <summary>Whether an item's status holds a usable value.</summary>
    public static bool IsValid(uint status) => status is PDH_CSTATUS_VALID_DATA or PDH_CSTATUS_NEW_DATA;

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQueryW", CharSet = CharSet.Unicode)]
    public static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounterW", CharSet = CharSet.Unicode)]
    public static extern uint PdhAddEnglishCounter(nint query, string counterPath, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    public static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW")]
    public static extern uint PdhGetFormattedCounterArray(nint counter, uint format, ref uint bufferSize, out uint itemCount, nint buffer);

    [DllImport("pdh.dll")]
    public static extern uint PdhCloseQuery(nint query);
}
