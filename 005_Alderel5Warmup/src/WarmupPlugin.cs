/*
 * Pre-compiles managed code in the background so the game's main thread does less just-in-time
 * compiling later. Load stores the main thread's OS id and starts a worker thread, optionally with
 * a JIT event listener. The worker waits, prepares every method in assemblies under the game
 * directory, then replays a profile file of methods that earlier sessions compiled on the main
 * thread, and compiles Harmony and Il2CppInterop detour code. A watcher thread then re-runs the
 * detour pass whenever the detour cache size changes. JitTrace appends main-thread JIT events to
 * that same profile, so each traced session extends what later sessions replay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Alderel5Warmup;

[BepInPlugin("lab.alderel5.warmup", "Alderel5 JIT Warmup", "1.0.0")]
public class WarmupPlugin : BasePlugin
{
    /// <summary>
    /// Static so the worker threads, TypeNames callers and JitTrace can log through the plugin's
    /// source.
    /// </summary>
    internal static ManualLogSource Logger;

    public override void Load()
    {
        Logger = Log;
        // The config bindings and the GcGuard component below come before the ALDEREL_WARMUP
        // check, so they still apply when warm-up is turned off.
        RaidLoad.Bind(Config);

        try
        {
            BoxShimSetup.Bind(Config);
        }
        catch (Exception ex)
        {
            Log.LogWarning($"box shim setup failed: {ex.Message}");
        }
        AddComponent<GcGuard>();

        var env = Environment.GetEnvironmentVariable("ALDEREL_WARMUP");
        // Only the exact string "0" turns warm-up off; unset or any other value leaves it on.
        if (env == "0")
        {
            Log.LogInfo("warm-up disabled (ALDEREL_WARMUP=0)");
            return;
        }

        // Recorded before JitTrace starts, so OnEventWritten can tell main-thread JIT events from
        // those of other threads. Load runs on the thread whose compiles the profile should
        // capture.
        MainThreadOsId = GetCurrentThreadId();

        // Worker thread: collect via the runtime's own introspection
        // (AppDomain assembly scan) and PrepareMethod everything; the main
        // thread does nothing but start it and return.
        var doJitTrace = Environment.GetEnvironmentVariable("ALDEREL_WARMUP_TRACE") == "1";
        // Started here rather than on the worker, so JIT events from the rest of startup are
        // recorded too.
        if (doJitTrace) JitTrace.Start();

        // Background so it never keeps the process alive at exit, and below normal priority so it
        // competes less with the game.
        var t = new Thread(Run) { IsBackground = true, Name =
            "Alderel5Warmup", Priority = ThreadPriority.BelowNormal };
        t.Start();
    }

    // Environment.CurrentManagedThreadId is its own BCL implementation, not
    // necessarily the OS id the CLR runtime provider reports.
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Zero until Load passes the ALDEREL_WARMUP check; JitTrace is only started after this is set.
    /// </summary>
    internal static uint MainThreadOsId;

    /// <summary>
    /// Two directories above the plugin assembly's folder, then cache/alderel5-jit-profile.tsv.
    /// ProfileWarm reads this path and JitTrace.Flush appends to it.
    /// </summary>
    internal static string ProfilePath =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(WarmupPlugin).Assembly.Location),
            "..", "..", "cache", "alderel5-jit-profile.tsv"));

    // TSV recorded by JitTrace in an earlier session: replay exactly the
    // methods that session needed, in recorded order.
    private static void ProfileWarm()
    {
        var path = ProfilePath;
        if (!File.Exists(path)) return;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int ok = 0, unresolved = 0, dynamic = 0, dynOk = 0;
        // Attaches this worker thread to the IL2CPP domain before it touches interop types; it is
        // detached after the summary log.
        var il2cppThread = IL2CPP.il2cpp_thread_attach(IL2CPP.il2cpp_domain_get());
        var lines = File.ReadAllLines(path);
        // Passing true counts only this thread's compilations, so the difference logged later
        // excludes compiles on the game's own threads.
        long before = System.Runtime.JitInfo.GetCompiledMethodCount(true);
        foreach (var line in lines)
        {
            var f = line.Split('\t');
            // Each line is owner type, method name, signature; the signature is ignored, so every
            // overload with that name gets prepared.
            if (f.Length < 2) continue;
            // Lines owned by dynamicClass have no type to resolve; only Il2CppInterop
            // Initializer<...> entries can be rebuilt, the others are just counted.
            if (f[0] == "dynamicClass")
            {
                dynamic++;
                if (f[1].StartsWith("Initializer<") && WarmInitializer(f[1])) dynOk++;
                continue;
            }
            try
            {
                var type = TypeNames.Resolve(f[0]);
                // generic definition: nothing compilable, and
                // RunClassConstructor on an unconstructed generic definition is
                // undefined, not a no-op
                if (type == null || type.ContainsGenericParameters) { unresolved++; continue; }
                // A recorded static constructor is run, not just compiled, and counts as prepared.
                if (f[1] == ".cctor") { RuntimeHelpers.RunClassConstructor(type.TypeHandle); ok++; continue; }
                bool any = false;
                IEnumerable<MethodBase> cands = f[1] == ".ctor"
                    ? (IEnumerable<MethodBase>)type.GetConstructors(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    : type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                           .Where(m => m.Name == f[1]);
                foreach (var m in cands)
                {
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    try
                    {
                        // concrete generic instance: the instantiation argument
                        // handles make the runtime compile the exact shape
                        if (type.IsGenericType)
                            RuntimeHelpers.PrepareMethod(m.MethodHandle,
                                type.GetGenericArguments().Select(t => t.TypeHandle).ToArray());
                        else
                            RuntimeHelpers.PrepareMethod(m.MethodHandle);
                        any = true;
                    }
                    catch { /* one overload can refuse; keep the type's others */ }
                }
                // A name counts once however many overloads compiled, and counts as unresolved
                // only if none did.
                if (any) ok++; else unresolved++;
            }
            catch { unresolved++; }
        }
        // Runs after the profile replay, so detours patched during the first 15 s wait are
        // included.
        int detourCount = WarmHarmonyDetours();
        long compiled = System.Runtime.JitInfo.GetCompiledMethodCount(true) - before;
        Logger.LogInfo($"warm-up (profile): {compiled} methods JIT-compiled on this thread; " +
            $"{detourCount} Harmony detour trampolines/replacements compiled; " +
            $"{ok}/{lines.Length} recorded methods prepared, {unresolved} unresolved, " +
            $"{dynamic} dynamic ({dynOk} Il2CppInterop initializers pre-built), {sw.ElapsedMilliseconds} ms");
        IL2CPP.il2cpp_thread_detach(il2cppThread);
    }

    /// <summary>
    /// Found by name because it is non-public; null when absent, in which case WarmInitializer
    /// returns false.
    /// </summary>
    private static readonly Type InitializerStore = typeof(Il2CppObjectBase)
        .GetNestedType("InitializerStore`1", BindingFlags.NonPublic);

    /// <summary>
    /// DynamicMethod.MethodHandle throws, so PrepareAny reaches the internal descriptor handle
    /// through this method; if it is not found, dynamic methods are skipped.
    /// </summary>
    private static readonly MethodInfo GetMethodDescriptor =
        typeof(DynamicMethod).GetMethod("GetMethodDescriptor", BindingFlags.Instance | BindingFlags.NonPublic);

    // compile whatever runs at interception time for one MethodBase: the
    // marshalling lambda (DynamicMethod = IL compile only, no invoke/marshal)
    // or an ordinary IL-bodied method
    private static void PrepareAny(MethodBase m)
    {
        if (m is DynamicMethod dm)
        {
            if (GetMethodDescriptor != null)
                RuntimeHelpers.PrepareMethod((RuntimeMethodHandle)GetMethodDescriptor.Invoke(dm, null));
        }
        else if (!m.IsAbstract && !m.ContainsGenericParameters)
            RuntimeHelpers.PrepareMethod(m.MethodHandle);
    }

    /// <summary>
    /// Written by WarmHarmonyDetours and read by the watcher thread to decide whether the detour
    /// count may be accepted.
    /// </summary>
    private static bool _detourPassFailed;

    /// <summary>
    /// Size of the same DelegateCache WarmHarmonyDetours walks, or 0 when the type or field cannot
    /// be found or is not a collection. The watcher compares successive values of this.
    /// </summary>
    private static int DetourCount() =>
        Type.GetType("Il2CppInterop.HarmonySupport.Il2CppDetourMethodPatcher, Il2CppInterop.HarmonySupport")
            ?.GetField("DelegateCache", BindingFlags.Static | BindingFlags.NonPublic)
            ?.GetValue(null) is System.Collections.ICollection c ? c.Count : 0;

    // Compiles the delegates Il2CppInterop cached for its detours and the
    // methods Harmony has patched, ahead of their first call. Re-run when new
    // hooks appear.
    private static int WarmHarmonyDetours()
    {
        int n = 0;
        // Reset per pass; only an exception escaping the whole body sets it.
        _detourPassFailed = false;
        try
        {
            // DelegateCache is internal to Il2CppInterop.HarmonySupport: found by name
            var cache = Type.GetType(
                    "Il2CppInterop.HarmonySupport.Il2CppDetourMethodPatcher, Il2CppInterop.HarmonySupport")
                ?.GetField("DelegateCache", BindingFlags.Static | BindingFlags.NonPublic)
                ?.GetValue(null) as System.Collections.IList;
            // ToArray takes a snapshot, so entries added by other threads while the loop runs do
            // not break enumeration.
            if (cache != null)
                foreach (var item in cache.Cast<object>().ToArray())
                    try
                    {
                        // Each delegate counts once it is prepared; a throw for one delegate is
                        // swallowed so the rest still run.
                        if (item is Delegate d) { PrepareAny(d.Method); n++; }
                    }
                    catch { }

            // the methods Harmony has patched (its static "originals" map)
            System.Collections.IDictionary? originals = null;
            // Takes the first non-generic type in Harmony's assembly with a static field named
            // originals holding an IDictionary. Its keys are the patched methods.
            foreach (var t in typeof(HarmonyLib.Harmony).Assembly.GetTypes())
            {
                var f = t.GetField("originals", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (f != null && !t.ContainsGenericParameters && f.GetValue(null) is System.Collections.IDictionary val)
                    { originals = val; break; }
            }
            if (originals != null)
                foreach (var key in originals.Keys.Cast<object>().ToArray())
                    try
                    {
                        if (key is MethodBase mb) { PrepareAny(mb); n++; }
                    }
                    catch { }

            // Either source can be absent on its own; the pass still prepares what the other
            // provides.
            if (cache == null || originals == null)
                Logger.LogWarning($"warm-up: detour cache {(cache == null ? "not found" : "ok")}, Harmony originals {(originals == null ? "not found" : "ok")}");
        }
        catch (Exception ex) { _detourPassFailed = true; Logger.LogWarning($"warm-up: Harmony detours: {ex.Message}"); }
        return n;
    }

    // resolves "Initializer<TypeName>" into the concrete
    // InitializerStore<T>.Initializer lambda and compiles it
    private static bool WarmInitializer(string name)
    {
        try
        {
            // For "Initializer<X.Y>" (16 chars), lb is 12 and the length is 16 - 1 - 12 = 3,
            // giving "X.Y" without the closing '>'.
            int lb = "Initializer<".Length;
            string arg = name.Substring(lb, name.Length - 1 - lb);
            // An assembly-qualified argument is tried whole first, then by the type name before
            // its first comma.
            var t = Type.GetType(arg) ?? TypeNames.Resolve(arg.Split(',')[0]);
            if (t == null || InitializerStore == null) return false;
            var store = InitializerStore.MakeGenericType(t);
            // Reading the static Initializer property of the closed InitializerStore<T> returns
            // the delegate; PrepareAny then compiles its method.
            var lam = (Delegate)store.GetProperty("Initializer", BindingFlags.Static | BindingFlags.Public)!.GetValue(null);
            if (lam != null) PrepareAny(lam.Method);
            return true;
        }
        catch { return false; }
    }

    private static void Run()
    {
        try
        {
            // The wait happens on the worker, so Load's thread is never delayed.
            Thread.Sleep(15000); // clear of BepInEx/mod init
            // One level above the plugin assembly's folder; only assemblies whose full path starts
            // with it, ignoring case, are prepared, so runtime and framework assemblies are
            // skipped.
            var gameDir = Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(typeof(WarmupPlugin).Assembly.Location), ".."));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int methods = 0, skipped = 0, assemblies = 0;

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string loc;
                try { loc = asm.Location; } catch { continue; }
                if (string.IsNullOrEmpty(loc) || !Path.GetFullPath(loc).StartsWith(gameDir, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (asm == typeof(WarmupPlugin).Assembly) continue; // our own
                assemblies++;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
                foreach (var t in types)
                {
                    // Open generic types are skipped; their closed forms are only reached through
                    // the profile replay.
                    if (t.ContainsGenericParameters) continue;
                    MethodBase[] members;
                    try
                    {
                        members = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                                   .Cast<MethodBase>()
                                   .Concat(t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                                   .ToArray();
                    }
                    catch { skipped++; continue; }
                    foreach (MethodBase m in members)
                    {
                        // No method body means no IL to compile, as with extern or
                        // runtime-implemented methods.
                        if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null) continue;
                        try
                        {
                            RuntimeHelpers.PrepareMethod(m.MethodHandle);
                            methods++;
                        }
                        catch { skipped++; }
                    }
                }
            }

            Logger.LogInfo($"warm-up: compiled {methods} methods in {assemblies} plugin assemblies in {sw.ElapsedMilliseconds} ms ({skipped} skipped)");
            ProfileWarm();
            // plugins that attach Harmony patches after our pass leave new
            // cold detours; re-warm whenever the set of detours changes
            // (20 s polls)
            var watch = new Thread(() =>
            {
                int last = DetourCount();
                while (true)
                {
                    // A count that stays the same is treated as no new detours.
                    Thread.Sleep(20000);
                    int now = DetourCount();
                    if (now != last)
                    {
                        int again = WarmHarmonyDetours();
                        Logger.LogInfo($"warm-up: {now - last} new Harmony detours, recompiled set ({again})");
                        // After a failed pass last keeps its old value, so the next poll retries.
                        if (!_detourPassFailed) last = now;
                    }
                }
            }) { IsBackground = true, Name = "Alderel5WarmupDetours", Priority = ThreadPriority.BelowNormal };
            watch.Start();
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"warm-up failed: {ex.Message}");
        }
    }
}

