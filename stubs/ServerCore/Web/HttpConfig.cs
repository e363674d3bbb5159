// Stand-in for CydeLia.Server.Core's config server and http.json (called members only): configs are
// read from <data>/configs/<name>.json (HttpConfig → http.json) when first asked for, else from the copy shipped beside the server.
using System.Collections.Concurrent;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.Utils;
using CydeLia.Server.StandIn;

namespace CydeLia.Server.Core.Servers
{
    [Injectable]
    public partial class ConfigServer(ServerSettings settings, JsonUtil jsonUtil)
    {
        private readonly ConcurrentDictionary<Type, object> _configs = new();

        public T GetConfig<T>() where T : class, new() =>
            (T)_configs.GetOrAdd(typeof(T), type =>
            {
                var name = type.Name.EndsWith("Config", StringComparison.Ordinal) ? type.Name[..^"Config".Length] : type.Name;
                var path = new[] { settings.DataDirectory, AppContext.BaseDirectory }
                    .Select(dir => Path.Combine(dir, "configs", name.ToLowerInvariant() + ".json"))
                    .FirstOrDefault(File.Exists);
                return (path != null ? jsonUtil.Deserialize<T>(File.ReadAllText(path)) : null) ?? new T();
            });
    }
}

namespace CydeLia.Server.Core.Models.Alderel.Config
{
    public partial class HttpConfig
    {
        public WebAuthenticationConfig? WebAuthenticationConfig { get; set; }
    }

    /// <summary>Who may sign in to the server's web UI.</summary>
    public partial class WebAuthenticationConfig
    {
        /// <summary>When false, the default user may only sign in from this machine.</summary>
        public bool AllowDefaultUserFromAnyIp { get; set; }
        public WebUser? DefaultUser { get; set; }
    }

    public partial class WebUser
    {
        public string? Username { get; set; }
        public string? Password { get; set; }
    }
}
