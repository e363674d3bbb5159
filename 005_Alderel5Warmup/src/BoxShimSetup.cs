using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using Comfort.Common;
using EFT;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Unity.Collections;
using UnityEngine;

namespace Alderel5Warmup;

/// <summary>
///     Config, self-test and A/B side of the IL2CPP box shim.
/// </summary>
/// <remarks>
///     Mods call into the game through il2cpp_runtime_invoke, which puts every value-type result
///     (bool, float, Vector3, ...) in a fresh IL2CPP heap object; with SAIN that is ~20 MB/s and a 60-100 ms GC
///     pause every ~20 s. The shim puts those results into a reused per-thread buffer instead.
///     ALDEREL_LAB_BOXSHIM=0/1 overrides the config setting. The shim is self-tested before it is switched on and
///     stays off if the test fails. For A/B measurements set ALDEREL_LAB_BOXSHIM_AB=&lt;seconds&gt;: during a raid
///     the shim flips on/off that often and logs GC counters.
/// </remarks>
internal static class BoxShimSetup
{
    private static ConfigEntry<bool> _enabled;
    private static int _attempts;
    private static string _firstFailure;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool K32GetModuleInformation(nint proc, nint module, out ModuleInfo info, uint cb);

    private struct ModuleInfo
    {
        public nint Base;
        public uint SizeOfImage;
        public nint Entry;
    }