// round-trips the type names recorded in the JIT profile back to Type
internal static class TypeNames
{
    /// <summary>
    /// Unresolved names are stored as null too, so a failing name is not searched for again.
    /// </summary>
    private static readonly Dictionary<string, Type?> Cache = new();

    internal static Type? Resolve(string name)
    {
        name = name.Trim();
        if (Cache.TryGetValue(name, out var cached)) return cached;
        // System.__Canon, the runtime's placeholder for shared reference-type instantiations, is
        // mapped to object so those shapes still resolve.
        Type? t = name == "System.__Canon" ? typeof(object) : null;
        if (t == null)
        {
            int bracket = name.IndexOf('[');
            // Only a generic name such as "Dictionary`2[System.String,System.Int32]" goes this
            // way: a '[' after position 0, a closing ']' at the end, and a backtick before the
            // bracket.
            if (bracket > 0 && name.EndsWith("]") && name.Substring(0, bracket).Contains('`'))
            {
                var def = Plain(name.Substring(0, bracket));
                // The outer brackets are dropped, leaving "System.String,System.Int32"; each
                // argument resolves recursively, so nested generic arguments work.
                var args = SplitArgs(name.Substring(bracket + 1, name.Length - 1 - bracket - 1))
                           .Select(Resolve).ToArray();
                // If the definition or any argument is missing, or the arity differs, t stays null
                // and that null is cached.
                if (def != null && args.All(a => a != null) && def.GetGenericArguments().Length == args.Length)
                    t = def.MakeGenericType(args!);
            }
            else
                t = Plain(name);
        }
        return Cache[name] = t;
    }

