/*
 * Integration tests that run real processes and check what MonitorEngine, ProcessCatalog and the
 * GPU samplers report about them. Each process is a copy of a system binary placed in a fresh temp
 * folder under a random name, so name lookups see only the test's own processes. Snapshots are
 * awaited through the engine's SnapshotReady event, and Dispose kills every started process tree
 * before deleting the folder.
 */
using System.Diagnostics;
using RigelMonitor.Collectors;
using RigelMonitor.Core.Processes;

namespace RigelMonitor.Tests;

/// <summary>
/// The collectors on the Windows stand-in (stubs/win32). Processes run as copies of a binary
/// under a name of their own, so no other process on the machine matches.
/// </summary>
public sealed class CollectorTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("rigel").FullName;
    private readonly List<Process> _started = [];
    /// <summary>
    /// Ten hex digits from a new GUID make the name distinct per test instance; every copy started
    /// with it shares that image name.
    /// </summary>
    private readonly string _name = "rg" + Guid.NewGuid().ToString("N")[..10];

    private Process Start(string name, string program, string arguments)
    {
        var path = Path.Combine(_folder, name);
        // The binary is copied only once per name, so a second Start with that name runs the same
        // file.
        if (!File.Exists(path))
            File.Copy(program, path);
        var process = Process.Start(path, arguments);
        // Recorded before any assertion runs, so Dispose can kill it even when the test fails.
        _started.Add(process);
        return process;
    }

    // Creation times have 10 ms resolution: the second copy starts a moment later.
    private async Task<(Process Older, Process Younger)> StartTwoSleepers()
    {
        var older = Start(_name, "/bin/sleep", "60");
        // The gap puts the two creation times well past one resolution step apart, so the first
        // copy is strictly older.
        await Task.Delay(100);
        return (older, Start(_name, "/bin/sleep", "60"));
    }

    private static async Task<MonitorSnapshot> Next(MonitorEngine engine, Func<MonitorSnapshot, bool> match)
    {
        // Continuations run asynchronously so the awaiting test does not resume on the engine's
        // thread inside the event handler.
        var found = new TaskCompletionSource<MonitorSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnSnapshot(MonitorSnapshot s)
        {
            if (match(s))
                found.TrySetResult(s);
        }
        engine.SnapshotReady += OnSnapshot;
        try
        {
            return await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            engine.SnapshotReady -= OnSnapshot;
        }
    }

    [Fact]
    public async Task EngineFollowsTheOldestByNameAllInstancesAndExit()
    {
        var (older, _) = await StartTwoSleepers();
        using var engine = new MonitorEngine();
        engine.Configure(TimeSpan.FromMilliseconds(100), includeChildren: false, autoReattach: false);
        // The target carries .exe while the copies have none, so the match must ignore that
        // suffix.
        var byName = new TargetSpec(_name + ".exe");
        engine.SetTarget(byName);
        engine.Start();

        var s = await Next(engine, s => s.Target == byName && s.State == TargetState.Running);
        Assert.Equal(older.Id, s.Pid);
        Assert.True(s.Sample.PrivateWorkingSet > 0 && s.Sample.Threads > 0 && s.Sample.Handles > 0);

        var all = new TargetSpec(_name, AllInstances: true);
        engine.SetTarget(all);
        Assert.Equal(2, (await Next(engine, s => s.Target == all)).Sample.ProcessCount);

        var nobody = new TargetSpec(_name + "x");
        engine.SetTarget(nobody);
        Assert.Equal(TargetState.Waiting, (await Next(engine, s => s.Target == nobody)).State);

        engine.SetTarget(byName);
        await Next(engine, s => s.Target == byName && s.State == TargetState.Running);
        older.Kill();
        await older.WaitForExitAsync();
        // With autoReattach off, the younger copy that is still running is not taken up, and the
        // state must reach Exited.
        await Next(engine, s => s.Target == byName && s.State == TargetState.Exited);
    }

    [Fact]
    public async Task EngineCountsChildrenOnlyWhenAskedAndShowsCpu()
    {
        // The shell starts a background sleep as its one child and then spins, so the parent shows
        // CPU use.
        var parent = Start(_name, "/bin/sh", "-c \"sleep 60 & while :; do :; done\"");
        using var engine = new MonitorEngine();
        engine.Configure(TimeSpan.FromMilliseconds(100), includeChildren: false, autoReattach: true);
        var target = new TargetSpec(_name);
        engine.SetTarget(target);
        engine.Start();

        // CPU is 0 on a pid's first sample, so this waits for a later tick with a positive share.
        var s = await Next(engine, s => s.Target == target && s.State == TargetState.Running && s.Sample.CpuPercent > 0);
        Assert.Equal((parent.Id, 1), (s.Pid, s.Sample.ProcessCount));

        engine.Configure(TimeSpan.FromMilliseconds(100), includeChildren: true, autoReattach: true);
        // After reconfiguring with children, the shell and its sleep child make two processes.
        await Next(engine, s => s.Sample.ProcessCount == 2);

        // Dispose waits for a tick in progress before releasing the samplers.
        var inTick = new ManualResetEventSlim();
        var tickDone = false;
        // The handler signals, then holds the tick for 300 ms; if Dispose returned without waiting
        // for it, tickDone would still be false.
        engine.SnapshotReady += _ => { inTick.Set(); Thread.Sleep(300); tickDone = true; };
        inTick.Wait();
        engine.Dispose();
        Assert.True(tickDone);
    }

    [Fact]
    public async Task CatalogListsInstancesWithPathAndMemory()
    {
        var (older, younger) = await StartTwoSleepers();
        var mine = ProcessCatalog.List().Where(p => p.Name == _name).ToList();

        Assert.Equal([older.Id, younger.Id], mine.Select(p => p.Pid).Order());
        Assert.All(mine, p => Assert.Equal((2, Path.Combine(_folder, _name)), (p.InstanceCount, p.Path)));
        Assert.All(mine, p => Assert.True(p.Memory > 0));
    }

    [Fact]
    public void GpuSamplersReadTheStandInDevice()
    {
        const string Luid = "luid_0x00000000_0x0000C5E1_phys_0";
        var file = Path.Combine(AppContext.BaseDirectory, "gpu-standin.txt");
        // Pids 101 and 102 share 3D engine 0 at 30 and 25, which sum to 55. Pid 102 adds
        // VideoDecode at 40, and pid 999 is outside the set. Memory sums to 3000 dedicated and 30
        // shared.
        File.WriteAllLines(file,
        [
            "adapter 0 C5E1 8589934592 Stand-in GPU",
            $"engine pid_101_{Luid}_eng_0_engtype_3D 30",
            $"engine pid_102_{Luid}_eng_0_engtype_3D 25",
            $"engine pid_102_{Luid}_eng_1_engtype_VideoDecode 40",
            $"engine pid_999_{Luid}_eng_0_engtype_3D 90",
            $"memory pid_101_{Luid} 1000 10",
            $"memory pid_102_{Luid} 2000 20",
            "nvml 65 120500 1800 7000 40 55 8589934592 1073741824 NVIDIA Stand-in",
        ]);
        try
        {
            using var gpu = new GpuSampler();
            var usage = gpu.Sample(new HashSet<int> { 101, 102 });
            var adapter = Assert.Single(gpu.Adapters);
            Assert.Equal(("Stand-in GPU", 8589934592), (adapter.Name, adapter.DedicatedVideoMemory));
            Assert.Equal(55, usage.Percent);
            Assert.Equal((55d, 40d), (usage.ByEngineType["3D"], usage.ByEngineType["VideoDecode"]));
            Assert.Equal((3000L, 30L), (usage.Dedicated, usage.Shared));
            Assert.Equal(3000, usage.DedicatedByAdapter[adapter.Luid]);

            using var telemetry = new GpuTelemetrySampler();
            // The record takes 120500 as 120.5 and lists the last two numbers in the reverse of
            // their order in the line.
            Assert.Equal(new GpuTelemetry("NVIDIA Stand-in", 65, 120.5, 1800, 7000, 40, 55, 1073741824, 8589934592),
                Assert.Single(telemetry.Sample()));
        }
        finally
        {
            File.Delete(file);
        }
    }

    public void Dispose()
    {
        foreach (var process in _started)
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            process.Dispose();
        }
        Directory.Delete(_folder, recursive: true);
    }
}
