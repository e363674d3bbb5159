/*
 * Binds the lowercase JSON fields voice, text and variant for the line route; a missing variant
 * stays 0.
 */
using System.Text.Json.Serialization;
using CydeLia.Server.Core.Models.Utils;

namespace BotVoices.Server;

// The body for the low-level /botvoices/line endpoint.
public sealed record LineRequestData : IRequestData
{
    [JsonPropertyName("voice")]
    public string? Voice { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("variant")]
    public int Variant { get; set; }
}
