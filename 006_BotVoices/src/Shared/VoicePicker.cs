using System.Text;

namespace BotVoices.Shared;

/// <summary>
/// Deterministic voice + line selection. Pure and side-effect free: the same profile
/// with the same config always gets the same voice and the same line — there is no RNG
/// and no per-bot state anywhere. Rules in the config assign voices and phrase pools to
/// bots by role and side; if no rule covers a profile, nothing is decided here and the
/// stock audio stays.
/// </summary>
public static class VoicePicker
{
    // FNV-1a over the UTF-8 bytes, then the SplitMix64 finalizer so small input changes
    // (one character in the profile ID) land far apart.
    public static ulong Hash(string s)
    {
        ulong h = 14695981039346656037UL;
        foreach (var c in Encoding.UTF8.GetBytes(s))
        {
            h ^= c;
            h *= 1099511628211UL;
        }

        h ^= h >> 30;
        h *= 0xBF58476D1CE4E5B9UL;
        h ^= h >> 27;
        h *= 0x94D049BB133111EBUL;
        h ^= h >> 31;
        return h;
    }

    /// <summary>Hash mapped to [0, 1).</summary>
    public static double Unit(string s) => (Hash(s) >> 11) * (1.0 / (1UL << 53));

    /// <summary>Case-insensitive match with '*' (any run) and '?' (one char).</summary>
    public static bool Glob(string pattern, string value)
    {
        if (string.IsNullOrEmpty(pattern)) return false;
        if (pattern == "*") return true;

        return GlobAt(pattern.ToLowerInvariant(), 0, (value ?? "").ToLowerInvariant(), 0);
    }

    private static bool GlobAt(string p, int pi, string v, int vi)
    {
        while (pi < p.Length)
        {
            var c = p[pi];
            if (c == '*')
            {
                for (var k = vi; k <= v.Length; k++)
                    if (GlobAt(p, pi + 1, v, k)) return true;
                return false;
            }

            if (vi >= v.Length || (c != '?' && c != v[vi])) return false;
            pi++;
            vi++;
        }

        return vi == v.Length;
    }

    public static string? EventFor(BotVoicesConfig cfg, string trigger)
    {
        foreach (var (name, triggers) in cfg.Events)
        foreach (var t in triggers)
            if (string.Equals(t, trigger, StringComparison.OrdinalIgnoreCase)) return name;

        return null;
    }

    /// <summary>
    /// Best line pool for a pool key and event: looked up directly, then falling back to the "default" pool.
    /// </summary>
    public static List<string>? Lines(BotVoicesConfig cfg, string pool, string evt)
    {
        if (pool != null && cfg.Phrases.TryGetValue(pool, out var perEvent) && perEvent != null)
            foreach (var kv in perEvent)
                if (string.Equals(kv.Key, evt, StringComparison.OrdinalIgnoreCase) && kv.Value?.Count > 0)
                    return kv.Value;

        if (cfg.Phrases.TryGetValue("default", out var fb) && fb != null)
            foreach (var kv in fb)
                if (string.Equals(kv.Key, evt, StringComparison.OrdinalIgnoreCase) && kv.Value?.Count > 0)
                    return kv.Value;

        return null;
    }

    /// <summary>
    /// The voices a rule covers, in stable (sorted) order so a bot's pick is
    /// deterministic regardless of JSON key order.
    /// </summary>
    public static List<string> RuleVoices(BotVoicesConfig cfg, VoiceRule rule)
    {
        var outSet = new List<string>();

        foreach (var g in rule.Voices)
        {
            if (g.StartsWith("!")) continue;

            if (g == "*")
            {
                foreach (var v in cfg.AvailableVoices)
                    if (!outSet.Contains(v, StringComparer.OrdinalIgnoreCase)) outSet.Add(v);
                continue;
            }

            foreach (var v in cfg.AvailableVoices)
                if (Glob(g, v) && !outSet.Contains(v, StringComparer.OrdinalIgnoreCase)) outSet.Add(v);
        }

        // Exclusions may match anything, including voices no wildcard pulled in.
        foreach (var g in rule.Voices)
            if (g.StartsWith("!")) outSet.RemoveAll(v => Glob(g.Substring(1), v));

        outSet.Sort(StringComparer.OrdinalIgnoreCase);
        return outSet;
    }

