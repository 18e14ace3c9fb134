/*
 * Declares the extended process memory counters and the psapi call that fills them. Two sizes are
 * kept: the whole struct, and the offset of PrivateWorkingSetSize, where the shorter EX layout
 * ends. Passing either one as the size lets the same struct receive whichever layout the system
 * supports.
 */
using System.Runtime.InteropServices;

namespace RigelMonitor.Collectors.Native;

/// <summary>Process memory figures.</summary>
public static class Psapi
{
    /// <summary>The EX2 layout; the EX layout is the same up to <see cref="PrivateWorkingSetSize"/>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_MEMORY_COUNTERS_EX2
    {
        public uint cb, PageFaultCount;
        public nuint PeakWorkingSetSize, WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage, QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage;
        public nuint PagefileUsage, PeakPagefileUsage, PrivateUsage;
        public nuint PrivateWorkingSetSize;
        public ulong SharedCommitUsage;
    }

    public static readonly uint SizeEx2 = (uint)Marshal.SizeOf<PROCESS_MEMORY_COUNTERS_EX2>();
    /// <summary>
    /// The fields before SharedCommitUsage are pointer-width, so both sizes differ between 32- and
    /// 64-bit processes.
    /// </summary>
    public static readonly uint SizeEx = (uint)Marshal.OffsetOf<PROCESS_MEMORY_COUNTERS_EX2>(nameof(PROCESS_MEMORY_COUNTERS_EX2.PrivateWorkingSetSize));

    [DllImport("psapi.dll", SetLastError = true)]
    public static extern bool GetProcessMemoryInfo(SafeHandle process, out PROCESS_MEMORY_COUNTERS_EX2 counters, uint size);
}
