// The host's part of the game client start, as BepInEx's IL2CPP chainloader does it: plug-in
// assemblies are installed under BepInEx/plugins, every [BepInPlugin] class is created and its
// Load() called; then, like Unity's player loop, each frame advances the clock and calls
// Update() on every live MonoBehaviour.
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace GameHost;

public static class Chainloader
{
    // Copies each plug-in assembly to BepInEx/plugins/<Name>/ under the game root and loads it.
    public static List<Assembly> Install(string gameRoot, IEnumerable<string> pluginPaths)
    {
        Paths.SetGameRoot(gameRoot);
        var loaded = new List<Assembly>();
        foreach (var path in pluginPaths)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var dir = Path.Combine(Paths.PluginPath, name);
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, Path.GetFileName(path));
            File.Copy(path, target, true);
            loaded.Add(Assembly.LoadFrom(target));
        }
        return loaded;
    }

    public static List<BasePlugin> Load(IEnumerable<Assembly> assemblies, EventHandler<LogEventArgs> log)
    {
        var plugins = new List<BasePlugin>();
        foreach (var assembly in assemblies)
            NativeLibrary.SetDllImportResolver(assembly, Kernel32);
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
        {
            var info = type.GetCustomAttribute<BepInPlugin>();
            if (info == null || type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Log.LogEvent += log;
            try
            {
                plugin.Load();
                plugins.Add(plugin);
            }
            catch (Exception e)
            {
                plugin.Log.LogError($"Error loading [{info.Name} {info.Version}]: {e}");
            }
        }
        return plugins;
    }

    // Windows' kernel32.dll is the stand-in built from kernel32.c beside this program.
    private static IntPtr Kernel32(string name, Assembly assembly, DllImportSearchPath? path)
    {
        var standIn = Path.Combine(AppContext.BaseDirectory, "kernel32.dll.so");
        return name == "kernel32.dll" && File.Exists(standIn) ? NativeLibrary.Load(standIn) : IntPtr.Zero;
    }

    private static readonly Dictionary<Type, MethodInfo> UpdateMethods = new();

    // One frame: the clock moves on by dt, then every live MonoBehaviour's Update() runs.
    public static void Frame(float dt)
    {
        Time.Advance(dt);
        foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            var update = UpdateOf(behaviour.GetType());
            if (update == null) continue;
            try { update.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{behaviour.GetType().Name}.Update: {e.InnerException}"); }
        }
    }

    private static MethodInfo UpdateOf(Type type)
    {
        lock (UpdateMethods)
        {
            if (UpdateMethods.TryGetValue(type, out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            return UpdateMethods[type] = m;
        }
    }

    // Plays frames of dt seconds for the given span, calling each(t) before every frame; with
    // realtime the frames are paced by the wall clock.
    public static void Run(float seconds, bool realtime, Action<float> each = null, float dt = 0.05f)
    {
        for (float t = 0; t < seconds; t += dt)
        {
            each?.Invoke(t);
            Frame(dt);
            if (realtime) Thread.Sleep(TimeSpan.FromSeconds(dt));
        }
    }
}
