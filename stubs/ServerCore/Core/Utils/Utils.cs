// Stand-in for CydeLia.Server.Core's utilities (called members only).
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Utils;

namespace CydeLia.Server.Core.Utils
{
    /// <summary>Reads JSON and JSON with comments (jsonc); MongoId values and keys are read as ids.</summary>
    [Injectable]
    public partial class JsonUtil
    {
        private static readonly JsonSerializerOptions ReadOptions = new()
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters = { new MongoIdConverter() }
        };

        private static readonly JsonSerializerOptions WriteOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new MongoIdConverter() }
        };

        private static readonly JsonSerializerOptions WriteIndentedOptions = new(WriteOptions) { WriteIndented = true };

        public T? Deserialize<T>(string? json) =>
            string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, ReadOptions);

        public string Serialize<T>(T? obj, bool indented = false) =>
            JsonSerializer.Serialize(obj, indented ? WriteIndentedOptions : WriteOptions);
    }

    /// <summary>Builds route answers (no member is called by the mods yet).</summary>
    [Injectable]
    public partial class HttpResponseUtil;

    [Injectable]
    public partial class TimeUtil
    {
        public int GetHoursAsSeconds(int hours) => hours * 3600;

        /// <summary>Seconds since 1970 (UTC).</summary>
        public long GetTimeStamp() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    [Injectable]
    public partial class HashUtil
    {
        /// <summary>A new numeric account id.</summary>
        public int GenerateAccountId() => RandomNumberGenerator.GetInt32(1_000_000, int.MaxValue);
    }
}

namespace CydeLia.Server.Core.Helpers.Server
{
    [Injectable]
    public partial class ModHelper(JsonUtil jsonUtil)
    {
        /// <summary>The folder the mod's DLL was loaded from (its data lies beside it).</summary>
        public string GetAbsolutePathToModFolder(Assembly modAssembly) =>
            Path.GetDirectoryName(Path.GetFullPath(modAssembly.Location))!;

        public T GetJsonDataFromFile<T>(string modPath, string relativePath) =>
            jsonUtil.Deserialize<T>(File.ReadAllText(Path.Combine(modPath, relativePath)))!;
    }
}

namespace CydeLia.Server.Core.Routers
{
    /// <summary>Serves image files by URL: a route is the URL without its extension.</summary>
    [Injectable]
    public partial class ImageRouter
    {
        private readonly Dictionary<string, string> _routes = new(StringComparer.OrdinalIgnoreCase);

        public void AddRoute(string key, string valueToAdd)
        {
            lock (_routes)
            {
                _routes[key] = valueToAdd;
            }
        }

        /// <summary>The file for a requested URL ("/files/x/y.jpg" matches the route "/files/x/y").</summary>
        public string? GetImagePath(string url)
        {
            var ext = Path.GetExtension(url);
            var key = ext.Length > 0 ? url[..^ext.Length] : url;
            lock (_routes)
            {
                return _routes.TryGetValue(key, out var path) || _routes.TryGetValue(url, out path) ? path : null;
            }
        }
    }
}
