namespace BotVoices.Shared;

/// <summary>
/// tts.json: which bots speak with which voice and lines, how lines are made and cached,
/// and how bots answer players. The server reads it and hands the client a trimmed copy.
/// </summary>
public sealed class BotVoicesConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>hash of the client copy, so the client sees when it changed</summary>
    public string? Revision { get; set; }
    public AudioConfig Audio { get; set; }
    public VoiceSettings? Defaults { get; set; }
    public Dictionary<string, VoiceSettings> Voices { get; set; }
    /// <summary>event name -> the game's voice triggers that raise it</summary>
    public Dictionary<string, List<string>> Events { get; set; }
    /// <summary>pool -> event -> lines</summary>
    public Dictionary<string, Dictionary<string, List<string>>> Phrases { get; set; }
    public List<VoiceRule> Rules { get; set; }
    public Dictionary<string, Persona> Personas { get; set; }
    public List<PersonaRule> PersonaRules { get; set; }
    /// <summary>filled by the server from the voices folder</summary>
    public List<string> AvailableVoices { get; set; }
    public RuntimeConfig? Runtime { get; set; }
    public CacheConfig? Cache { get; set; }
    public DialogueConfig Dialogue { get; set; }

    /// <summary>Fills what the file left out and makes every name lookup case-insensitive.</summary>
    public BotVoicesConfig Normalize()
    {
        Audio ??= new AudioConfig();
        Audio.SampleRate = Math.Clamp(Audio.SampleRate, 8000, 44100);
        Audio.Volume = Math.Max(0f, Audio.Volume);
        Defaults ??= new VoiceSettings();
        Voices = Ci(Voices);
        Events = Ci(Events);
        foreach (var k in Events.Keys.ToList()) Events[k] ??= new List<string>();
        Phrases = Ci(Phrases);
        foreach (var k in Phrases.Keys.ToList()) Phrases[k] = Ci(Phrases[k]);
        Rules = (Rules ?? new List<VoiceRule>()).Where(r => r != null).ToList();
        for (int i = 0; i < Rules.Count; i++)
        {
            var r = Rules[i];
            if (string.IsNullOrWhiteSpace(r.Name)) r.Name = "rule" + (i + 1);
            r.Roles ??= new List<string>();
            r.Sides ??= new List<string>();
            r.Voices ??= new List<string>();
            r.EventChance = Ci(r.EventChance);
            r.Phrases ??= "default";
            r.Chance = Math.Clamp(r.Chance, 0, 1);
        }
        Personas = Ci(Personas);
        foreach (var p in Personas.Values)
        {
            p.Style ??= "";
            p.Voices ??= new List<string>();
        }
        PersonaRules = (PersonaRules ?? new List<PersonaRule>()).Where(r => r != null).ToList();
        foreach (var r in PersonaRules)
        {
            r.Roles ??= new List<string>();
            r.Sides ??= new List<string>();
            r.Personas = Ci(r.Personas);
        }
        AvailableVoices ??= new List<string>();
        Runtime ??= new RuntimeConfig();
        Cache ??= new CacheConfig();
        Dialogue ??= new DialogueConfig();
        Dialogue.NotConfiguredLine ??= "";
        Dialogue.CannedReplies = Ci(Dialogue.CannedReplies);
        Dialogue.Stt ??= new SttConfig();
        Dialogue.Stt.TestTranscripts ??= new List<string>();
        Dialogue.Llm ??= new LlmConfig();
        return this;
    }

    private static Dictionary<string, T> Ci<T>(Dictionary<string, T>? d)
    {
        var outp = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in d ?? new Dictionary<string, T>())
            if (kv.Value != null) outp[kv.Key] = kv.Value;
        return outp;
    }
}

public sealed class AudioConfig
{
    /// <summary>rate of the audio sent to the client; generated at 44.1 kHz, divided down</summary>
    public int SampleRate { get; set; } = 22050;
    public bool ReplaceStock { get; set; } = true;
    public float Volume { get; set; } = 1f;
}

public sealed class RuntimeConfig
{
    public string Url { get; set; } = "http://127.0.0.1:8177";
    /// <summary>lines generated at once</summary>
    public int Batch { get; set; } = 1;
}

public sealed class CacheConfig
{
    public bool Prewarm { get; set; } = true;
    public int MaxSizeMB { get; set; } = 512;
}

public sealed class DialogueConfig
{
    public bool Enabled { get; set; } = true;
    public float HearingRadius { get; set; } = 40;
    public float EngagedRadius { get; set; } = 100;
    public double CooldownSeconds { get; set; } = 4;
    public double MaxClipSeconds { get; set; } = 8;
    public int FallbackAfterMs { get; set; } = 4000;
    public string? NotConfiguredLine { get; set; }
    /// <summary>persona -> lines spoken when no LLM is configured</summary>
    public Dictionary<string, List<string>>? CannedReplies { get; set; }
    public SttConfig? Stt { get; set; }
    public LlmConfig? Llm { get; set; }
}