    /// <summary>
    /// Returns the first loaded assembly that knows the name; exceptions from any one assembly are
    /// ignored.
    /// </summary>
    private static Type? Plain(string name)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? t = null;
            try { t = asm.GetType(name, false); } catch { }
            if (t != null) return t;
        }
        return null;
    }

    /// <summary>
    /// Splits only on commas at bracket depth 0. "A`2[B,C],D" gives "A`2[B,C]" and "D", because the
    /// inner comma sits at depth 1.
    /// </summary>
    private static List<string> SplitArgs(string s)
    {
        var result = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '[') depth++;
            else if (s[i] == ']') depth--;
            else if (s[i] == ',' && depth == 0) { result.Add(s.Substring(start, i - start)); start = i + 1; }
        }
        result.Add(s.Substring(start));
        return result;
    }
}

// records every method the JIT compiles, split by OS thread; the methods
// compiled on the main thread go into the profile ProfileWarm replays
internal sealed class JitTrace : System.Diagnostics.Tracing.EventListener
{
    /// <summary>
    /// Held so the dump thread has an instance to call; the listener receives events through
    /// EventListener itself.
    /// </summary>
    private static JitTrace? _instance;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _counts = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _samples = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _record = new();
    /// <summary>
    /// Updated with Interlocked from whatever thread raises the event, and reset by Dump.
    /// </summary>
    private int _mainCount, _otherCount;

