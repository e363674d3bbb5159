// Stand-in for CydeLia.Server.Core's database tables (called members only): in-memory
// tables that start from the data folder (database/locales/global/<lang>.json) and hold what the mods add.
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common.Tables;
using CydeLia.Server.Core.Utils;
using CydeLia.Server.StandIn;

namespace CydeLia.Server.Core.Models.Alderel.Tables
{
    [Injectable]
    public partial class TradersTable : Dictionary<MongoId, Trader>;

    [Injectable]
    public partial class TemplateTable
    {
        public Dictionary<MongoId, Quest> Quests { get; set; } = [];
    }

    [Injectable]
    public partial class LocaleTable
    {
        /// <summary>Language → its global strings, read when first asked for.</summary>
        public Dictionary<string, LazyLoad<Dictionary<string, string>>> Global { get; } = [];

        public LocaleTable(ServerSettings settings, JsonUtil jsonUtil)
        {
            var dir = Path.Combine(settings.DataDirectory, "database", "locales", "global");
            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    Global[Path.GetFileNameWithoutExtension(file)] = new LazyLoad<Dictionary<string, string>>(
                        () => jsonUtil.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? []);
                }
            }

            if (Global.Count == 0)
            {
                Global["en"] = new LazyLoad<Dictionary<string, string>>(() => []);
            }
        }
    }
}

namespace CydeLia.Server.Core.Utils
{
    /// <summary>A value made on first use; transformers run over it once it is made.</summary>
    public partial class LazyLoad<T>(Func<T> factory)
    {
        private readonly List<Func<T?, T?>> _transformers = [];
        private bool _loaded;
        private T? _value;

        public T? Value
        {
            get
            {
                lock (_transformers)
                {
                    if (!_loaded)
                    {
                        _value = factory();
                        foreach (var transformer in _transformers)
                        {
                            _value = transformer(_value);
                        }

                        _loaded = true;
                    }

                    return _value;
                }
            }
        }

        public void AddTransformer(Func<T?, T?> transformer)
        {
            lock (_transformers)
            {
                _transformers.Add(transformer);
                if (_loaded)
                {
                    _value = transformer(_value);
                }
            }
        }
    }
}
