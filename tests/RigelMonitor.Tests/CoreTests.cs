/*
 * Unit tests of the core logic on hand-built inputs: alert sustain and re-arming, network gating
 * and megabyte thresholds, root and descendant search across pid reuse, GPU aggregation, the
 * pipe's frame format and settings persistence.
 */
using RigelMonitor.Core.Alerts;
using RigelMonitor.Core.Gpu;
using RigelMonitor.Core.Metrics;
using RigelMonitor.Core.Net;
using RigelMonitor.Core.Processes;
using RigelMonitor.Core.Settings;

namespace RigelMonitor.Tests;

public sealed class CoreTests
{
    private static MetricSample Cpu(double percent) => new() { CpuPercent = percent };

    [Fact]
    public void AlertFiresOnceAfterSustainAndAgainOnlyAfterADrop()
    {
        var evaluator = new AlertEvaluator { SustainSamples = 2 };
        AlertRule[] rules = [new(MetricKind.Cpu, 50, true)];

        // With SustainSamples 2 and threshold 50, the first sample above counts one and the second
        // fires. A third stays silent, and 50 itself is not above, so it resets the count; two
        // more samples above fire again.
        Assert.Empty(evaluator.Evaluate(Cpu(60), rules));
        Assert.Single(evaluator.Evaluate(Cpu(60), rules));
        Assert.Empty(evaluator.Evaluate(Cpu(60), rules));
        Assert.Empty(evaluator.Evaluate(Cpu(50), rules));
        Assert.Empty(evaluator.Evaluate(Cpu(60), rules));
        Assert.Single(evaluator.Evaluate(Cpu(60), rules));
    }

    [Fact]
    public void DisabledRuleStartsOver()
    {
        var evaluator = new AlertEvaluator { SustainSamples = 2 };
        Assert.Empty(evaluator.Evaluate(Cpu(60), [new(MetricKind.Cpu, 50, true)]));
        Assert.Empty(evaluator.Evaluate(Cpu(60), [new(MetricKind.Cpu, 50, false)]));
        // The disabled evaluation dropped the count, so this is a first sample again and the next
        // one fires.
        Assert.Empty(evaluator.Evaluate(Cpu(60), [new(MetricKind.Cpu, 50, true)]));
        Assert.Single(evaluator.Evaluate(Cpu(60), [new(MetricKind.Cpu, 50, true)]));
    }

    [Fact]
    public void NetRulesWaitForTheNetworkAndMegabytesCompareInBytes()
    {
        var evaluator = new AlertEvaluator { SustainSamples = 1 };
        AlertRule[] net = [new(MetricKind.NetDown, 1, true)];
        // 5e6 bytes/s is above 1 MB/s, but no alert fires while HasNetwork is false.
        Assert.Empty(evaluator.Evaluate(new MetricSample { NetDownBps = 5e6 }, net));
        Assert.Single(evaluator.Evaluate(new MetricSample { NetDownBps = 5e6, HasNetwork = true }, net));

        AlertRule[] ram = [new(MetricKind.Ram, 1, true)];
        // The 1 MB threshold is 1,048,576 bytes: a value equal to it does not fire, and one byte
        // more does.
        Assert.Empty(evaluator.Evaluate(new MetricSample { PrivateWorkingSet = 1024 * 1024 }, ram));
        Assert.Single(evaluator.Evaluate(new MetricSample { PrivateWorkingSet = 1024 * 1024 + 1 }, ram));
    }

    [Fact]
    public void ProcessTreeFindsOldestRootsAndRealDescendants()
    {
        // 30 reuses the pid of app.exe 10's exited parent: created later, so it is no parent.
        List<ProcessEntry> table =
        [
            new(10, 30, "App.exe", 1), new(11, 10, "app", 1), new(12, 11, "helper.exe", 1),
            new(20, 1, "app.exe", 1), new(30, 1, "app.exe", 1), new(31, 30, "tool.exe", 1),
        ];
        // Roots sort by creation time: 20 at 100, 10 at 200, 30 at 300. 11 is not a root, since
        // its parent 10 has the same name and is older.
        var created = new Dictionary<int, long> { [10] = 200, [11] = 210, [12] = 220, [20] = 100, [30] = 300, [31] = 310 };
        long? Created(int pid) => created[pid];

        Assert.Equal([20, 10, 30], ProcessTree.RootsByName("APP", table, Created));
        Assert.Equal([10, 11, 12], ProcessTree.WithDescendants([10], table, Created).Order());
        // 10 names 30 as its parent but is not reached from 30, since the link fails the
        // creation-time check.
        Assert.Equal([30, 31], ProcessTree.WithDescendants([30], table, Created).Order());
    }

