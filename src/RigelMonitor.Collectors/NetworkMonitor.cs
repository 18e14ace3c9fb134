using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using RigelMonitor.Collectors.Native;
using RigelMonitor.Core.Net;

namespace RigelMonitor.Collectors;

/// <summary>
/// Owns just-in-time elevation of the network helper. No resident elevated process: Start()
/// launches this executable elevated via ShellExecute ("runas"), hands it the name of a
/// one-directional named pipe, and reads frames from it until told to stop.
/// </summary>
public sealed class NetworkMonitor : IDisposable
{
    /// <summary>
    /// Covers both the elevation prompt and the helper's startup; after this the connection wait is
    /// cancelled and the state becomes Failed.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);

    private readonly Lock _lock = new();
    private CancellationTokenSource? _cts;
    private volatile Dictionary<int, NetTotals> _latest = new();
    private NetworkState _state = NetworkState.Off;

    public event Action<NetworkState>? StateChanged;

    public NetworkState State => _state;
    public bool IsRunning => _state == NetworkState.Running;

    public static string? HelperPath => Environment.ProcessPath;

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while one run is active is ignored; Off, Denied, HelperMissing and
            // Failed allow a new attempt.
            if (_state is NetworkState.Starting or NetworkState.Running)
            {
                return;
            }
            _cts = new CancellationTokenSource();
            // Fire-and-forget: RunAsync catches its own expected failures and reports them through
            // SetState.
            _ = RunAsync(_cts.Token);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Cancelling ends the pending wait or read; RunAsync then skips setting Failed because
            // the token is cancelled.
            _cts?.Cancel();
            _cts = null;
        }
        // Replaced rather than cleared, so readers holding the old dictionary never see it mutate.
        _latest = new();
        SetState(NetworkState.Off);
    }

    public bool TryGetTotals(int pid, out NetTotals totals) => _latest.TryGetValue(pid, out totals!);

    private async Task RunAsync(CancellationToken ct)
    {
        if (HelperPath is null || !File.Exists(HelperPath))
        {
            SetState(NetworkState.HelperMissing);
            return;
        }

        SetState(NetworkState.Starting);
        var pipeName = "RigelMonitor.Net." + Guid.NewGuid().ToString("N");

        try
        {
            await using var server = new NamedPipeServerStream(
                pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            Process? helper;
            try
            {
                helper = Process.Start(new ProcessStartInfo(HelperPath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = $"--net-collector --pipe {pipeName} --parent {Environment.ProcessId}",
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                SetState(NetworkState.Denied); // the elevation prompt was declined
                return;
            }

            using (helper)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(ConnectTimeout);
                // Only one client instance is allowed, so a second connection cannot queue behind
                // the helper.
                await server.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);

                // Bind the pipe to the spawned helper before trusting any frame on it.
                if (!PipeNative.GetNamedPipeClientProcessId(server.SafePipeHandle, out var clientPid)
                    || clientPid != (uint)helper!.Id)
                {
                    SetState(NetworkState.Failed);
                    return;
                }
            }

            // A Stop since the connection has set Off, which Running must not replace.
            lock (_lock)
            {
                ct.ThrowIfCancellationRequested();
                SetState(NetworkState.Running);
            }

            // Reads until the helper closes its end of the pipe or we are cancelled.
            using var reader = new StreamReader(server);
            // Each frame replaces the whole map by reference; TryGetTotals reads whichever
            // snapshot is current.
            await NetProtocol.ReadFramesAsync(reader, frame => _latest = frame, ct).ConfigureAwait(false);

            if (!ct.IsCancellationRequested)
            {
                SetState(NetworkState.Failed); // helper died without being asked to stop
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stop() already set Off.
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
                                   or System.ComponentModel.Win32Exception
                                   or InvalidOperationException)
        {
            if (!ct.IsCancellationRequested)
            {
                SetState(NetworkState.Failed);
            }
        }
    }

    /// <summary>
    /// Duplicate states raise no event; callers run on whichever thread set the state.
    /// </summary>
    private void SetState(NetworkState state)
    {
        if (_state == state)
        {
            return;
        }
        _state = state;
        StateChanged?.Invoke(state);
    }

    public void Dispose() => Stop();
}