    internal static void Start()
    {
        _instance = new JitTrace();
        // Every 30 s the dump thread flushes main-thread records to the profile and logs the
        // counts.
        new Thread(() => { while (true) { Thread.Sleep(30000); _instance.Dump(); } })
            { IsBackground = true, Name = "JitTraceDump" }.Start();
    }

    protected override void OnEventSourceCreated(System.Diagnostics.Tracing.EventSource source)
    {
        if (source.Name != "Microsoft-Windows-DotNETRuntime") return;
        const long methodJitKeyword = 0x10;
        EnableEvents(source, System.Diagnostics.Tracing.EventLevel.Verbose, (System.Diagnostics.Tracing.EventKeywords)methodJitKeyword);
    }

    protected override void OnEventWritten(System.Diagnostics.Tracing.EventWrittenEventArgs e)
    {
        if (e.EventName != "MethodJittingStarted_V1" || e.Payload == null) return;
        string ns = e.Payload.Count > 4 ? e.Payload[4]?.ToString() ?? "?" : "?";
        string name = e.Payload.Count > 5 ? e.Payload[5]?.ToString() ?? "?" : "?";
        // payload [4] owning type, [5] method name, [6] method signature
        string signature = e.Payload.Count > 6 ? e.Payload[6]?.ToString() ?? "" : "";
        // Only main-thread compiles are queued for the profile; everything else is just counted.
        if (e.OSThreadId == WarmupPlugin.MainThreadOsId)
        {
            Interlocked.Increment(ref _mainCount);
            _record.Enqueue($"{ns}\t{name}\t{signature}");
        }
        else Interlocked.Increment(ref _otherCount);
        // Groups by prefix up to the second dot: "System.Collections.Generic.List`1" becomes
        // "System.Collections"; "UnityEngine.Object", with no second dot, stays whole.
        string owner = ns.Contains('.') ? ns.Substring(0, Math.Min(ns.Length, ns.IndexOf('.', ns.IndexOf('.') + 1) > 0 ? ns.IndexOf('.', ns.IndexOf('.') + 1) : ns.Length)) : ns;
        _counts.AddOrUpdate(owner, 1, (_, v) => v + 1);
        // Checked and enqueued separately, so concurrent events can push the queue slightly past
        // 40.
        if (_samples.Count < 40) _samples.Enqueue($"{ns}::{name}");
    }

