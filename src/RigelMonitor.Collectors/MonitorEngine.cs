/*
 * Runs a timer-driven sampling loop. Each tick takes one process table snapshot, resolves the
 * configured target to live process ids, gathers CPU, memory, disk, GPU and network figures for
 * those processes, and raises SnapshotReady with the totals. Start launches the loop on the thread
 * pool. SetTarget and Configure change shared state under _lock, and Sample reads that state at
 * the start of each tick. Target resolution keeps a tracked pid together with its creation time,
 * so a pid reused by another process is not taken for the same instance. Dispose cancels the loop,
 * waits for it, then disposes the samplers.
 */
using System.Diagnostics;
using RigelMonitor.Collectors.Native;
using RigelMonitor.Core.Calc;
using RigelMonitor.Core.Gpu;
using RigelMonitor.Core.Metrics;
using RigelMonitor.Core.Processes;

namespace RigelMonitor.Collectors;

public sealed class MonitorEngine : IDisposable
{
    /// <summary>
    /// Raised on the loop's thread-pool thread, not on the caller's thread; any exception thrown by
    /// a handler is swallowed by Tick.
    /// </summary>
    public event Action<MonitorSnapshot>? SnapshotReady;

    // Own exclusive instances.
    private readonly ProcessSampler _processes = new();
    /// <summary>
    /// Samples only this monitor's own process, kept apart from _processes, which is pruned and
    /// queried for the target set each tick.
    /// </summary>
    private readonly ProcessSampler _self = new();
    private readonly GpuSampler _gpu = new();
    private readonly GpuTelemetrySampler _telemetry = new();
    /// <summary>
    /// Each key pairs a pid with a slot: 0 received, 1 sent, 2 loopback received, 3 loopback sent.
    /// </summary>
    private readonly RateTracker<(int Pid, int Slot)> _netRates = new();
    private readonly Lock _lock = new();
    private readonly int _ownPid = Environment.ProcessId;

    public NetworkMonitor Network { get; } = new();

    private bool _includeChildren = true;
    private bool _autoReattach = true;
    private TimeSpan _interval = TimeSpan.FromSeconds(1);

    private CancellationTokenSource? _cts;
    private PeriodicTimer? _timer;
    private Task? _loop;

    // Target state machine (mutated only on the loop thread + SetTarget via lock)
    private TargetSpec? _target;
    /// <summary>
    /// The single instance being tracked. _currentCreated is its creation time, null until
    /// ResolveTarget first records it.
    /// </summary>
    private int? _currentPid;
    private long? _currentCreated;
    /// <summary>
    /// Set by SetTarget and consumed once at the next tick, so network rate history is reset when
    /// the target changes.
    /// </summary>
    private bool _resetRates;
    /// <summary>
    /// Stopwatch timestamp of the previous tick. 0 means no tick yet, which gives zero elapsed time
    /// and zero network rates on the first tick.
    /// </summary>
    private long _lastTick;
    /// <summary>
    /// Odd counts (1, 3, 5 and so on) poll telemetry; even ticks reuse _lastTelemetry.
    /// </summary>
    private int _tickCount;
    private IReadOnlyList<GpuTelemetry> _lastTelemetry = [];