public sealed class SttConfig
{
    /// <summary>"whisper", or "stub": a transcript from TestTranscripts, for tests</summary>
    public string Provider { get; set; } = "whisper";
    public List<string> TestTranscripts { get; set; }
    public string Url { get; set; } = "http://127.0.0.1:8178";
    public bool AutoStart { get; set; } = true;
    /// <summary>file name under models/</summary>
    public string Model { get; set; } = "ggml-base.en.bin";
    public int Threads { get; set; } = 4;
}

public sealed class LlmConfig
{
    public string? ApiKey { get; set; }
    public string ApiKeyEnv { get; set; } = "ANTHROPIC_API_KEY";
    public string Model { get; set; } = "claude-haiku-4-5";
    public int MaxTokens { get; set; } = 80;
    public int TimeoutMs { get; set; } = 8000;
}

/// <summary>Generation settings of one voice; unset values come from the defaults.</summary>
public sealed class VoiceSettings
{
    public string? Language { get; set; }
    public float? Temperature { get; set; }
    public float? CfgScale { get; set; }
    public float? SpeakingRate { get; set; }
    public float? Loudness { get; set; }
    public long? Seed { get; set; }
    /// <summary>emotion and other conditioning controls, by name</summary>
    public Dictionary<string, float>? Controls { get; set; }
    /// <summary>takes of each line, so repeats don't sound identical</summary>
    public int? Variants { get; set; }
    public float? Volume { get; set; }
    /// <summary>"embedding" or "reference"</summary>
    public string? SpeakerMode { get; set; }
    public double? MaxReferenceSeconds { get; set; }

    /// <summary>These settings, with every unset one taken from <paramref name="b"/>; controls merge by name.</summary>
    public VoiceSettings MergedOver(VoiceSettings b)
    {
        Dictionary<string, float>? controls = null;
        if (b.Controls != null || Controls != null)
        {
            controls = new Dictionary<string, float>(b.Controls ?? new Dictionary<string, float>(), StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Controls ?? new Dictionary<string, float>()) controls[kv.Key] = kv.Value;
        }

        return new VoiceSettings
        {
            Language = Language ?? b.Language,
            Temperature = Temperature ?? b.Temperature,
            CfgScale = CfgScale ?? b.CfgScale,
            SpeakingRate = SpeakingRate ?? b.SpeakingRate,
            Loudness = Loudness ?? b.Loudness,
            Seed = Seed ?? b.Seed,
            Controls = controls,
            Variants = Variants ?? b.Variants,
            Volume = Volume ?? b.Volume,
            SpeakerMode = SpeakerMode ?? b.SpeakerMode,
            MaxReferenceSeconds = MaxReferenceSeconds ?? b.MaxReferenceSeconds,
        };
    }
}

/// <summary>Bots by role and side get voices (globs, "!" excludes) and a phrase pool.</summary>
public sealed class VoiceRule
{
    public string? Name { get; set; }
    public List<string> Roles { get; set; } = new();
    public List<string> Sides { get; set; } = new();
    public List<string> Voices { get; set; } = new();
    /// <summary>share of the covered bots that get a voice</summary>
    public double Chance { get; set; } = 1;
    /// <summary>bots covered but not picked keep stock audio instead of trying later rules</summary>
    public bool Exclusive { get; set; }
    /// <summary>phrase pool key</summary>
    public string Phrases { get; set; } = "default";
    /// <summary>event (or "*") -> chance a clip is replaced</summary>
    public Dictionary<string, double> EventChance { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool? ReplaceStock { get; set; }
}

/// <summary>Bots by role and side get a persona, weighted.</summary>
public sealed class PersonaRule
{
    public List<string> Roles { get; set; } = new();
    public List<string> Sides { get; set; } = new();
    public Dictionary<string, double> Personas { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>How a bot talks back.</summary>
public sealed class Persona
{
    public string Style { get; set; } = "";
    public int MaxWords { get; set; } = 18;
    public double ReplyChance { get; set; } = 1;
    /// <summary>higher answers first when several bots hear a shout</summary>
    public int Priority { get; set; }
    public List<string> Voices { get; set; } = new();
}

/// <summary>A bot that may hear a player's shout, as the client reports it.</summary>
public sealed class HearingBot
{
    public string ProfileId { get; set; }
    public string? Name { get; set; }
    public string? Role { get; set; }
    public string? Side { get; set; }
    public float Distance { get; set; }
    public bool Engaged { get; set; }
}

/// <summary>What to play for one voice clip.</summary>
public sealed class VoiceDecision
{
    public string Rule { get; set; }
    public string Voice { get; set; }
    public string Event { get; set; }
    public string Text { get; set; }
    public int Variant { get; set; }
    public bool ReplaceStock { get; set; }
    public float Volume { get; set; }
}
