/*
 * Binds three config entries and hooks a postfix onto the bot-profile load, where the effective
 * .NET GC mode is applied and shaders are optionally warmed. The two resolve methods turn an Auto
 * setting into a concrete mode from the total memory the runtime reports, and GcGuard calls
 * ResolveIl2CppGc every two seconds. Bind must run first, because every entry stays null until
 * then.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using Comfort.Common;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;

namespace Alderel5Warmup;

/// <summary>Raid-loading behaviour: optional full shader warm-up and a more GC-frugal
///  steady state. Runs as a postfix to the bot-profile load at raid start.</summary>
internal static class RaidLoad
{
    internal static ConfigEntry<bool> WarmShaders = null!;
    internal static ConfigEntry<GcMode> Gc = null!;
    internal static ConfigEntry<Il2CppGcMode> Il2CppGc = null!;

    internal enum GcMode { Auto, SmootherFrames, LowerMemory }
    internal enum Il2CppGcMode { Auto, GameDefault, Incremental }

    internal const double AutoSmoothMinGb = 30;    // total RAM at/above which SmootherFrames is the default
    internal const double AutoIl2CppGcBelowGb = 48; // total RAM below which Incremental is the default

    internal static Il2CppGcMode ResolveIl2CppGc()
    {
        // An explicit choice wins; only Auto looks at memory, which is read again on each call.
        if (Il2CppGc.Value != Il2CppGcMode.Auto) return Il2CppGc.Value;
        // Divides by 1024³, so 34,359,738,368 bytes gives 32.0, which is below 48 and resolves to
        // Incremental.
        double gb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);
        return gb < AutoIl2CppGcBelowGb ? Il2CppGcMode.Incremental : Il2CppGcMode.GameDefault;
    }

    internal static GcMode Resolve()
    {
        if (Gc.Value != GcMode.Auto) return Gc.Value;
        double gb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);
        // A machine with exactly 30.0 GB counts as SmootherFrames, because the test is >=.
        return gb >= AutoSmoothMinGb ? GcMode.SmootherFrames : GcMode.LowerMemory;
    }

    internal static void Bind(ConfigFile config)
    {
        WarmShaders = config.Bind("Raid loading", "Warm up all shaders", false,
            "Compile all loaded shader variants during the raid loading screen (longer load, no first-draw shader stalls)");
        Gc = config.Bind("Raid loading", "GC mode", GcMode.Auto,
            "Mod-runtime (.NET) garbage collection. SmootherFrames: fewer, rarer GC pauses at the cost of more RAM (larger gen0 budget, applied by the launcher at the next start, plus a low-latency mode in raid). LowerMemory: stock .NET behaviour. Auto: SmootherFrames with 32 GB RAM or more, otherwise LowerMemory.");
        Il2CppGc = config.Bind("Raid loading", "IL2CPP GC in raid", Il2CppGcMode.Auto,
            "Game (IL2CPP) garbage collector while in raid. GameDefault: EFT decides (it may turn its GC off in raid when the PC has enough RAM; the heap then only grows, ~1 GB/min when hosting). Incremental: keep Unity's incremental GC on in raid (bounded memory, small per-frame cost); ignored if this game build has no incremental GC. Auto: Incremental below 48 GB RAM, otherwise GameDefault.");

        // The method is looked up by its name string, and the postfix runs after every call to it.
        new Harmony("lab.alderel5.warmup.raidload").Patch(
            AccessTools.Method(typeof(BotProfileClient), "TryLoadBotsProfilesOnStart"),
            postfix: new HarmonyMethod(typeof(RaidLoad), nameof(OnRaidLoad)));
    }

    private static void OnRaidLoad()
    {
        // A failure here is only logged and never escapes into the patched bot-profile load.
        try
        {
            var effective = Resolve();
            // LowerMemory leaves LatencyMode as it is and does not reset an earlier
            // SustainedLowLatency.
            if (effective == GcMode.SmootherFrames)
                GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            // The gen0 budget comes from an environment variable, and this code only reports it,
            // showing "stock" when it is unset.
            WarmupPlugin.Logger.LogInfo($"raid load: GC mode {Gc.Value} -> {effective} (RAM {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024):0.0} GB, " +
                                        $"gen0 budget {Environment.GetEnvironmentVariable("DOTNET_GCgen0size") ?? "stock"}, latency {GCSettings.LatencyMode})");

            if (WarmShaders.Value)
            {
                var sw = Stopwatch.StartNew();
                Shader.WarmupAllShaders();
                WarmupPlugin.Logger.LogInfo($"raid load: Shader.WarmupAllShaders took {sw.ElapsedMilliseconds} ms");
            }
        }
        catch (Exception e)
        {
            WarmupPlugin.Logger.LogWarning($"raid load extras: {e.Message}");
        }
    }
}
