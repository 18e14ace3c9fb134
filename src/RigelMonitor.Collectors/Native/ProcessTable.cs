using System.Runtime.InteropServices;
using RigelMonitor.Core.Processes;

namespace RigelMonitor.Collectors.Native;

/// <summary>The system's process table through a Toolhelp snapshot.</summary>
public static unsafe class ProcessTable
{
    /// <summary>
    /// Process entries only; the process id argument is ignored for this kind of snapshot, so 0 is
    /// passed.
    /// </summary>
    private const uint TH32CS_SNAPPROCESS = 0x2;

    // Unicode keeps the name's chars blittable, two bytes each.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nuint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// 260 chars, so a name always fits the fixed buffer; new string stops at the first NUL.
        /// </summary>
        public fixed char szExeFile[260];
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern KernelHandle CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Process32FirstW(KernelHandle snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Process32NextW(KernelHandle snapshot, ref PROCESSENTRY32W entry);

    /// <summary>Every process now running; empty when the snapshot fails.</summary>
    public static List<ProcessEntry> Snapshot()
    {
        List<ProcessEntry> table = [];
        using var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // A failed snapshot gives an empty table rather than an exception, so callers see no
        // processes.
        if (snapshot.IsInvalid)
            return table;

        // dwSize must hold the struct's size before the first call, or Process32FirstW fails.
        var entry = new PROCESSENTRY32W { dwSize = (uint)sizeof(PROCESSENTRY32W) };
        // The one entry is overwritten by each call, so its fields are copied into a ProcessEntry
        // before the next.
        for (var ok = Process32FirstW(snapshot, ref entry); ok; ok = Process32NextW(snapshot, ref entry))
            table.Add(new ProcessEntry((int)entry.th32ProcessID, (int)entry.th32ParentProcessID,
                new string(entry.szExeFile), (int)entry.cntThreads));
        return table;
    }
}