    private void Dump()
    {
        // Runs before the emptiness check, so recorded methods reach the profile even when no
        // counts are pending.
        Flush();
        if (_counts.IsEmpty) return;
        var owners = _counts.OrderByDescending(kv => kv.Value).Take(15)
                            .Select(kv => $"{kv.Key}={kv.Value}");
        var samples = new List<string>();
        while (samples.Count < 12 && _samples.TryDequeue(out var s)) samples.Add(s);
        // Exchange returns each counter and zeroes it, so every log line covers only the interval
        // since the last dump.
        WarmupPlugin.Logger.LogInfo($"[jittrace] main={Interlocked.Exchange(ref _mainCount, 0)} other={Interlocked.Exchange(ref _otherCount, 0)} " + string.Join(" ", owners) + " | e.g. " + string.Join(" ; ", samples));
        _counts.Clear();
        // Samples not logged are dropped so the next interval starts fresh.
        while (_samples.TryDequeue(out _)) { }
    }

    // recorded methods go into the profile, deduplicated: the file is the
    // cumulative main-thread method set across sessions, replayed at load time
    private void Flush()
    {
        if (_record.IsEmpty) return;
        try
        {
            var path = WarmupPlugin.ProfilePath;
            // Whole lines are compared, so a method recorded in any earlier session is not
            // appended again.
            var existing = File.Exists(path) ? new HashSet<string>(File.ReadAllLines(path)) : new HashSet<string>();
            var fresh = new List<string>();
            while (_record.TryDequeue(out var m))
                if (existing.Add(m)) fresh.Add(m);
            if (fresh.Count > 0)
            {
                // Creates the cache folder on first write; the replay side skips quietly while the
                // file does not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllLines(path, fresh);
                WarmupPlugin.Logger.LogInfo($"[jittrace] profile +{fresh.Count} methods ({existing.Count} total) -> {path}");
            }
        }
        catch (Exception ex) { WarmupPlugin.Logger.LogWarning($"[jittrace] profile write failed: {ex.Message}"); }
    }
}
