using System.Text.Json.Serialization;
using CydeLia.Server.Core.Models.Utils;

namespace BotVoices.Server;

// The JSON POST body carrier: { "json": "<a BotVoices.Shared request as a JSON string>" }.
public sealed record PayloadRequestData : IRequestData
{
    [JsonPropertyName("json")]
    public string? Json { get; set; }
}
