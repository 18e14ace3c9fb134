using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using RigelMonitor.Core.Net;

namespace RigelMonitor.Collectors;

/// <summary>
/// The elevated network helper that <see cref="NetworkMonitor"/> starts: counts TCP and UDP bytes
/// per pid from a kernel ETW session and writes the cumulative totals to the monitor's pipe about
/// once a second, until the monitor exits or the pipe breaks.
/// </summary>
public static class NetCollector
{
    private static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1);

    /// <summary>Runs until the parent process exits or the pipe breaks.</summary>
    public static void Run(string pipeName, int parentPid)
    {
        using var parent = Process.GetProcessById(parentPid);
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
        pipe.Connect(TimeSpan.FromSeconds(30));
        using var writer = new StreamWriter(pipe);

        var totals = new Dictionary<int, NetTotals>();
        void Count(int pid, int size, bool received, IPAddress source, IPAddress destination)
        {
            var loopback = IPAddress.IsLoopback(source) || IPAddress.IsLoopback(destination);
            lock (totals)
            {
                var t = totals.GetValueOrDefault(pid) ?? new NetTotals(0, 0, 0, 0);
                totals[pid] = (received, loopback) switch
                {
                    (true, false) => t with { Received = t.Received + size },
                    (false, false) => t with { Sent = t.Sent + size },
                    (true, true) => t with { LoopbackReceived = t.LoopbackReceived + size },
                    (false, true) => t with { LoopbackSent = t.LoopbackSent + size },
                };
            }
        }

        using var session = new TraceEventSession("RigelMonitor.Net." + Environment.ProcessId);
        session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
        var kernel = session.Source.Kernel;
        kernel.TcpIpRecv += e => Count(e.ProcessID, e.size, true, e.saddr, e.daddr);
        kernel.TcpIpSend += e => Count(e.ProcessID, e.size, false, e.saddr, e.daddr);
        kernel.TcpIpRecvIPV6 += e => Count(e.ProcessID, e.size, true, e.saddr, e.daddr);
        kernel.TcpIpSendIPV6 += e => Count(e.ProcessID, e.size, false, e.saddr, e.daddr);
        kernel.UdpIpRecv += e => Count(e.ProcessID, e.size, true, e.saddr, e.daddr);
        kernel.UdpIpSend += e => Count(e.ProcessID, e.size, false, e.saddr, e.daddr);
        kernel.UdpIpRecvIPV6 += e => Count(e.ProcessID, e.size, true, e.saddr, e.daddr);
        kernel.UdpIpSendIPV6 += e => Count(e.ProcessID, e.size, false, e.saddr, e.daddr);
        var processing = Task.Run(() => session.Source.Process());

        try
        {
            while (!parent.WaitForExit(FrameInterval) && !processing.IsCompleted)
            {
                Dictionary<int, NetTotals> frame;
                lock (totals)
                    frame = new(totals);
                NetProtocol.WriteFrameAsync(writer, frame, CancellationToken.None).GetAwaiter().GetResult();
            }
        }
        catch (IOException)
        {
            // The monitor closed its end of the pipe.
        }
        // Disposing the session stops it, which ends Process().
    }
}