    public static VoiceSettings SettingsFor(BotVoicesConfig cfg, string? voice)
    {
        cfg.Voices.TryGetValue(voice ?? "", out var one);
        return (one ?? new VoiceSettings()).MergedOver(cfg.Defaults ?? new VoiceSettings());
    }

    /// <summary>
    /// The rule a bot falls under and the voice it speaks, or none if nothing applies.
    /// </summary>
    public static (VoiceRule? Rule, string? Voice) BotVoice(BotVoicesConfig cfg,
        string? profileId, string? role, string? side)
    {
        if (cfg == null || !cfg.Enabled || string.IsNullOrEmpty(profileId)) return (null, null);

        foreach (var r in cfg.Rules)
        {
            if (r.Roles.Count > 0 && !r.Roles.Exists(g => Glob(g, role ?? ""))) continue;
            if (r.Sides.Count > 0 && !r.Sides.Exists(s => string.Equals(s, side, StringComparison.OrdinalIgnoreCase))) continue;

            var pool = RuleVoices(cfg, r);
            var inPool = pool.Count > 0 && Unit($"{profileId}|{r.Name}|chance") < r.Chance;

            if (inPool)
            {
                var voice = pool[(int)(Hash($"{profileId}|{r.Name}|voice") % (ulong)pool.Count)];
                return (r, voice);
            }

            if (r.Exclusive) return (null, null);
        }

        return (null, null);
    }

    /// <summary>
    /// The bot's stable persona: the first persona rule covering its role and side, then a
    /// weighted pick driven by the profile hash, so every caller recomputes the same result.
    /// </summary>
    public static string? PersonaOf(BotVoicesConfig cfg, string? profileId, string? role, string? side)
    {
        if (cfg == null || string.IsNullOrEmpty(profileId)) return null;
        foreach (var r in cfg.PersonaRules)
        {
            if (r.Roles.Count > 0 && !r.Roles.Exists(g => Glob(g, role ?? ""))) continue;
            if (r.Sides.Count > 0 && !r.Sides.Exists(s => string.Equals(s, side, StringComparison.OrdinalIgnoreCase))) continue;

            var ws = r.Personas.Where(kv => kv.Value > 0 && cfg.Personas.ContainsKey(kv.Key))
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
            var total = ws.Sum(kv => kv.Value);
            if (total <= 0) return null;

            var point = Unit(profileId + "|persona") * total;
            foreach (var kv in ws)
            {
                if (point < kv.Value) return kv.Key;
                point -= kv.Value;
            }

            return ws[ws.Count - 1].Key;
        }

        return null;
    }

    /// <summary>
    /// The bot that answers an utterance, deterministically: within the hearing radius, or still
    /// within the engaged radius if it has one on you; highest-priority persona first, then engaged,
    /// then closest, then ProfileId (a dictionary's order would drift between platforms). Only bots
    /// with a persona that passes its reply chance are considered.
    /// </summary>
    public static (HearingBot? Responder, string? Persona) PickResponder(
        BotVoicesConfig cfg, IEnumerable<HearingBot> bots, string utteranceId)
    {
        if (cfg?.Dialogue == null || !cfg.Enabled || !cfg.Dialogue.Enabled) return (null, null);

        HearingBot? responder = null;
        string? persona = null;
        Persona? personaDef = null;
        foreach (var b in bots ?? Enumerable.Empty<HearingBot>())
        {
            if (b.Distance > cfg.Dialogue.HearingRadius && !(b.Engaged && b.Distance <= cfg.Dialogue.EngagedRadius)) continue;

            var p = PersonaOf(cfg, b.ProfileId, b.Role, b.Side);
            if (p == null || !cfg.Personas.TryGetValue(p, out var pd)) continue;
            if (Unit(b.ProfileId + "|" + utteranceId + "|reply") >= pd.ReplyChance) continue;

            var better = responder == null
                || pd.Priority > personaDef!.Priority
                || (pd.Priority == personaDef.Priority && b.Engaged && !responder.Engaged)
                || (pd.Priority == personaDef.Priority && b.Engaged == responder.Engaged && b.Distance < responder.Distance)
                || (pd.Priority == personaDef.Priority && b.Engaged == responder.Engaged && b.Distance == responder.Distance
                    && string.CompareOrdinal(b.ProfileId, responder.ProfileId) < 0);
            if (better)
            {
                responder = b;
                persona = p;
                personaDef = pd;
            }
        }

        return (responder, persona);
    }

