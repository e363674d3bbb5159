// Stand-in for BepInEx 6 (IL2CPP): plug-in attribute, BasePlugin, config files and log sources.
// Called members only; the host example (stubs/GameHost) plays the chainloader.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // Folder layout under the game root, set by the chainloader before plug-ins load.
    public static class Paths
    {
        /// <summary>
        /// This defaults to the process's working folder. BepInEx derives the game root from the
        /// game executable's path.
        /// </summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static void SetGameRoot(string root) => GameRootPath = Path.GetFullPath(root);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // The persistent object the chainloader hangs plug-in components on.
        private static GameObject _manager;

        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // The source is created directly and is not registered with BepInEx's Logger, as
            // Logger.CreateLogSource would do, so only handlers on its own LogEvent receive its
            // messages.
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().FullName) + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public T AddComponent<T>() where T : MonoBehaviour
        {
            // BepInEx's IL2CPP BasePlugin first registers the component type with IL2CPP and keeps
            // its manager object across scene loads; this stub only adds the component to a plain
            // GameObject.
            _manager ??= new GameObject("BepInEx_Manager");
            return _manager.AddComponent<T>();
        }
    }
}

// Only imported by the plug-ins; nothing from these namespaces is called.
namespace BepInEx.Unity.IL2CPP.Utils { public static class MonoBehaviourExtensions { } }
namespace BepInEx.Core.Logging.Interpolation { public class BepInExLogInterpolatedStringHandler { } }

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist here. BepInEx also defines None, Fatal, Message, Debug and All, and
    /// uses the same values for the three kept.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description, DefaultText;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        private readonly ConfigFile _file;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text => TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(_value);
    }

    // A plug-in's .cfg file: "[Section]" headers and "Key = Value" lines; a value saved there
    // wins over the default passed to Bind, and the file is rewritten with every bound entry.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _saved = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    _saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        // Binding a setting again hands back the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key) is { } bound)
                return bound;
            var converter = TypeDescriptor.GetConverter(typeof(T));
            T value = defaultValue;
            if (_saved.TryGetValue((section, key), out var text))
                try { value = (T)converter.ConvertFromInvariantString(text); } catch { }
            var entry = new ConfigEntry<T>(this, value)
            {
                Section = section, Key = key, Description = description,
                DefaultText = converter.ConvertToInvariantString(defaultValue)
            };
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only entries bound in this run are written. BepInEx also writes back saved keys that
        /// nothing has bound yet, so here such keys drop out of the file at the first save.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description);
                    lines.Add("# Default value: " + e.DefaultText);
                    lines.Add($"{e.Key} = {e.Text}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