    public bool GpuCountersAvailable => _gpu.IsAvailable;
    public bool NvidiaTelemetryAvailable => _telemetry.IsAvailable;

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while a loop exists does nothing.
            if (_cts is not null) return;
            _cts = new CancellationTokenSource();
            _timer = new PeriodicTimer(_interval);
            var ct = _cts.Token;
            var timer = _timer;
            // The timer and token are captured as locals, so the loop keeps using these instances.
            // If the token is cancelled before the task runs, the task is cancelled without
            // running.
            _loop = Task.Run(() => LoopAsync(timer, ct), ct);
        }
    }

    public void SetTarget(TargetSpec? target)
    {
        lock (_lock)
        {
            _target = target;
            // A spec carrying a pid seeds _currentPid, so ResolveTarget tries that exact process
            // first. A null target clears it.
            _currentPid = target?.Pid;
            _currentCreated = null;
            _resetRates = true;
        }
    }

    public void Configure(TimeSpan interval, bool includeChildren, bool autoReattach)
    {
        lock (_lock)
        {
            _includeChildren = includeChildren;
            _autoReattach = autoReattach;
            if (interval != _interval)
            {
                _interval = interval;
                // Changing Period retunes the running timer without restarting the loop.
                if (_timer is not null) _timer.Period = interval;
            }
        }
    }

    private async Task LoopAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // The first sample is taken at once rather than after one full interval.
        Tick();
        try
        {
            // Disposing the timer makes the wait return false and ends the loop; cancellation
            // throws instead and is caught below.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                Tick();
        }
        catch (OperationCanceledException) { }
    }

    private void Tick()
    {
        try
        {
            var snapshot = Sample();
            SnapshotReady?.Invoke(snapshot);
        }
        catch (Exception)
        {
            // Never let a transient API failure kill the sampling loop.
        }
    }

    private MonitorSnapshot Sample()
    {
        var now = DateTime.UtcNow;
        var ts = Stopwatch.GetTimestamp();
        // Elapsed time comes from the monotonic Stopwatch, while now is wall-clock UTC used only
        // as the snapshot timestamp.
        var elapsed = _lastTick == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_lastTick, ts);
        _lastTick = ts;
        _tickCount++;

        // One shared process table per tick for the whole dashboard.
        var table = ProcessTable.Snapshot();
        _processes.PruneCache(table);

        TargetSpec? target;
        bool includeChildren;
        lock (_lock)
        {
            target = _target;
            includeChildren = _includeChildren;
            // The flag is read and cleared in one locked section, so one SetTarget between ticks
            // causes one reset.
            if (_resetRates)
            {
                _netRates.Reset();
            }
            _resetRates = false;
        }

        var self = SampleSelf(table);

        // Poll telemetry every other tick.
        if (_tickCount % 2 == 1 && _telemetry.IsAvailable)
            _lastTelemetry = _telemetry.Sample();

        var (state, roots) = ResolveTarget(target, table);
        // With no live roots, the snapshot carries an empty sample and a zero denied count, but
        // still reports telemetry, self usage and network state.
        if (roots.Count == 0)
            return new MonitorSnapshot(
                MetricSample.Empty(now), state, target, _currentPid,
                Array.Empty<ProcessReading>(), new Dictionary<string, double>(),
                AdapterUsages(GpuUsage.None), _lastTelemetry, self,
                Network.State, 0);

        var pids = includeChildren
            ? ProcessTree.WithDescendants(roots, table, _processes.CreationTime)
            : roots.ToHashSet();

        var readings = _processes.Sample(pids, table);
        // Processes exist, yet none could be read and some were denied, so Running is reported as
        // AccessDenied.
        if (readings.Count == 0 && _processes.DeniedCount > 0 && state == TargetState.Running)
            state = TargetState.AccessDenied;

        var gpu = _gpu.Sample(pids);
        var (netDown, netUp, netLoopback) = SampleNetwork(pids, elapsed);

        var sample = new MetricSample
        {
            Timestamp = now,
            // Summed over all processes; capped at 100 %.
            CpuPercent = Math.Min(100d, readings.Sum(r => r.CpuPercent)),
            PrivateWorkingSet = readings.Sum(r => r.PrivateWorkingSet),
            PrivateBytes = readings.Sum(r => r.PrivateBytes),
            WorkingSet = readings.Sum(r => r.WorkingSet),
            DiskReadBps = readings.Sum(r => r.DiskReadBps),
            DiskWriteBps = readings.Sum(r => r.DiskWriteBps),
            GpuPercent = gpu.Percent,
            VramDedicated = gpu.Dedicated,
            VramShared = gpu.Shared,
            HasNetwork = Network.IsRunning,
            NetDownBps = netDown,
            NetUpBps = netUp,
            NetLoopbackBps = netLoopback,
            Handles = readings.Sum(r => r.Handles),
            Threads = readings.Sum(r => r.Threads),
            ProcessCount = readings.Count,
        };

        // The per-process list is ordered by private working set, largest first.
        var top = readings.OrderByDescending(r => r.PrivateWorkingSet).ToList();
        return new MonitorSnapshot(
            sample, state, target, _currentPid, top, gpu.ByEngineType,
            AdapterUsages(gpu), _lastTelemetry, self,
            Network.State, _processes.DeniedCount);
    }

    /// <summary>Resolves the spec to live pids, re-acquiring after exit when allowed.</summary>
    private (TargetState State, List<int> Roots) ResolveTarget(
        TargetSpec? target, List<ProcessEntry> table)
    {
        if (target is null)
            return (TargetState.None, []);

        // Every instance with a matching name counts. No pid or creation-time tracking is used,
        // and _currentPid is left untouched.
        if (target.AllInstances)
        {
            var all = table.Where(e => ProcessTree.NameEquals(e.Name, target.Name))
                           .Select(e => e.Pid).ToList();
            return (all.Count > 0 ? TargetState.Running : TargetState.Waiting, all);
        }

        lock (_lock)
        {
            // Currently tracked instance: re-acquire by exact pid + creation-time identity.
            if (_currentPid is int known && table.Any(e => e.Pid == known))
            {
                // Creation time is recorded lazily. If it cannot be read it stays null, and the
                // pid alone is accepted. A different creation time falls through to
                // re-acquisition.
                _currentCreated ??= _processes.CreationTime(known);
                if (_currentCreated is null || _processes.CreationTime(known) == _currentCreated)
                    return (TargetState.Running, [known]);
            }

            // A tracked instance that is gone or replaced yields Exited, and keeps yielding it on
            // later ticks because _currentPid is kept.
            if (_currentPid is not null && !_autoReattach)
                return (TargetState.Exited, []);

            // Oldest matching root = "started earliest".
            var fresh = ProcessTree.RootsByName(target.Name, table, _processes.CreationTime)
                .FirstOrDefault();
            // FirstOrDefault over ints gives 0 when no root matches, so 0 means nothing was found.
            if (fresh == 0)
                return (TargetState.Waiting, []);

            _currentPid = fresh;
            _currentCreated = _processes.CreationTime(fresh);
            return (TargetState.Running, [fresh]);
        }
    }

    private (double Down, double Up, double Loopback) SampleNetwork(
        HashSet<int> pids, TimeSpan elapsed)
    {
        if (!Network.IsRunning)
            return (0, 0, 0);

        long down = 0, up = 0, loopback = 0;
        foreach (var pid in pids)
        {
            // Pids with no totals from the network monitor add nothing.
            if (!Network.TryGetTotals(pid, out var t)) continue;
            down += _netRates.Delta((pid, 0), t.Received);
            up += _netRates.Delta((pid, 1), t.Sent);
            loopback += _netRates.Delta((pid, 2), t.LoopbackReceived)
                      + _netRates.Delta((pid, 3), t.LoopbackSent);
        }
        _netRates.Sweep();

        var seconds = elapsed.TotalSeconds;
        // Bytes per second; for example, 3000 bytes received over 1.5 s gives 2000. Zero elapsed
        // on the first tick yields zeros instead of a division by zero.
        return seconds <= 0 ? (0, 0, 0) : (down / seconds, up / seconds, loopback / seconds);
    }

    private SelfUsage SampleSelf(List<ProcessEntry> table)
    {
        var readings = _self.Sample(new HashSet<int> { _ownPid }, table);
        // If the own-process reading is missing, usage is reported as zero.
        return readings.Count == 0
            ? new SelfUsage(0, 0)
            : new SelfUsage(readings[0].CpuPercent, readings[0].PrivateWorkingSet);
    }

    /// <summary>
    /// One entry per adapter known to _gpu; dedicated usage is looked up by LUID and defaults to 0
    /// when the adapter has no entry.
    /// </summary>
    private List<AdapterUsage> AdapterUsages(GpuUsage gpu) =>
        _gpu.Adapters.Select(a => new AdapterUsage(
            a.Name,
            gpu.DedicatedByAdapter.GetValueOrDefault(a.Luid),
            a.DedicatedVideoMemory)).ToList();

    public void Dispose()
    {
        Task? loop;
        lock (_lock)
        {
            _cts?.Cancel();
            // Disposing the timer under the lock ends WaitForNextTickAsync; clearing _cts lets
            // later Dispose calls skip the cancel.
            _timer?.Dispose();
            _cts = null;
            loop = _loop;
        }
        // Samplers are disposed outside the lock, once a tick already in progress has finished.
        try
        {
            loop?.Wait();
        }
        catch (AggregateException)
        {
            // The loop was cancelled before it began.
        }
        // Runs only after the loop has stopped, so no tick can still be using these samplers.
        Network.Dispose();
        _processes.Dispose();
        _self.Dispose();
        _gpu.Dispose();
        _telemetry.Dispose();
    }
}
