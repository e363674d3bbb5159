// Stand-in for CydeLia.Server.Core's MongoId (called members only): a 24-hex-digit id,
// generated from the time, a per-process random part and a counter.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydeLia.Server.Core.Models.Common;

[JsonConverter(typeof(MongoIdConverter))]
public readonly partial struct MongoId : IEquatable<MongoId>
{
    private static readonly byte[] ProcessPart = RandomNumberGenerator.GetBytes(5);
    private static int _counter = RandomNumberGenerator.GetInt32(0, 0xFFFFFF);

    private readonly string? _value;

    /// <summary>A new, unique id.</summary>
    public MongoId()
    {
        Span<byte> bytes = stackalloc byte[12];
        var seconds = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        bytes[0] = (byte)(seconds >> 24);
        bytes[1] = (byte)(seconds >> 16);
        bytes[2] = (byte)(seconds >> 8);
        bytes[3] = (byte)seconds;
        ProcessPart.CopyTo(bytes[4..]);
        var count = Interlocked.Increment(ref _counter) & 0xFFFFFF;
        bytes[9] = (byte)(count >> 16);
        bytes[10] = (byte)(count >> 8);
        bytes[11] = (byte)count;
        _value = Convert.ToHexStringLower(bytes);
    }

    /// <summary>Parses an id; throws when the text is not 24 hex digits.</summary>
    public MongoId(string? id)
    {
        if (!IsValidMongoId(id))
        {
            throw new ArgumentException($"'{id}' is not a valid MongoId", nameof(id));
        }

        _value = id!.ToLowerInvariant();
    }

    public bool IsEmpty => _value == null;

    public static bool IsValidMongoId(string? id) => id is { Length: 24 } && id.All(Uri.IsHexDigit);

    public override string ToString() => _value ?? string.Empty;

    public bool Equals(MongoId other) => string.Equals(_value, other._value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is MongoId other && Equals(other);
    public override int GetHashCode() => _value == null ? 0 : StringComparer.Ordinal.GetHashCode(_value);
    public static bool operator ==(MongoId left, MongoId right) => left.Equals(right);
    public static bool operator !=(MongoId left, MongoId right) => !left.Equals(right);
}

/// <summary>Writes a MongoId as its string, as a value and as a dictionary key.</summary>
public sealed class MongoIdConverter : JsonConverter<MongoId>
{
    public override MongoId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Parse(reader.GetString());

    public override void Write(Utf8JsonWriter writer, MongoId value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());

    public override MongoId ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Parse(reader.GetString());

    public override void WriteAsPropertyName(Utf8JsonWriter writer, MongoId value, JsonSerializerOptions options) =>
        writer.WritePropertyName(value.ToString());

    private static MongoId Parse(string? text) => string.IsNullOrEmpty(text) ? default : new MongoId(text);
}
