namespace BotVoices.Server;

/// <summary>
/// Everything a reply generator is allowed to know.
/// </summary>
public sealed class DialogueContext
{
    /// <summary>persona id</summary>
    public string Persona;
    public string PersonaStyle;
    public int MaxWords;

    /// <summary>the player account the shout came from</summary>
    public string SpeakerName;
    public string SpeakerSide;
    public string BotName;
    /// <summary>assault, pmc, marksman...</summary>
    public string BotRole;
    public bool BotEngaged;
    public float DistanceMetres;
    public string Map;

    /// <summary>speech-to-text output for the player's shout</summary>
    public string Transcript;

    /// <summary>lines this bot has already said, so it doesn't repeat itself</summary>
    public List<string> PreviousLines = new();

    public string SystemPrompt()
    {
        return $"You are {BotName}, a {BotRole} in the extraction shooter Escape from Tarkov, on the map {Map}. " +
               $"Personality: {PersonaStyle}. " +
               "A player just shouted at you over the radio/proximity voice. Answer in character with trash talk. " +
               $"Reply with one or two short spoken sentences, at most {MaxWords} words, plain words only: " +
               "no quotes, no stage directions, no emojis, no hashtags. Never mention being an AI.";
    }

    public string UserPrompt()
    {
        var who = $"{SpeakerName} ({SpeakerSide})";
        var sb = new System.Text.StringBuilder();
        sb.Append($"{who} is {DistanceMetres:F0} m away");
        sb.Append(BotEngaged ? " and you are fighting them." : ".");

        if (PreviousLines.Count > 0)
        {
            sb.Append($" Your earlier lines: {string.Join(" | ", PreviousLines)}.");
        }

        sb.Append(string.IsNullOrWhiteSpace(Transcript)
            ? " You could not make out what they said."
            : $" They said: \"{Transcript.Trim()}\"");

        return sb.ToString();
    }
}
