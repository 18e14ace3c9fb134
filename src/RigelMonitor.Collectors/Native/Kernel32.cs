using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RigelMonitor.Collectors.Native;

/// <summary>A kernel handle closed with CloseHandle.</summary>
public sealed class KernelHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public KernelHandle() : base(true) { }

    protected override bool ReleaseHandle() => Kernel32.CloseHandle(handle);
}

/// <summary>The process calls the samplers make.</summary>
public static class Kernel32
{
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>Cumulative I/O operation counts and bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IO_COUNTERS
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
        public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern KernelHandle OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    /// <summary>The image path; <paramref name="size"/> is the capacity in and the characters written out.</summary>
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool QueryFullProcessImageName(SafeHandle process, uint flags, [Out] char[] buffer, ref uint size);

    /// <summary>Creation time as a FILETIME; kernel and user time in 100-ns ticks.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessTimes(SafeHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessIoCounters(SafeHandle process, out IO_COUNTERS counters);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessHandleCount(SafeHandle process, out uint count);
}
