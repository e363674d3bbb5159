/*
 * Tests the AESTrader mod in two ways. OnLoad runs inside a full test server and is checked
 * through its tables, configs and HTTP routes. The quest loader is resolved from a bare dependency
 * injection container and fed a temporary folder of JSON and JSONC files, so that test needs no
 * running server, only the mod's injectables and the core tables.
 */
using System.Reflection;
using CydeLia.Server.Core.Models.Alderel.Config;
using CydeLia.Server.Core.Models.Alderel.Tables;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common.Tables;
using CydeLia.Server.StandIn;
using Microsoft.Extensions.DependencyInjection;

namespace ServerMods.Tests;

public class AesTraderTests
{
    /// <summary>
    /// The mod's folder inside the test mods directory; its db images are compared with the served
    /// avatars.
    /// </summary>
    private static readonly string ModDir = Path.Combine(TestServer.ModsDirectory, "AESTrader");

    [Fact]
    public async Task OnLoad_AddsTheThreeTradersAndTheirQuests()
    {
        await using var server = await TestServer.StartAsync();
        var traders = server.Get<TradersTable>();
        var en = server.Get<LocaleTable>().Global["en"].Value!;

        foreach (var name in new[] { "Anastasia", "Evelyn", "Svetlana" })
        {
            // Each trader is found by its English FirstName locale entry, and Single fails if no
            // trader or several match.
            var trader = traders.Values.Single(t => en.GetValueOrDefault(t.Base!.Id + " FirstName") == name);
            var id = trader.Base!.Id;
            Assert.NotEmpty(trader.Assort!.Items!);
            // The restock time must be set to between 3600 and 7200 seconds, and the trader must
            // be enabled on the ragfair.
            Assert.Contains(server.Get<TraderConfig>().UpdateTime, u => u.TraderId == id && u.Seconds == new MinMax<int>(3600, 7200));
            Assert.True(server.Get<RagfairConfig>().Traders[id]);
            // The avatar route must serve the mod's image file byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(ModDir, "db", name + ".jpg")), await server.Http.GetByteArrayAsync(trader.Base.Avatar));

            // Quests belong to the trader through the traderId field kept in their extension data.
            var quests = server.Get<TemplateTable>().Quests.Values.Where(q => q.ExtensionData?.GetValueOrDefault("traderId").ToString() == id.ToString()).ToList();
            Assert.NotEmpty(quests);
            Assert.All(quests, q => Assert.True(en.ContainsKey(q.Id + " name")));
            // At least one Success quest-assort entry must link an item of the trader's assort to
            // one of its quests.
            Assert.Contains(trader.QuestAssort["Success"], a => trader.Assort.Items!.Any(i => i.Id == a.Key) && quests.Any(q => q.Id == a.Value));
            var icon = quests[0].ExtensionData!["image"].GetString()!;
            Assert.Equal(System.Net.HttpStatusCode.OK, (await server.Http.GetAsync(icon)).StatusCode);
        }
    }

    [Fact]
    public void QuestLoader_ReadsJsonAndJsoncFiles()
    {
        var mod = ModLoader.LoadMods(TestServer.ModsDirectory).Single(m => m.Directory == ModDir);
        var services = new ServiceCollection();
        // Only settings and the core and mod injectables are registered, so the loader runs
        // without a server.
        services.AddSingleton(new ServerSettings { DataDirectory = Path.GetTempPath() });
        ModLoader.RegisterInjectables(services, [typeof(ServerSettings).Assembly, .. mod.Assemblies]);
        using var provider = services.BuildServiceProvider();
        var traderId = new MongoId();
        // The trader must already exist with an empty Success map for the quest assort to be
        // loaded into.
        provider.GetRequiredService<TradersTable>()[traderId] = new Trader { QuestAssort = new() { ["Success"] = [] } };
        var dir = Directory.CreateTempSubdirectory("quests-").FullName;
        // The loader reads a folder per trader id, holding Quests, QuestAssort and Locales
        // subfolders.
        var traderDir = Path.Combine(dir, traderId.ToString());
        Directory.CreateDirectory(Path.Combine(traderDir, "Quests"));
        Directory.CreateDirectory(Path.Combine(traderDir, "QuestAssort"));
        Directory.CreateDirectory(Path.Combine(traderDir, "Locales"));
        var (q1, q2, item) = (new MongoId(), new MongoId(), new MongoId());
        File.WriteAllText(Path.Combine(traderDir, "Quests", "a.json"), $$"""{ "{{q1}}": { "_id": "{{q1}}", "name": "{{q1}} name" } }""");
        // Line and block comments and trailing commas must all be accepted in .jsonc files.
        File.WriteAllText(Path.Combine(traderDir, "Quests", "b.jsonc"), $$"""
            // a quest file with comments
            { "{{q2}}": { "_id": "{{q2}}", /* inline */ "name": "{{q2}} name", }, }
            """);
        File.WriteAllText(Path.Combine(traderDir, "QuestAssort", "qa.jsonc"), $$"""
            { "Success": { "{{item}}": "{{q2}}" } // unlocked by q2
            }
            """);
        File.WriteAllText(Path.Combine(traderDir, "Locales", "en.jsonc"), $$"""{ "{{q2}} name": "Second" /* jsonc */ }""");
        // A file with another extension must be skipped, since the load may not throw and only the
        // two quests may result.
        File.WriteAllText(Path.Combine(traderDir, "Quests", "notes.txt"), "not json");

        // The loader type is found by name, and its Load method is called through reflection with
        // the root folder.
        var loader = provider.GetRequiredService(mod.Assemblies.SelectMany(a => a.GetTypes()).Single(t => t.Name == "AesQuestLoader"));
        loader.GetType().GetMethod("Load")!.Invoke(loader, [dir]);

        var quests = provider.GetRequiredService<TemplateTable>().Quests;
        // The keys are sorted by their string form so that the dictionary's order does not matter.
        Assert.Equal([q1, q2], quests.Keys.Order(Comparer<MongoId>.Create((a, b) => string.CompareOrdinal(a.ToString(), b.ToString()))));
        Assert.Equal(q2, provider.GetRequiredService<TradersTable>()[traderId].QuestAssort["Success"][item]);
        Assert.Equal("Second", provider.GetRequiredService<LocaleTable>().Global["en"].Value![q2 + " name"]);
        Directory.Delete(dir, true);
    }
}
