using System.Reflection;
using System.Threading.Tasks;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.DI;
using CydeLia.Server.Core.Helpers.Server;
using CydeLia.Server.Core.Models.Alderel.Mod;
using Range = SemanticVersioning.Range;
using Version = SemanticVersioning.Version;

namespace BotVoices.Server;

/// <summary>Mod metadata consumed by the ALDEREL DI loader.</summary>
public sealed class BotVoicesMetadata : IModMetadata
{
    public string ModGuid { get; init; } = "lab.botvoices";
    public string Name { get; init; } = "BotVoices";
    public string Author { get; init; } = "lab";
    public Version Version { get; init; } = new("0.1.0");
    public Range AlderelVersion { get; init; } = new(">=5.0.0-0");
    public string License { get; init; } = "MIT";
    public List<string>? Contributors { get; init; }
    public List<string>? Incompatibilities { get; init; }
    public Dictionary<string, Range>? ModDependencies { get; init; }
    public string? Url { get; init; }
    public bool HasPrepatcher { get; init; }
}

/// <summary>
/// Resolves the real mod folder via the server's ModHelper (correct for any install
/// name) and hands it to the plain service that does the actual work.
/// </summary>
[Injectable(InjectionType.Singleton, int.MaxValue)]
public sealed class BotVoicesHost
{
    public BotVoicesService Service { get; }

    public BotVoicesHost(ModHelper modHelper, CydeLia.Common.Models.Logging.IAlderelLogger<BotVoicesHost> logger)
    {
        var modDir = modHelper.GetAbsolutePathToModFolder(Assembly.GetExecutingAssembly());
        Service = new BotVoicesService(modDir,
            m => logger.Info("[BotVoices] " + m),
            m => logger.Warning("[BotVoices] " + m),
            m => logger.Error("[BotVoices] " + m));
    }
}

/// <summary>Starts the service after all mods have finished loading.</summary>
[Injectable(InjectionType.Scoped, int.MaxValue, TypePriority = 1000002)]
public sealed class BotVoicesLoad : IOnLoad
{
    private readonly BotVoicesHost _host;

    public BotVoicesLoad(BotVoicesHost host) => _host = host;

    public Task OnLoadAsync(CancellationToken cancellationToken)
    {
        _host.Service.Start();
        return Task.CompletedTask;
    }
}
