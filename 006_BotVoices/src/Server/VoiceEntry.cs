/*
 * A mutable per-voice record: only State has an initial value, "new", and every other field starts
 * at its type's default.
 */
namespace BotVoices.Server;

public sealed class VoiceEntry
{
    public string Name;
    public string Source;
    public string Fingerprint;
    public string CleanNpy;
    public double Seconds;
    public string? Error;
    public byte[]? EmbeddingNpy;
    public int[][]? ReferenceCodes;
    public string Mode;
    public string State = "new";
}
