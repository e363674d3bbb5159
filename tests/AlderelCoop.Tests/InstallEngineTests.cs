using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AlderelCoop.Core;
using Microsoft.Win32;
using Xunit;

namespace AlderelCoop.Tests
{
    public class InstallEngineTests
    {
        const string Http = "{\"ip\":\"127.0.0.1\",\"port\":6969,\"backendIp\":\"127.0.0.1\",\"backendPort\":6969," +
            "\"webAuthenticationConfig\":{\"allowDefaultUserFromAnyIp\":true,\"defaultUser\":{\"username\":\"alderel\",\"password\":\"\"}}}";
        const string Fika = "[Network]\nForce IP = \nForce Bind IP = Disabled\n";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ALDEREL Co-op";

        /// A clean game, a payload with the server pack and the bot voices, and options for the mode.
        static (Manifest manifest, string payload, InstallOptions options) Setup(PlayMode mode)
        {
            var game = Fake.Game(out var pin);
            var payload = Fake.Dir();
            var server = Fake.Zip(payload, "alderel",
                "ALDEREL_Runtime/ALDEREL_Data/configs/http.json", Http,
                "BepInEx/config/com.fika.core.cfg", Fika);
            var voices = Fake.Zip(payload, "botvoices",
                "ALDEREL_Runtime/user/mods/BotVoices/tts.json", "{ \"enabled\": false, \"voice\": \"en\" }");
            var options = new InstallOptions
            {
                GameDir = game, InstallDir = Path.Combine(Fake.Dir(), "ALDEREL Co-op"),
                Components = new List<ComponentInfo> { server, voices },
                Mode = mode, Address = "127.0.0.5", Port = 7070,
                DesktopShortcut = false, StartMenu = false,
            };
            return (Fake.Manifest(pin, server, voices), payload, options);
        }

        [Theory]
        [InlineData(PlayMode.Solo)]
        [InlineData(PlayMode.Host)]
        [InlineData(PlayMode.Join)]
        public void Run_CopiesExtractsAndConfiguresForTheMode(PlayMode mode)
        {
            var (manifest, payload, o) = Setup(mode);
            var progress = new Sync<InstallProgress>();
            var result = new InstallEngine(manifest, payload, o, progress, CancellationToken.None).Run();
            string dir = o.InstallDir;
            try
            {
                // The game minus the skip globs.
                Assert.True(File.Exists(Path.Combine(dir, "EscapeFromTarkov_Data/Managed/Assembly-CSharp.dll")));
                Assert.True(File.Exists(Path.Combine(dir, "EscapeFromTarkov_Data/globalgamemanagers")));
                Assert.False(Directory.Exists(Path.Combine(dir, "Logs")));
                Assert.False(Directory.Exists(Path.Combine(dir, "BattlEye")));

                var http = Json.ReadObject(Path.Combine(dir, "ALDEREL_Runtime/ALDEREL_Data/configs/http.json"));
                Assert.Equal(mode == PlayMode.Host ? "0.0.0.0" : "127.0.0.1", http["ip"]);
                Assert.Equal(7070, http["port"]);
                Assert.Equal(mode == PlayMode.Host ? "127.0.0.5" : "127.0.0.1", http["backendIp"]);
                var wa = (Dictionary<string, object>)http["webAuthenticationConfig"];
                Assert.Equal(false, wa["allowDefaultUserFromAnyIp"]);
                Assert.Equal(result.AdminPassword, ((Dictionary<string, object>)wa["defaultUser"])["password"]);
                Assert.Equal(20, result.AdminPassword.Length);

                var launcher = Json.ReadObject(Path.Combine(dir, "ALDEREL_Runtime/user/Launcher/LauncherSettings.json"));
                var server = (Dictionary<string, object>)((object[])launcher["Servers"])[0];
                Assert.Equal(mode == PlayMode.Solo ? "127.0.0.1:7070" : "127.0.0.5:7070", server["IpAddress"]);
                Assert.Equal(mode == PlayMode.Join ? "Friend's server" : "My server", server["Name"]);

                Assert.Contains("\"enabled\": true", File.ReadAllText(Path.Combine(dir, "ALDEREL_Runtime/user/mods/BotVoices/tts.json")));
                Assert.Contains(mode == PlayMode.Host ? "Force IP = 127.0.0.5\n" : "Force IP = \n",
                    File.ReadAllText(Path.Combine(dir, "BepInEx/config/com.fika.core.cfg")));

                var info = InstallInfo.TryLoad(dir);
                Assert.Equal(mode, info.PlayMode);
                Assert.Equal(mode == PlayMode.Solo ? "127.0.0.1" : "127.0.0.5", info.Address);
                Assert.Equal(7070, info.Port);
                Assert.Equal(new[] { "alderel", "botvoices" }, info.Components);
                Assert.Equal(manifest.Eft.Files["EscapeFromTarkov.exe"].Sha256, info.Pins["EscapeFromTarkov.exe"].Sha256);

                var login = Path.Combine(dir, "Server admin login.txt");
                Assert.Equal(mode != PlayMode.Join, File.Exists(login));
                if (mode != PlayMode.Join) Assert.Contains(result.AdminPassword, File.ReadAllText(login));

                // Finish: the uninstaller copy and the Apps & Features entry (Mono keeps its own registry).
                Assert.True(File.Exists(Path.Combine(dir, "ALDEREL Co-op.exe")));
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    Assert.Equal(dir, key.GetValue("InstallLocation"));
                Assert.Equal(1.0, progress.Seen.Last().Fraction);
            }
            finally
            {
                Shell.UnregisterUninstall(dir);
            }
        }

