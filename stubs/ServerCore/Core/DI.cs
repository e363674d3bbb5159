// Stand-in for CydeLia.Server.Core.DI (called members only): load hooks and static routes.
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Utils;
using CydeLia.Server.Core.Utils;

namespace CydeLia.Server.Core.DI;

/// <summary>Run once at start, after the container is built, in TypePriority order.</summary>
public partial interface IOnLoad
{
    Task OnLoadAsync(CancellationToken cancellationToken);
}

/// <summary>A set of routes answered by exact URL; the server dispatches each POST to the route with that URL.</summary>
public abstract partial class StaticRouter(JsonUtil jsonUtil, List<RouteAction> routes)
{
    public bool CanHandle(string url) => routes.Any(r => r.Url == url);

    /// <summary>Reads the body into the route's request type and runs it; null when no route has the URL.</summary>
    public async ValueTask<string?> HandleAsync(string url, string? body, MongoId sessionId, string output, CancellationToken cancellationToken)
    {
        var route = routes.FirstOrDefault(r => r.Url == url);
        return route == null ? null : await route.HandleAsync(jsonUtil, url, body, sessionId, output, cancellationToken);
    }
}

public abstract partial class RouteAction(string url)
{
    public string Url { get; } = url;

    public abstract ValueTask<string> HandleAsync(JsonUtil jsonUtil, string url, string? body, MongoId sessionId, string output, CancellationToken cancellationToken);
}

public partial class RouteAction<T>(string url, Func<string, T, MongoId, string, CancellationToken, ValueTask<string>> action)
    : RouteAction(url) where T : IRequestData
{
    public override ValueTask<string> HandleAsync(JsonUtil jsonUtil, string url, string? body, MongoId sessionId, string output, CancellationToken cancellationToken) =>
        action(url, jsonUtil.Deserialize<T>(body)!, sessionId, output, cancellationToken);
}
