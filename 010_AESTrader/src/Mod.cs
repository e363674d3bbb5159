/*
 * Registers three traders and their quest content when the mod loads. For each entry in Defs, it
 * reads the trader's base and assort JSON and routes its avatar image. It adds a one-to-two-hour
 * restock window and a ragfair config flag, puts the trader into the traders table with empty
 * quest assort groups, and queues locale transformers for its name strings. After that loop,
 * AesQuestLoader walks one folder per trader id under db/CustomQuests. It merges quests into the
 * templates, quest assort entries into traders already in the table, locale strings into every
 * language, and icon images into image routes. Running the loader after the loop lets its assort
 * merge find these three traders.
 */
using CydeLia.Common.Models.Logging;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.DI;
using CydeLia.Server.Core.Helpers.Server;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common.Tables;
using CydeLia.Server.Core.Models.Alderel.Config;
using CydeLia.Server.Core.Models.Alderel.Tables;
using CydeLia.Server.Core.Routers;
using CydeLia.Server.Core.Utils;
using System.Reflection;

namespace AES_Trader;

[Injectable(InjectionType.Singleton, int.MaxValue)]
public class AesQuestLoader(
    IAlderelLogger<AesQuestLoader> logger,
    JsonUtil jsonUtil,
    ImageRouter imageRouter,
    TradersTable traders,
    TemplateTable templates,
    LocaleTable locales)
{
    /// <summary>
    /// Each subdirectory's folder name is used as the trader id. A missing baseDir only logs a
    /// warning, so an install without custom quests still loads.
    /// </summary>
    public void Load(string baseDir)
    {
        if (!Directory.Exists(baseDir))
        {
            logger.Warning("AES: quest dir not found " + baseDir);
            return;
        }

        foreach (var traderDir in Directory.GetDirectories(baseDir))
        {
            var traderId = Path.GetFileName(traderDir);

            var questCount = 0;
            foreach (var f in JsonFiles(Path.Combine(traderDir, "Quests")))
            {
                // Every file maps quest ids to quests. A repeated id overwrites the earlier entry,
                // even one from another trader's folder, and still adds to questCount.
                var map = jsonUtil.Deserialize<Dictionary<MongoId, Quest>>(File.ReadAllText(f));
                if (map == null) continue;
                foreach (var (id, quest) in map) { templates.Quests[id] = quest; questCount++; }
            }

            var assortCount = 0;
            // Quest assorts are merged only into a trader already in the table. Quests, locales
            // and images for this folder load either way.
            if (traders.TryGetValue(new MongoId(traderId), out var traderTable))
            {
                foreach (var f in JsonFiles(Path.Combine(traderDir, "QuestAssort")))
                {
                    var groups = jsonUtil.Deserialize<Dictionary<string, Dictionary<MongoId, MongoId>>>(File.ReadAllText(f));
                    if (groups == null) continue;
                    foreach (var (group, entries) in groups)
                    {
                        // Groups other than Started, Success and Fail are created on demand. An
                        // item id already present in a group takes the quest id from the file.
                        if (!traderTable.QuestAssort.TryGetValue(group, out var target))
                            traderTable.QuestAssort[group] = target = new Dictionary<MongoId, MongoId>();
                        foreach (var (itemId, questId) in entries)
                        {
                            target[itemId] = questId;
                            assortCount++;
                        }
                    }
                }
            }
            else
            {
                logger.Warning("AES: trader " + traderId + " not in database, skipping quest assort");
            }

            LoadLocales(Path.Combine(traderDir, "Locales"));

            var imagesDir = Path.Combine(traderDir, "Images");
            if (Directory.Exists(imagesDir))
            {
                // The extension is lowered before matching, so ".PNG" counts. The route uses only
                // the file name without its extension, so "x.png" and "x.jpg" both target
                // "/files/quest/icon/x".
                foreach (var f in Directory.GetFiles(imagesDir)
                    .Where(f => ImageExt.Contains(Path.GetExtension(f).ToLowerInvariant())))
                {
                    imageRouter.AddRoute("/files/quest/icon/" + Path.GetFileNameWithoutExtension(f), f);
                }
            }
            logger.Info($"AES: trader {traderId}: {questCount} quests, {assortCount} quest assorts");
        }
    }

    /// <summary>
    /// Each file name without its extension is a language key, for example "fr.json" becomes "fr".
    /// Each global language gets its own entries, or else the fallback. The fallback is "en" if
    /// present, otherwise the first file loaded. Keys are written over the base data when the lazy
    /// locale is transformed, not now.
    /// </summary>
    private void LoadLocales(string dir)
    {
        if (!Directory.Exists(dir)) return;
        var all = new Dictionary<string, Dictionary<string, string>>();
        foreach (var f in JsonFiles(dir))
        {
            var entries = jsonUtil.Deserialize<Dictionary<string, string>>(File.ReadAllText(f));
            if (entries != null) all[Path.GetFileNameWithoutExtension(f)] = entries;
        }
        // With no readable files, nothing is registered. This check also keeps First() from
        // running on an empty dictionary.
        if (all.Count == 0) return;
        var fallback = all.GetValueOrDefault("en") ?? all.Values.First();
        foreach (var (lang, lazy) in locales.Global)
        {
            var entries = all.GetValueOrDefault(lang, fallback);
            lazy.AddTransformer(data =>
            {
                if (data != null) foreach (var (k, v) in entries) data[k] = v;
                return data;
            });
        }
    }

    private static readonly string[] ImageExt = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    /// <summary>
    /// A missing directory yields an empty sequence, so callers need no existence check. Both .json
    /// and .jsonc match in any letter case.
    /// </summary>
    private static IEnumerable<string> JsonFiles(string dir) =>
    Directory.Exists(dir)
        ? Directory.GetFiles(dir).Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                                          || f.EndsWith(".jsonc", StringComparison.OrdinalIgnoreCase))
        : [];
}

