using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace BotVoices.Tests;

/// <summary>The mod's routes, dispatched by the server core stand-in as the server does.</summary>
[Collection("mod")]
public sealed class RouteTests(ModFixture mod)
{
    private static object Json(object request) => new { json = JsonSerializer.Serialize(request) };

    private static readonly object[] Bots =
    [
        new { profileId = "far", name = "Kolya", role = "assault", side = "Savage", distance = 70f, engaged = false },
        new { profileId = "near", name = "Vasya", role = "assault", side = "Savage", distance = 12f, engaged = false },
    ];

    private static void AlwaysReply(JsonNode c)
    {
        foreach (var p in c["personas"]!.AsObject()) p.Value!["replyChance"] = 1.0;
    }

    private Task<JsonNode> AudioOf(JsonNode talk) =>
        mod.Until("/botvoices/dialogue/audio", a => (string)a["status"] != "pending", Json(new { lineId = (string)talk["lineId"] }));

    [Fact]
    public async Task Config_IsTheClientPartOfTtsJson()
    {
        await mod.Configure(_ => { });
        var c = await mod.Post("/botvoices/config", new { });

        Assert.True((bool)c["enabled"]!);
        Assert.Equal(["anna", "sergei"], c["availableVoices"]!.AsArray().Select(v => (string)v));
        Assert.Equal(["scavs", "pmcs"], c["rules"]!.AsArray().Select(r => (string)r!["name"]));
        Assert.Equal(12, ((string)c["revision"])!.Length);
        Assert.Null(c["runtime"]);
        Assert.Null(c["dialogue"]!["llm"]);
        Assert.Null(c["dialogue"]!["stt"]);
    }

