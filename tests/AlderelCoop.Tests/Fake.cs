using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AlderelCoop.Core;

namespace AlderelCoop.Tests
{
    /// Throw-away folders: a clean game install, payload zips and the manifest that pins them.
    static class Fake
    {
        /// One folder for a whole run; the previous run's is removed first.
        static readonly string Root = Path.Combine(Path.GetTempPath(), "alderel-coop-tests");

        static Fake()
        {
            try { Directory.Delete(Root, true); } catch (DirectoryNotFoundException) { }
        }

        public static string Dir()
        {
            var d = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Write(string root, string rel, string text)
        {
            var p = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        /// The game's exe is a copy of this test assembly, which carries a product version.
        public static string Game(out EftPin pin)
        {
            var game = Dir();
            var exe = Path.Combine(game, "EscapeFromTarkov.exe");
            File.Copy(typeof(Fake).Assembly.Location, exe);
            Write(game, "EscapeFromTarkov_Data/Managed/Assembly-CSharp.dll", "game code");
            Write(game, "EscapeFromTarkov_Data/globalgamemanagers", "settings");
            Write(game, "Logs/last.log", "old log");
            Write(game, "BattlEye/BEClient_x64.dll", "anti-cheat");
            pin = new EftPin
            {
                ProductVersion = FileVersionInfo.GetVersionInfo(exe).ProductVersion,
                Display = "0.16.9",
                Skip = new List<string> { "Logs/**", "BattlEye/**" },
                Files = new[] { "EscapeFromTarkov.exe", "EscapeFromTarkov_Data/Managed/Assembly-CSharp.dll" }.ToDictionary(
                    rel => rel, rel => Pin(Path.Combine(game, rel))),
            };
            return game;
        }

        public static PinFile Pin(string path) =>
            new PinFile { Sha256 = Hash.Sha256File(path), Size = new FileInfo(path).Length };

        public static ComponentInfo Zip(string payload, string id, params string[] nameThenText)
        {
            var zip = Path.Combine(payload, id + ".zip");
            long bytes = 0;
            using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
                for (int i = 0; i < nameThenText.Length; i += 2)
                {
                    using (var w = new StreamWriter(za.CreateEntry(nameThenText[i]).Open())) w.Write(nameThenText[i + 1]);
                    bytes += nameThenText[i + 1].Length;
                }
            return new ComponentInfo { Id = id, Title = id, Zip = id + ".zip", Sha256 = Hash.Sha256File(zip), UnpackedBytes = bytes };
        }

        public static Manifest Manifest(EftPin pin, params ComponentInfo[] components) =>
            new Manifest { Eft = pin, Components = components.ToList() };
    }

    sealed class Sync<T> : IProgress<T>
    {
        public readonly List<T> Seen = new List<T>();
        public void Report(T value) { lock (Seen) Seen.Add(value); }
    }
}