[Injectable(InjectionType.Singleton, int.MaxValue, TypePriority = 300001)]
public class AesTraders(
    IAlderelLogger<AesTraders> logger,
    ModHelper modHelper,
    ImageRouter imageRouter,
    TimeUtil timeUtil,
    TradersTable traders,
    LocaleTable locales,
    TraderConfig traderConfig,
    RagfairConfig ragfairConfig,
    AesQuestLoader questLoader) : IOnLoad
{
    /// <summary>
    /// Dir picks the db file prefix. Name picks the avatar image and is the FirstName string.
    /// Description goes into every language.
    /// </summary>
    private static readonly (string Dir, string Name, string Description)[] Defs =
    [
        ("anastasia", "Anastasia", "A Russian girl that provides the best weapons accessories in Tarkov. She doesn't care if you're BEAR or USEC."),
        ("evelyn", "Evelyn", "A trained American soldier who leads a small USEC group and seeks to join the High Command at the Military Base."),
        ("svetlana", "Svetlana", "A trained Bear that supervises the entrances and exits of one of the hundreds of Bear centers in Tarkov."),
    ];

    public Task OnLoadAsync(CancellationToken cancellationToken)
    {
        var modDir = modHelper.GetAbsolutePathToModFolder(Assembly.GetExecutingAssembly());

        foreach (var (dir, name, description) in Defs)
        {
            // For ("anastasia", "Anastasia", …) this reads db/anastasiaBase.json and
            // db/anastasiaAssort.json, and the image path is db/Anastasia.jpg.
            var baseJson = modHelper.GetJsonDataFromFile<TraderBase>(modDir, "db/" + dir + "Base.json");
            var assort = modHelper.GetJsonDataFromFile<TraderAssort>(modDir, "db/" + dir + "Assort.json");
            var imagePath = Path.Combine(modDir, "db/" + name + ".jpg");

            // The route is the base's Avatar with every ".jpg" removed, so "…/a.jpg" is served at
            // "…/a".
            imageRouter.AddRoute(baseJson.Avatar.Replace(".jpg", ""), imagePath);

            traderConfig.UpdateTime.Add(new UpdateTime
            {
                TraderId = baseJson.Id,
                Seconds = new MinMax<int>(timeUtil.GetHoursAsSeconds(1), timeUtil.GetHoursAsSeconds(2))
            });

            // TryAdd keeps any flag already set for this id.
            ragfairConfig.Traders.TryAdd(baseJson.Id, true);

            // If the id already exists, TryAdd keeps the existing trader. The restock window and
            // locale strings above and below are still added.
            traders.TryAdd(baseJson.Id, new Trader
            {
                Base = baseJson,
                Assort = assort,
                QuestAssort = new Dictionary<string, Dictionary<MongoId, MongoId>>
                {
                    ["Started"] = [],
                    ["Success"] = [],
                    ["Fail"] = []
                },
                Dialogue = []
            });

            AddTraderLocales(baseJson, name, description);
            logger.Info($"AES: added trader {name} ({baseJson.Id}) with {assort.Items?.Count ?? 0} assort items");
        }

        questLoader.Load(Path.Combine(modDir, "db", "CustomQuests"));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Name, Nickname and Location fall back to the Defs name or an empty string. The same five
    /// "&lt;id&gt; Field" keys are written into every language.
    /// </summary>
    private void AddTraderLocales(TraderBase baseJson, string firstName, string description)
    {
        var id = baseJson.Id.ToString();
        var fullName = baseJson.Name ?? firstName;
        var nickName = baseJson.Nickname ?? firstName;
        var location = baseJson.Location ?? "";

        foreach (var (_, lazy) in locales.Global)
        {
            lazy.AddTransformer(data =>
            {
                if (data == null) return data;
                data[id + " FullName"] = fullName;
                data[id + " FirstName"] = firstName;
                data[id + " Nickname"] = nickName;
                data[id + " Location"] = location;
                data[id + " Description"] = description;
                return data;
            });
        }
    }
}
