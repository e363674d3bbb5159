using System;
using Comfort.Common;
using UnityEngine;
using UnityEngine.Scripting;
using BepInEx.Core.Logging.Interpolation;

namespace Alderel5Warmup;

/// <summary>Checks every 2 seconds. Prepares the box shim, and once a raid is live
///  re-applies our "IL2CPP GC in raid" setting: if EFT has disabled the IL2CPP GC and
///  the setting resolves to Incremental, re-enables it with a 1 ms incremental time slice.</summary>
public class GcGuard : MonoBehaviour
{
    private float _next;
    private bool _warned;

    public GcGuard(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        if (Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + 2f;

        BoxShimSetup.TryPrepare();
        BoxShimSetup.AbTick();

        if (RaidLoad.Il2CppGc == null || RaidLoad.ResolveIl2CppGc() != RaidLoad.Il2CppGcMode.Incremental) return;
        if (!Singleton<EFT.GameWorld>.Instantiated) return;

        try
        {
            if (GarbageCollector.GCMode != GarbageCollector.Mode.Disabled) return;
            if (!GarbageCollector.isIncremental)
            {
                if (!_warned) WarmupPlugin.Logger.LogWarning("IL2CPP GC in raid: this build has no incremental GC; leaving EFT's setting");
                _warned = true;
                return;
            }
            GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
            GarbageCollector.incrementalTimeSliceNanoseconds = 1_000_000;
            WarmupPlugin.Logger.LogInfo($"IL2CPP GC in raid ({RaidLoad.Il2CppGc.Value}): EFT had disabled it; re-enabled incremental GC (1 ms slices)");
        }
        catch (Exception e)
        {
            if (!_warned) WarmupPlugin.Logger.LogWarning($"IL2CPP GC guard: {e.Message}");
            _warned = true;
        }
    }
}
