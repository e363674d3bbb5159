/*
 * Describes the mod to the host loader: required GUID, name, author, version and supported host
 * version range, plus optional contributors, incompatibilities, dependency version ranges, link
 * and license, and whether it ships a prepatcher.
 */
using CydeLia.Server.Core.Models.Alderel.Mod;
using Range = SemanticVersioning.Range;
using Version = SemanticVersioning.Version;

namespace AES_Trader;

public sealed class ModMetadata : IModMetadata
{
    public required string ModGuid { get; init; }
    public required string Name { get; init; }
    public required string Author { get; init; }
    public List<string>? Contributors { get; init; }
    public required Version Version { get; init; }
    public required Range AlderelVersion { get; init; }
    public bool HasPrepatcher { get; init; }
    public List<string>? Incompatibilities { get; init; }
    public Dictionary<string, Range>? ModDependencies { get; init; }
    public string? Url { get; init; }
    public string? License { get; init; }
}
