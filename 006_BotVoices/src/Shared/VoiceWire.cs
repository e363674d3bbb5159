namespace BotVoices.Shared;

/// <summary>
/// Voice line request/response of /line endpoints. Shared so the contract can't drift.
/// </summary>
public sealed class LineRequest
{
    public string? Voice { get; set; }
    public string? Text { get; set; }
    public int Variant { get; set; }
}

public sealed class LineResponse
{
    public string? Status { get; set; }
    public string? Message { get; set; }
    public int RetryMs { get; set; }
    public int SampleRate { get; set; }
    public string? Pcm16 { get; set; }
}