    internal static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("IL2CPP calls", "Reuse result boxes for mod→game calls", true,
            "Mods call game methods through il2cpp_runtime_invoke, which puts every bool/float/Vector3 result in a new "
            + "IL2CPP heap object (~20 MB/s with SAIN), causing a 60-100 ms GC pause every ~20 s. On: those results go "
            + "into a reused per-thread buffer instead. Self-tested when switched on; turns itself off if the test fails.");
    }

    /// <summary>
    ///     Tries to prepare the shim; called repeatedly until it succeeds or 150 attempts are used.
    /// </summary>
    internal static void TryPrepare()
    {
        if (_enabled == null || BoxShim.Installed || _attempts >= 150)
        {
            return;
        }

        _attempts++;
        var gameAssembly = GetModuleHandleW("GameAssembly.dll");
        var unityPlayer = GetModuleHandleW("UnityPlayer.dll");
        if (!BoxShim.Prepare(gameAssembly, unityPlayer, ModuleSize(gameAssembly), ModuleSize(unityPlayer), null))
        {
            // Remember the first failure; later retries may report a different status.
            _firstFailure ??= BoxShim.Status;
            if (_attempts == 150)
            {
                WarmupPlugin.Logger.LogWarning("box shim unavailable on this build: "
                                               + BoxShim.Status + " (first attempt: " + _firstFailure + "); staying off");
            }

            return;
        }

        WarmupPlugin.Logger.LogInfo("box shim: " + BoxShim.Status + " after " + _attempts + " attempt(s)"
                                   + (_firstFailure == null ? "" : " (earlier: " + _firstFailure + ")"));

        // ALDEREL_LAB_BOXSHIM=0/1 overrides the config; otherwise the config value.
        var env = Environment.GetEnvironmentVariable("ALDEREL_LAB_BOXSHIM");
        if (env is "0" or "1")
        {
            _enabled.Value = env == "1";
        }

        _enabled.SettingChanged += (_, _) => Apply();
        Apply();
    }

    private static void Apply()
    {
        if (!_enabled.Value)
        {
            BoxShim.SetEnabled(false);
            WarmupPlugin.Logger.LogInfo("box shim: off");
            return;
        }

        var selfTest = SelfTest();
        if (selfTest != null)
        {
            BoxShim.SetEnabled(false);
            WarmupPlugin.Logger.LogWarning("box shim self-test failed, staying off: " + selfTest);
            _enabled.Value = false;
            return;
        }

        BoxShim.SetEnabled(true);
        WarmupPlugin.Logger.LogInfo("box shim: on (self-test passed)");
    }

    private static readonly int AbSeconds = int.TryParse(Environment.GetEnvironmentVariable("ALDEREL_LAB_BOXSHIM_AB"), out var s) ? s : 0;
    private static float _abNext = -1f;
    private static bool _abReady;

    /// <summary>During a started raid: flips the shim every AbSeconds and logs GC counters.</summary>
    internal static void AbTick()
    {
        if (AbSeconds <= 0 || !BoxShim.Installed)
        {
            return;
        }

        var game = Singleton<AbstractGame>.Instantiated ? Singleton<AbstractGame>.Instance : null;
        if (game == null || game.Status != GameStatus.Started)
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        if (!_abReady)
        {
            var check = SelfTest();
            if (check != null)
            {
                WarmupPlugin.Logger.LogWarning("[boxshim] A/B not started, self-test failed: " + check);
                return;
            }

            _abReady = true;
            _abNext = now;
        }

        if (now < _abNext)
        {
            return;
        }

        _abNext = now + AbSeconds;
        BoxShim.SetEnabled(!BoxShim.Enabled);
        WarmupPlugin.Logger.LogInfo("[boxshim] " + (BoxShim.Enabled ? "on" : "off") + " raid+" + Time.timeSinceLevelLoad.ToString("0.0")
                                   + "s " + "fakeBoxes=" + BoxShim.FakeBoxes + " il2cppGCs=" + Il2CppSystem.GC.CollectionCount(0) + " il2cppHeapMB=" + (Il2CppSystem.GC.GetTotalMemory(false) >> 20));
    }

    /// <summary>
    ///     Verifies the assumptions on the loaded runtime, computes a fixed batch of results with the shim off
    ///     and then on, and requires identical answers while the fake-box counter advanced by at least 6.
    ///     Null on success, otherwise the reason.
    /// </summary>
    internal static unsafe string SelfTest()
    {
        try
        {
            if (HasRefs(ClassOf(typeof(bool))))
            {
                return "bool has the references bit";
            }

            if (HasRefs(ClassOf(typeof(Vector3))))
            {
                return "Vector3 has the references bit";
            }

            var dictEntryType = Type.GetType("Il2CppSystem.Collections.DictionaryEntry, Il2Cppmscorlib");
            if (dictEntryType == null || !HasRefs(ClassOf(dictEntryType)))
            {
                return "DictionaryEntry lacks the references bit";
            }

            var method = MethodPtr(typeof(Vector3), "NativeMethodInfoPtr_op_Subtraction_Public_Static_Vector3_Vector3_Vector3_0");
            if ((((byte*)method)[0x53] & 3) != 0 || *(long*)(*(nint*)(method + 0x20) + 0x60) != 0)
            {
                return "Vector3.op_Subtraction looks generic";
            }

            if (*(long*)(*(nint*)(MethodPtr(typeof(NativeArray<RaycastHit>), "NativeMethodInfoPtr_get_Item_Public_get_T_Int32_0") + 0x20) + 0x60) == 0)
            {
                return "NativeArray<RaycastHit> class not marked generic";
            }

            // The inflated GetComponent<Transform> method info is taken from the pointer cached in its managed wrapper.
            var getComponentStore = typeof(Component).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                   .FirstOrDefault(t => t.Name == "MethodInfoStoreGeneric_GetComponent_Public_T_0`1");
            var getComponentMethodPtr = (nint)(getComponentStore?.MakeGenericType(typeof(Transform)).GetField("Pointer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
                                ?? nint.Zero);
            if (getComponentMethodPtr == nint.Zero)
            {
                return "GetComponent<T> method info not found";
            }

            if ((((byte*)getComponentMethodPtr)[0x53] & 3) == 0)
            {
                return "GetComponent<Transform> not marked generic/inflated";
            }

            var off = Compute();
            var before = BoxShim.FakeBoxes;
            BoxShim.SetEnabled(true);
            var on = Compute();
            var used = BoxShim.FakeBoxes - before;
            BoxShim.SetEnabled(false);
            if (off != on)
            {
                return "results differ: off " + off + " / on " + on;
            }

            if (used < 6)
            {
                return "only " + used + " fake boxes used (expected ≥ 6)";
            }

            WarmupPlugin.Logger.LogInfo("box shim self-test: bits ok, results identical, " + used + " fake boxes");
            return null;
        }
        catch (Exception e)
        {
            BoxShim.SetEnabled(false);
            return e.GetType().Name + ": " + e.Message;
        }
    }

    private static string Compute()
    {
        var a = new Vector3(1.5f, -2.25f, 3.125f);
        var b = new Vector3(0.75f, 4f, -1f);
        var diff = a - b; // static -> Vector3
        var angle = Vector3.Angle(a, b); // static -> float
        var max = Mathf.Max(1.25f, -3f); // static -> float
        var approx = Mathf.Approximately(0.3f, 0.3f); // static -> bool
        var round = Mathf.RoundToInt(2.5f); // static -> int
        var q = Quaternion.Euler(10, 20, 30); // static -> Quaternion
        return Bits(diff.x) + "," + Bits(diff.y) + "," + Bits(diff.z) + "," + Bits(angle) + "," + Bits(max) + "," + approx + "," + round + "," + Bits(q.x) + "," + Bits(q.y) + "," + Bits(q.z) +
               "," + Bits(q.w);
    }

    private static string Bits(float f) => BitConverter.SingleToInt32Bits(f).ToString("X8");

    private static nint ClassOf(Type t) => (nint)typeof(Il2CppClassPointerStore<>).MakeGenericType(t).GetField("NativeClassPtr", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    private static unsafe bool HasRefs(nint klass) => klass != nint.Zero && (((byte*)klass)[0x135] & 0x20) != 0;

    private static nint MethodPtr(Type t, string field) => (nint)(t.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
                                                                   ?? throw new MissingFieldException(t.Name, field));

    private static unsafe ulong ModuleSize(nint module)
    {
        return module == nint.Zero ? 0UL : (uint)(K32GetModuleInformation(GetCurrentProcess(), module, out var info, (uint)sizeof(ModuleInfo)) ? (int)info.SizeOfImage : 0);
    }
}
