/*
 * Tests the config-driven picks in VoicePicker. Config deserializes JSON case-insensitively and
 * runs Normalize, and Voices then overwrites the voice list so wildcard picks draw only from the
 * names each test gives. The tests cover role globs and sides, exclusive rules that stop the
 * search, and per-event chances with phrase-pool fallback. They also cover weighted personas, the
 * choice of responder by priority, engagement and distance, and the sections and any-case lookups
 * that Normalize provides.
 */
using System.Text.Json;
using BotVoices.Shared;
using Xunit;

namespace BotVoices.Tests;

/// <summary>The rules the routes rest on: voice and persona picks, and the config's defaults and merging.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Normalize runs after deserializing, so every test sees the filled-in sections and the
    /// any-case name matching that the last test checks.
    /// </summary>
    private static BotVoicesConfig Config(string json) =>
        JsonSerializer.Deserialize<BotVoicesConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!.Normalize();

    /// <summary>
    /// Replaces the available voices after Normalize, so a "*" voice entry expands only over these
    /// names. It returns the same instance so calls can be chained.
    /// </summary>
    private static BotVoicesConfig Voices(BotVoicesConfig cfg, params string[] voices)
    {
        cfg.AvailableVoices = voices.ToList();
        return cfg;
    }

    [Fact]
    public void BotVoice_RulesMatchRoleAndSide_ExclusiveStops_ExclusionsApply()
    {
        // bosses matches any role starting with boss and takes every voice but anna. gated matches
        // assault only on Savage and never fires at chance 0, and because it is exclusive it ends
        // the search. fallback lists no roles or sides, so it matches whatever is left.
        var cfg = Voices(Config("""
        {
          "rules": [
            { "name": "bosses", "roles": ["boss*"], "voices": ["*", "!anna"], "chance": 1 },
            { "name": "gated", "roles": ["assault"], "sides": ["Savage"], "voices": ["*"], "chance": 0, "exclusive": true },
            { "name": "fallback", "voices": ["sergei"] }
          ]
        }
        """), "anna", "boris", "sergei");

        // Twenty different profile ids must each land on boris or sergei, never on the excluded
        // anna.
        for (int i = 0; i < 20; i++)
        {
            var (rule, voice) = VoicePicker.BotVoice(cfg, "boss" + i, "bossKilla", "Savage");
            Assert.Equal("bosses", rule!.Name);
            Assert.Contains(voice, new[] { "boris", "sergei" });
        }

        Assert.Null(VoicePicker.BotVoice(cfg, "p1", "assault", "Savage").Rule);                // exclusive rule, chance 0
        Assert.Equal("fallback", VoicePicker.BotVoice(cfg, "p1", "assault", "Usec").Rule!.Name); // side doesn't match
    }

    [Fact]
    public void Decide_EventChancesAndPoolFallback()
    {
        // The rule draws from the scav pool, which has only kill lines, so a hurt line can only
        // come from the default pool.
        var cfg = Voices(Config("""
        {
          "events": { "hurt": ["OnBeingHurt"], "kill": ["OnEnemyDown"] },
          "phrases": { "default": { "hurt": ["Ouch!"], "kill": ["Got one!"] }, "scav": { "kill": ["Mine now."] } },
          "rules": [ { "name": "scavs", "voices": ["*"], "phrases": "scav", "eventChance": { "kill": 1 }, "replaceStock": false } ]
        }
        """), "anna");
        // A zero chance switches hurt off for this rule only, while kill stays at 1.
        cfg.Rules[0].EventChance["hurt"] = 0;

        // OnEnemyDown maps to the kill event. The line comes from the rule's scav pool, not the
        // default "Got one!", and ReplaceStock carries the rule's false.
        var kill = VoicePicker.Decide(cfg, "p1", "assault", "Savage", "OnEnemyDown", 0)!;
        Assert.Equal(("scavs", "anna", "kill", "Mine now.", false), (kill.Rule, kill.Voice, kill.Event, kill.Text, kill.ReplaceStock));
        Assert.Null(VoicePicker.Decide(cfg, "p1", "assault", "Savage", "OnBeingHurt", 0)); // switched off for this rule
        Assert.Null(VoicePicker.Decide(cfg, "p1", "assault", "Savage", "OnJump", 0));      // no event for the trigger

        // With no hurt entry left, the event is allowed again. The trigger is given in lower case
        // to show that it matches in any case.
        cfg.Rules[0].EventChance.Remove("hurt");
        Assert.Equal("Ouch!", VoicePicker.Decide(cfg, "p1", "assault", "Savage", "onbeinghurt", 0)!.Text); // from the default pool
    }

    [Fact]
    public void Personas_WeightedPerRule_ResponderByPriorityEngagedDistance()
    {
        // A bossKilla gets the boss persona only, because grunt has weight 0. A mute role gets
        // mute. Any other Savage gets grunt, because ghost has no persona entry. Hearing radius 30
        // and engaged radius 80 limit who may reply.
        var cfg = Voices(Config("""
        {
          "personas": {
            "boss": { "style": "cold", "priority": 2, "voices": ["sergei"] },
            "grunt": { "style": "rude", "priority": 0 },
            "mute": { "style": "", "replyChance": 0 }
          },
          "personaRules": [
            { "roles": ["boss*"], "personas": { "boss": 1, "grunt": 0 } },
            { "roles": ["mute"], "personas": { "mute": 1 } },
            { "sides": ["Savage"], "personas": { "grunt": 1, "ghost": 5 } }
          ],
          "rules": [ { "name": "all", "voices": ["anna"] } ],
          "dialogue": { "hearingRadius": 30, "engagedRadius": 80 }
        }
        """), "anna", "sergei");

        Assert.Equal("boss", VoicePicker.PersonaOf(cfg, "b1", "bossKilla", "Savage"));
        Assert.Equal("grunt", VoicePicker.PersonaOf(cfg, "s1", "assault", "Savage")); // an unknown persona is never picked
        // A Usec pmcBot matches no persona rule, so it has no persona.
        Assert.Null(VoicePicker.PersonaOf(cfg, "u1", "pmcBot", "Usec"));

        HearingBot Bot(string id, string role, float distance, bool engaged = false) =>
            new() { ProfileId = id, Role = role, Side = "Savage", Distance = distance, Engaged = engaged };
        // Both bots are within the hearing radius of 30. The boss persona's priority of 2 beats
        // grunt's 0 even though s1 is nearer.
        var (who, persona) = VoicePicker.PickResponder(cfg, [Bot("s1", "assault", 5), Bot("b1", "bossKilla", 25)], "u");
        Assert.Equal(("b1", "boss"), (who!.ProfileId, persona)); // priority over distance
        // Both are grunts, so priority ties. The engaged s2 at 60 is outside the hearing radius
        // but within the engaged radius of 80, and it is chosen over the nearer s1.
        Assert.Equal("s2", VoicePicker.PickResponder(cfg, [Bot("s1", "assault", 5), Bot("s2", "assault", 60, engaged: true)], "u").Responder!.ProfileId);
        // At 90 the engaged s2 is past the engaged radius of 80, so it drops out and s1 replies.
        Assert.Equal("s1", VoicePicker.PickResponder(cfg, [Bot("s1", "assault", 5), Bot("s2", "assault", 90, engaged: true)], "u").Responder!.ProfileId);
        // m1's mute persona has replyChance 0. s9 at 31 is just outside the hearing radius and is
        // not engaged, so nobody replies.
        Assert.Null(VoicePicker.PickResponder(cfg, [Bot("m1", "mute", 1), Bot("s9", "assault", 31)], "u").Responder);

        Assert.Equal("sergei", VoicePicker.DialogueVoice(cfg, "b1", "bossKilla", "Savage", "boss")); // the persona's own voice
        Assert.Equal("anna", VoicePicker.DialogueVoice(cfg, "s1", "assault", "Savage", "grunt"));    // else the rule's
        // With no rules left, the grunt's voice comes from the available voices, so either name
        // may be returned.
        cfg.Rules.Clear();
        Assert.Contains(VoicePicker.DialogueVoice(cfg, "s1", "assault", "Savage", "grunt"), new[] { "anna", "sergei" });
    }

    /// <summary>
    /// The voice, phrase pool, event and persona keys are written in mixed case and looked up in
    /// lower case.
    /// </summary>
    [Fact]
    public void Normalize_FillsMissingSections_AndNamesMatchInAnyCase()
    {
        var cfg = Config("""
        {
          "voices": { "Anna": { "seed": 5 } },
          "phrases": { "Scav": { "Kill": ["Mine now."] } },
          "rules": [ { "voices": ["*"] }, { "name": "named" } ],
          "personas": { "Joker": { } },
          "dialogue": { "stt": { "provider": "stub" } }
        }
        """);

        // The stt section sets only a provider, and Normalize gives TestTranscripts an empty list.
        Assert.Empty(cfg.Dialogue.Stt!.TestTranscripts);
        // An unnamed rule is named from its one-based position. A named rule keeps its name.
        Assert.Equal(["rule1", "named"], cfg.Rules.Select(r => r.Name));
        Assert.Equal(5, VoicePicker.SettingsFor(cfg, "anna").Seed);
        Assert.Equal(["Mine now."], VoicePicker.Lines(cfg, "scav", "kill")!);
        Assert.True(cfg.Personas.ContainsKey("joker"));
    }
}