        [Theory]
        [InlineData("pinned file differs", "does not match the pinned build")]
        [InlineData("package changed", "checksum mismatch")]
        [InlineData("zip slip", "unsafe path")]
        [InlineData("folder not empty", "not empty")]
        public void Run_FailsAndRollsBack(string fault, string message)
        {
            var (manifest, payload, o) = Setup(PlayMode.Host);
            switch (fault)
            {
                case "pinned file differs": manifest.Eft.Files["EscapeFromTarkov.exe"].Sha256 = new string('0', 64); break;
                case "package changed": o.Components[1].Sha256 = new string('0', 64); break;
                case "zip slip": o.Components.Add(Fake.Zip(payload, "evil", "../evil.txt", "outside", "a.txt", "inside")); break;
                case "folder not empty": Fake.Write(o.InstallDir, "mine.txt", "keep me"); break;
            }

            var ex = Assert.Throws<InvalidOperationException>(() =>
                new InstallEngine(manifest, payload, o, new Sync<InstallProgress>(), CancellationToken.None).Run());

            Assert.Contains(message, ex.Message);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(o.InstallDir), "evil.txt")));
            if (fault == "folder not empty")
                Assert.True(File.Exists(Path.Combine(o.InstallDir, "mine.txt")));   // a folder it didn't make is left alone
            else
                Assert.False(Directory.Exists(o.InstallDir));
        }

        [Fact]
        public void InstallInfo_SavesAndLoads()
        {
            var dir = Fake.Dir();
            Assert.Null(InstallInfo.TryLoad(dir));

            new InstallInfo
            {
                PackVersion = "1.2.0", EftVersion = "0.16.9", Mode = "Join", Address = "127.0.0.9", Port = 6970,
                Components = new List<string> { "alderel" }, SourceGame = @"C:\Games\EFT",
                Pins = new Dictionary<string, PinFile> { ["EscapeFromTarkov.exe"] = new PinFile { Sha256 = "ab", Size = 3 } },
            }.Save(dir);
            var info = InstallInfo.TryLoad(dir);

            Assert.Equal(PlayMode.Join, info.PlayMode);
            Assert.Equal("127.0.0.9", info.Address);
            Assert.Equal(6970, info.Port);
            Assert.Equal(@"C:\Games\EFT", info.SourceGame);
            Assert.Equal(3, info.Pins["EscapeFromTarkov.exe"].Size);
            Assert.DoesNotContain("PlayMode", File.ReadAllText(Path.Combine(dir, "install.json")));
        }

        [Fact]
        public void ManifestLoad_RefusesAFileThatDoesNotMatchTheBuiltInChecksum()
        {
            var payload = Fake.Dir();
            Assert.Null(Manifest.Load(payload, out var missing));
            Assert.Contains("manifest.json is missing", missing);

            Fake.Game(out var pin);
            File.WriteAllText(Path.Combine(payload, "manifest.json"), Json.Serializer.Serialize(Fake.Manifest(pin)));
            Assert.Null(Manifest.Load(payload, out var changed));
            Assert.Contains("checksum mismatch", changed);
        }
    }
}