    [Fact]
    public void GpuUsageSumsEnginesOverPidsAndTakesTheBusiest()
    {
        static GpuInstanceName Name(string text) =>
            GpuInstanceName.TryParse(text, out var name) ? name : throw new FormatException(text);
        const string Luid = "luid_0x00000001_0x0000C5E1_phys_0";
        List<GpuEngineReading> engines =
        [
            new(Name($"pid_1_{Luid}_eng_0_engtype_3D"), 30),
            new(Name($"pid_2_{Luid}_eng_0_engtype_3D"), 25),
            new(Name($"pid_2_{Luid}_eng_3_engtype_VideoDecode"), 40),
            new(Name($"pid_9_{Luid}_eng_0_engtype_3D"), 99),
        ];
        // Pid 9 is outside the set. 3D engine 0 sums 30 + 25 = 55, VideoDecode keeps 40, and
        // memory sums to 150 dedicated and 10 shared.
        GpuMemoryReading[] memory = [new(Name($"pid_1_{Luid}"), 100, 5), new(Name($"pid_2_{Luid}"), 50, 5), new(Name($"pid_9_{Luid}"), 999, 9)];

        var usage = GpuUsage.Aggregate(new HashSet<int> { 1, 2 }, engines, memory);

        Assert.Equal(55, usage.Percent);
        Assert.Equal(55, usage.ByEngineType["3D"]);
        Assert.Equal(40, usage.ByEngineType["VideoDecode"]);
        Assert.Equal((150L, 10L), (usage.Dedicated, usage.Shared));
        // The adapter key joins the LUID halves as high << 32 | low, here 1 and 0xC5E1.
        Assert.Equal(150, usage.DedicatedByAdapter[(1L << 32) | 0xC5E1]);
        // "_Total" splits into two parts, fewer than the seven a name needs.
        Assert.False(GpuInstanceName.TryParse("_Total", out _));
    }

    [Fact]
    public async Task NetFramesRoundTrip()
    {
        var pipe = new StringWriter();
        // The StringWriter collects both lines, one frame each, as the reader will see them.
        await NetProtocol.WriteFrameAsync(pipe, new Dictionary<int, NetTotals> { [7] = new(1, 2, 3, 4) }, default);
        await NetProtocol.WriteFrameAsync(pipe, new Dictionary<int, NetTotals> { [7] = new(5, 6, 7, 8), [8] = new(1, 1, 0, 0) }, default);

        List<Dictionary<int, NetTotals>> frames = [];
        await NetProtocol.ReadFramesAsync(new StringReader(pipe.ToString()), frames.Add, default);

        Assert.Equal(2, frames.Count);
        Assert.Equal(new NetTotals(5, 6, 7, 8), frames[1][7]);
        // Each frame carries the whole map, so the second holds both pids with the newer totals
        // for pid 7.
        Assert.Equal(2, frames[1].Count);
    }

    [Fact]
    public void SettingsSaveThenLoad()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        // The folder does not exist yet, so Load falls back to the default 1000 ms.
        Assert.Equal(1000, AppSettings.Load(path).IntervalMs);

        var settings = new AppSettings { Language = "pt-BR", IntervalMs = 500, Alerts = [new(MetricKind.Ram, 4096, true)] };
        settings.Overlay.Metrics = ["Net"];
        settings.Overlay.Left = 123;
        // Save creates the missing folder first.
        settings.Save(path);

        var loaded = AppSettings.Load(path);
        Assert.Equal(("pt-BR", 500), (loaded.Language, loaded.IntervalMs));
        Assert.Equal(new AlertRule(MetricKind.Ram, 4096, true), Assert.Single(loaded.Alerts));
        Assert.Equal(["Net"], loaded.Overlay.Metrics);
        Assert.Equal(123, loaded.Overlay.Left);
        File.WriteAllText(path, "{ not json");
        // Malformed JSON is caught and yields the default language.
        Assert.Equal("en", AppSettings.Load(path).Language);
    }
}
