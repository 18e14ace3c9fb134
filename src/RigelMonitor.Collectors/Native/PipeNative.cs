using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RigelMonitor.Collectors.Native;

/// <summary>Named-pipe queries that System.IO.Pipes does not expose.</summary>
public static class PipeNative
{
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
}
