using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime;
using BepInEx;
using GameHost;
using UnityEngine.Scripting;
using Xunit;

namespace Alderel5Warmup.Tests;

// Loads the plug-in once with ALDEREL_WARMUP=0 (no warm-up thread), the GC mode set to
// SmootherFrames and the IL2CPP GC in raid to Incremental in its config file.
public sealed class PluginFixture
{
    public readonly ConcurrentQueue<string> Log = new();

    public PluginFixture()
    {
        Environment.SetEnvironmentVariable("ALDEREL_WARMUP", "0");
        Paths.SetGameRoot(Directory.CreateTempSubdirectory("warmup").FullName);
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "lab.alderel5.warmup.cfg"),
            "[Raid loading]\nGC mode = SmootherFrames\nIL2CPP GC in raid = Incremental\n");
        Assert.Single(Chainloader.Load(new[] { typeof(WarmupPlugin).Assembly }, (_, e) => Log.Enqueue(e.ToString())));
    }
}

public class WarmupTests : IClassFixture<PluginFixture>
{
    private readonly PluginFixture _fx;
    public WarmupTests(PluginFixture fx) => _fx = fx;

    [Fact]
    public void Raid_load_sets_the_gc_latency_mode_from_the_setting()
    {
        Assert.Contains(_fx.Log, l => l.Contains("warm-up disabled (ALDEREL_WARMUP=0)"));
        GCSettings.LatencyMode = GCLatencyMode.Interactive;
        new BotProfileClient().TryLoadBotsProfilesOnStart();
        Assert.Equal(GCLatencyMode.SustainedLowLatency, GCSettings.LatencyMode);

        GCSettings.LatencyMode = GCLatencyMode.Interactive;
        RaidLoad.Gc.Value = RaidLoad.GcMode.LowerMemory;
        new BotProfileClient().TryLoadBotsProfilesOnStart();
        RaidLoad.Gc.Value = RaidLoad.GcMode.SmootherFrames;
        Assert.Equal(GCLatencyMode.Interactive, GCSettings.LatencyMode);
    }

    [Fact]
    public void GcGuard_re_enables_the_games_gc_in_raid_every_two_seconds_when_incremental()
    {
        var raid = RaidScene.Load("bigmap", "gc-pmc");
        try
        {
            raid.Start();
            float t = 0;
            while (GarbageCollector.GCMode == GarbageCollector.Mode.Disabled && t < 3) { Chainloader.Frame(0.05f); t += 0.05f; }
            Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
            Assert.Equal(1_000_000UL, GarbageCollector.incrementalTimeSliceNanoseconds);
            Assert.InRange(t, 0, 2.05f);

            GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
            Chainloader.Run(1.9f, false);
            Assert.Equal(GarbageCollector.Mode.Disabled, GarbageCollector.GCMode);
            Chainloader.Run(0.2f, false);
            Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);

            RaidLoad.Il2CppGc.Value = RaidLoad.Il2CppGcMode.GameDefault;
            GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
            Chainloader.Run(4.1f, false);
            Assert.Equal(GarbageCollector.Mode.Disabled, GarbageCollector.GCMode);
        }
        finally
        {
            RaidLoad.Il2CppGc.Value = RaidLoad.Il2CppGcMode.Incremental;
            raid.Unload();
        }

        // out of raid the game's setting is left alone
        GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
        Chainloader.Run(4.1f, false);
        Assert.Equal(GarbageCollector.Mode.Disabled, GarbageCollector.GCMode);
        GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
    }

    [Fact]
    public void The_box_shim_stays_off_after_150_failed_attempts()
    {
        Chainloader.Run(310f, false, null, 1f);
        var warning = Assert.Single(_fx.Log, l => l.Contains("box shim unavailable"));
        Assert.Contains("GameAssembly.dll is not loaded in this process (first attempt: GameAssembly.dll is not loaded in this process); staying off", warning);
        Assert.False(BoxShim.Enabled);
    }

    // The host example in its own process, with ALDEREL_WARMUP_TRACE=1 and a recorded profile.
    [Fact]
    public void Warm_up_thread_compiles_plugins_replays_the_profile_and_records_new_methods()
    {
        var game = Directory.CreateTempSubdirectory("warmup-host").FullName;
        var profile = Path.Combine(game, "BepInEx", "cache", "alderel5-jit-profile.tsv");
        Directory.CreateDirectory(Path.GetDirectoryName(profile));
        string[] recorded = { "System.Text.StringBuilder\tAppendLine\t", "No.Such.Type\tRun\t", "dynamicClass\tInitializer<No.Such.Type>\t" };
        File.WriteAllLines(profile, recorded);

        var bin = AppContext.BaseDirectory;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(bin, "GameHost.dll"), "--fast", "--stay", "33", "--game", game,
                     Path.Combine(bin, "Alderel5Warmup.dll"), Path.Combine(bin, "TraderScrolling.dll") })
            start.ArgumentList.Add(a);
        start.Environment.Remove("ALDEREL_WARMUP");
        start.Environment["ALDEREL_WARMUP_TRACE"] = "1";
        using var host = Process.Start(start);
        var stderr = host.StandardError.ReadToEndAsync();
        var output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(60_000));
        Assert.True(host.ExitCode == 0, output + stderr.Result);

        Assert.Matches(@"warm-up: compiled [1-9]\d* methods in 1 plugin assemblies", output);
        Assert.Contains("1/3 recorded methods prepared, 1 unresolved, 1 dynamic (0 Il2CppInterop initializers pre-built)", output);
        Assert.Matches(@"\[jittrace\] profile \+[1-9]\d* methods", output);
        var lines = File.ReadAllLines(profile);
        Assert.Equal(recorded, lines.Take(3));
        Assert.Contains(lines.Skip(3), l => l.Split('\t').Length == 3);
    }
}