    [Fact]
    public async Task Line_FromAPool_IsSpokenThenCached_OtherTextIsRefused()
    {
        await mod.Configure(_ => { });
        var line = new { voice = "anna", text = "Enemy spotted!", variant = 1 };
        var first = await mod.Until("/botvoices/line", a => (string)a["status"] != "pending", line);
        Assert.Equal("ok", (string)first["status"]);
        Assert.Equal(22050, (int)first["sampleRate"]!);
        Assert.True(Convert.FromBase64String((string)first["pcm16"]!).Length > 22050, "under half a second of audio");

        var hits = (long)(await mod.Post("/botvoices/status", new { }))["totals"]!["cacheHits"]!;
        var second = await mod.Post("/botvoices/line", line);
        Assert.Equal((string)first["pcm16"], (string)second["pcm16"]);
        Assert.Equal(hits + 1, (long)(await mod.Post("/botvoices/status", new { }))["totals"]!["cacheHits"]!);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(mod.ModDir, "cache", "lines", "anna"), "*.wav"));

        var refused = await mod.Post("/botvoices/line", new { voice = "anna", text = "Hand over your loot", variant = 0 });
        Assert.Equal("error", (string)refused["status"]);
        Assert.Equal("text is not in any phrase pool of tts.json", (string)refused["message"]);
    }

    [Fact]
    public async Task Talk_StubTranscriptWithoutKey_TheNearBotSpeaksACannedReply()
    {
        await mod.Configure(c =>
        {
            AlwaysReply(c);
            c["dialogue"]!["stt"]!["provider"] = "stub";
            c["dialogue"]!["llm"]!["apiKeyEnv"] = "BOTVOICES_TESTS_NO_SUCH_KEY";
        });
        var talk = await mod.Post("/botvoices/talk", Json(new
        {
            utteranceId = "u-stub", speakerProfileId = "player-stub", speakerName = "Tester", speakerSide = "Usec", map = "woods", bots = Bots
        }));

        Assert.Equal("ok", (string)talk["status"]);
        Assert.Equal("near", (string)talk["botProfileId"]);
        Assert.Contains((string)talk["transcript"], new[] { "Where are you hiding?", "Come out and fight!" });
        var canned = (await mod.Post("/botvoices/status", new { }))["dialogue"]!["generator"];
        Assert.Equal("canned (no API key)", (string)canned);
        var persona = (string)talk["persona"];
        Assert.Contains(persona, new[] { "hothead", "joker" });
        Assert.Contains((string)talk["text"], persona == "hothead"
            ? new[] { "Shut up and fight!", "You talk too much.", "Come here and say that!" }
            : new[] { "Nice try, buddy.", "Was that supposed to scare me?", "Talk is cheap, ammo isn't." });

        var audio = await AudioOf(talk);
        Assert.Equal("ok", (string)audio["status"]);
        Assert.NotEmpty(Convert.FromBase64String((string)audio["pcm16"]!));
    }

    [Fact]
    public async Task Talk_WhisperTranscriptWithKey_TheLlmReplies()
    {
        await mod.Configure(c =>
        {
            AlwaysReply(c);
            c["dialogue"]!["llm"]!["apiKey"] = "test-key";
        });
        var wav = Path.Combine(mod.ModDir, "..", "shout.wav");
        var pcm = Path.ChangeExtension(wav, ".pcm");
        using (var p = Process.Start("espeak-ng", ["-w", wav, "Where are you hiding, coward?"])!) p.WaitForExit();
        using (var p = Process.Start("ffmpeg", ["-nostdin", "-v", "error", "-y", "-i", wav, "-ar", "16000", "-ac", "1", "-f", "s16le", pcm])!) p.WaitForExit();

        var talk = await mod.Post("/botvoices/talk", Json(new
        {
            utteranceId = "u-whisper", speakerProfileId = "player-whisper", speakerName = "Tester", speakerSide = "Usec", map = "woods",
            pcm16 = Convert.ToBase64String(File.ReadAllBytes(pcm)), bots = Bots
        }));

        Assert.Equal("ok", (string)talk["status"]);
        Assert.StartsWith("[speech ", (string)talk["transcript"]);
        Assert.StartsWith("You say [speech ", (string)talk["text"]);
        Assert.Contains("Vasya", (string)talk["text"]);
        Assert.Equal("ok", (string)(await AudioOf(talk))["status"]);
    }

    [Fact]
    public async Task Reload_AppliesTheEditedTtsJson()
    {
        await mod.Configure(_ => { });
        var line = new { voice = "sergei", text = "Another one bites the dust.", variant = 0 };
        var before = await mod.Post("/botvoices/config", new { });
        Assert.Equal("error", (string)(await mod.Post("/botvoices/line", line))["status"]);

        await mod.Configure(c =>
        {
            c["audio"]!["sampleRate"] = 11025;
            c["phrases"]!["default"]!["kill"]!.AsArray().Add("Another one bites the dust.");
        });

        var after = await mod.Post("/botvoices/config", new { });
        Assert.Equal(11025, (int)after["audio"]!["sampleRate"]!);
        Assert.NotEqual((string)before["revision"], (string)after["revision"]);
        var status = await mod.Post("/botvoices/status", new { });
        Assert.Equal((string)after["revision"], (string)status["revision"]);
        Assert.True((bool)status["runtime"]!["ready"]!);
        var spoken = await mod.Until("/botvoices/line", a => (string)a["status"] != "pending", line);
        Assert.Equal("ok", (string)spoken["status"]);
        Assert.Equal(11025, (int)spoken["sampleRate"]!);
    }

    [Fact]
    public async Task CacheOverItsSizeLimit_IsTrimmedLeastRecentlyPlayedFirst()
    {
        var dir = Path.Combine(mod.ModDir, "cache", "lines", "old");
        Directory.CreateDirectory(dir);
        for (int i = 0; i < 20; i++)
        {
            var f = Path.Combine(dir, $"{i:D2}.wav");
            File.WriteAllBytes(f, new byte[1 << 20]);
            File.SetLastAccessTimeUtc(f, DateTime.UtcNow.AddHours(-20 + i)); // 00 is the oldest
        }

        await mod.Configure(c => c["enabled"] = false);
        await mod.Configure(c => c["cache"]!["maxSizeMB"] = 16); // enabled again: the boot trims the cache

        var linesDir = new DirectoryInfo(Path.Combine(mod.ModDir, "cache", "lines"));
        var sw = Stopwatch.StartNew();
        while (linesDir.EnumerateFiles("*.wav", SearchOption.AllDirectories).Sum(f => f.Length) > 16 * 1048576L * 9 / 10)
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "cache not trimmed");
            await Task.Delay(100);
        }
        Assert.False(File.Exists(Path.Combine(dir, "00.wav")));
        Assert.True(File.Exists(Path.Combine(dir, "19.wav")));
    }
}