    /// <summary>
    /// The voice a dialogue line speaks in: the persona's own voice if it has any, else the responder's
    /// rule voice, else any available voice picked by the profile hash.
    /// </summary>
    public static string? DialogueVoice(BotVoicesConfig cfg, string? profileId, string? role, string? side, string? persona)
    {
        if (persona != null && cfg.Personas.TryGetValue(persona, out var pd) && pd.Voices?.Count > 0)
        {
            var pick = RuleVoices(cfg, new VoiceRule { Voices = pd.Voices });
            if (pick.Count > 0) return pick[(int)(Hash(profileId + "|persona-voice") % (ulong)pick.Count)];
        }

        var (_, voice) = BotVoice(cfg, profileId, role, side);
        if (voice != null) return voice;

        var any = RuleVoices(cfg, new VoiceRule { Voices = new List<string> { "*" } });
        return any.Count > 0 ? any[(int)(Hash(profileId + "|any-voice") % (ulong)any.Count)] : null;
    }

    /// <summary>
    /// What to play for one voice clip, or null for stock audio.
    /// </summary>
    public static VoiceDecision Decide(BotVoicesConfig cfg, string? profileId, string? role, string? side,
        string? trigger, int clipIndex)
    {
        var (rule, voice) = BotVoice(cfg, profileId, role, side);
        if (rule == null) return null;

        var evt = EventFor(cfg, trigger);
        if (evt == null) return null;

        if (!rule.EventChance.TryGetValue(evt, out var chance) &&
            !rule.EventChance.TryGetValue("*", out chance)) chance = 1.0;
        if (Unit($"{profileId}|{trigger}|{clipIndex}|event") >= chance) return null;

        var pool = Lines(cfg, rule.Phrases, evt);
        if (pool == null || pool.Count == 0) return null;

        var settings = SettingsFor(cfg, voice);
        var variants = Math.Max(1, settings.Variants ?? 1);
        var lineHash = Hash($"{profileId}|{trigger}|{clipIndex}|line");

        return new VoiceDecision
        {
            Rule = rule.Name!,
            Voice = voice!,
            Event = evt,
            Text = pool[(int)(lineHash % (ulong)pool.Count)],
            Variant = (int)((lineHash / (ulong)pool.Count) % (ulong)variants),
            ReplaceStock = rule.ReplaceStock ?? cfg.Audio.ReplaceStock,
            Volume = cfg.Audio.Volume * (settings.Volume ?? 1f),
        };
    }
}

/// <summary>/talk (one spoken utterance) exchange contract. Shared so it can't drift.</summary>
public sealed class TalkRequest
{
    public string? UtteranceId { get; set; }
    public string? SpeakerProfileId { get; set; }
    public string? SpeakerName { get; set; }
    public string? SpeakerSide { get; set; }
    public string? Map { get; set; }
    public string? Pcm16 { get; set; }
    public string? Text { get; set; }
    public List<HearingBot> Bots { get; set; } = new();
}

public sealed class TalkResponse
{
    public string? Status { get; set; }
    public string? Message { get; set; }
    public string? LineId { get; set; }
    public string? BotProfileId { get; set; }
    public string? Persona { get; set; }
    public string? Voice { get; set; }
    public string? Transcript { get; set; }
    public string? Text { get; set; }
    public int SttMs { get; set; }
    public int LlmMs { get; set; }
}

public sealed class DialogueAudioRequest
{
    public string? LineId { get; set; }
}
