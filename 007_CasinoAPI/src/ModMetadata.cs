/*
 * Supplies the identity and compatibility data the server reads for this mod. Every property has a
 * default, so an instance created without an initializer is complete.
 */
using CydeLia.Server.Core.Models.Alderel.Mod;
using SemanticVersioning;

namespace CasinoAPI;

public sealed class ModMetadata : IModMetadata
{
    public string ModGuid { get; init; } = "com.quavizo.casinoapi";
    public string Name { get; init; } = "Casino API";
    public string Author { get; init; } = "QuaviZo";
    public List<string> Contributors { get; init; } = new();
    public SemanticVersioning.Version Version { get; init; } = new SemanticVersioning.Version("1.0.0");
    /// <summary>
    /// A tilde range: it accepts 5.0.x releases, that is at least 5.0.0 and below 5.1.0.
    /// </summary>
    public SemanticVersioning.Range AlderelVersion { get; init; } = new SemanticVersioning.Range("~5.0.0");
    public bool HasPrepatcher { get; init; } = false;
    public List<string> Incompatibilities { get; init; } = new();  // Empty list instead of null
    public Dictionary<string, SemanticVersioning.Range> ModDependencies { get; init; } = new();  // Empty dictionary instead of null
    public string Url { get; init; } = "";
    public string License { get; init; } = "MIT";
}
