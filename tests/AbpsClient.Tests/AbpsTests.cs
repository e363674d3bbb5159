using BepInEx;
using EFT;
using GameHost;
using JsonType;
using UnityEngine;
using Xunit;

namespace AbpsClient.Tests;

// Loads the plug-in once with its default settings.
public sealed class PluginFixture
{
    public PluginFixture()
    {
        Paths.SetGameRoot(Directory.CreateTempSubdirectory("abps").FullName);
        Assert.Single(Chainloader.Load(new[] { typeof(AbpsPlugin).Assembly }, (_, _) => { }));
    }
}

public class AbpsTests : IClassFixture<PluginFixture>
{
    private static LocationSettings WavesAlwaysOn(string id) => new()
    {
        Id = id, BotStart = 0, BotStop = 3600, BotSpawnTimeOnMin = 1000, BotSpawnTimeOnMax = 1000, BotSpawnCountStep = 1, BotSpawnPeriodCheck = 15
    };

    private static RaidScene Raid(string location, int maxBots = 30)
    {
        var raid = RaidScene.Load(location, "abps-" + location, EPlayerSide.Usec, maxBots, WavesAlwaysOn(location));
        raid.Start();
        Chainloader.Frame(0.1f);
        return raid;
    }

    [Fact]
    public void Caps_bots_rejects_close_spawns_and_paces_scav_waves()
    {
        var raid = Raid("bigmap");
        try
        {
            var bc = raid.BotsController;
            Assert.Equal((23, 23, 23), (bc._maxCount, bc.BotSpawner.MaxBots, bc.ZonesLeaveController.MaxBots));
            Assert.False(raid.IsValidSpawn(WildSpawnType.pmcBEAR, new Vector3(50, 0, 0)));
            Assert.True(raid.IsValidSpawn(WildSpawnType.pmcUSEC, new Vector3(0, 0, 150)));
            Assert.False(raid.IsValidSpawn(WildSpawnType.assault, new Vector3(30, 0, 0)));
            Assert.True(raid.IsValidSpawn(WildSpawnType.assault, new Vector3(60, 0, 0)));

            Chainloader.Run(18f, false, null, 0.5f);

            Assert.False(raid.Scenario.Enabled);
            var open = RaidScene.Zones.Where(z => !z.Snipe).Select(z => z.Name).ToList();
            Assert.Equal(3, bc.ActivatedWaves.Count);
            Assert.All(bc.ActivatedWaves, w =>
            {
                Assert.Equal((1, EPlayerSide.Savage, WildSpawnType.assault), (w.BotsCount, w.Side, w.WildSpawnType));
                Assert.Contains(w.SpawnAreaName, open);
            });
        }
        finally { raid.Unload(); }
    }

    [Theory]
    [InlineData("Factory4_Night", 13)]
    [InlineData("develop", 30)] // not an ABPS map: the game's own cap stays
    public void Each_map_gets_its_configured_bot_cap(string location, int cap)
    {
        var raid = Raid(location);
        raid.Unload();
        Assert.Equal(cap, raid.BotsController._maxCount);
    }

    [Theory]
    [InlineData("bigmap", WildSpawnType.pmcBEAR, "human", 99, false)] // PMC distance (Customs 100 m)
    [InlineData("bigmap", WildSpawnType.pmcBEAR, "human", 101, true)]
    [InlineData("bigmap", WildSpawnType.assault, "human", 44, false)] // scav distance (Customs 45 m)
    [InlineData("bigmap", WildSpawnType.assault, "human", 46, true)]
    [InlineData("bigmap", WildSpawnType.pmcUSEC, "scav", 49, false)] // PMC near scav or boss: 50 m
    [InlineData("bigmap", WildSpawnType.pmcUSEC, "boss", 51, true)]
    [InlineData("bigmap", WildSpawnType.assaultGroup, "scav", 39, false)] // scav near scav: 40 m
    [InlineData("bigmap", WildSpawnType.assault, "scav", 41, true)]
    [InlineData("bigmap", WildSpawnType.assault, "boss", 5, true)] // scavs ignore bosses
    [InlineData("bigmap", WildSpawnType.pmcBEAR, "marksman", 5, true)] // snipers count for nobody
    [InlineData("factory4_day", WildSpawnType.pmcBEAR, "scav", 19, false)] // small maps: 20 m
    [InlineData("factory4_day", WildSpawnType.pmcBEAR, "scav", 21, true)]
    [InlineData("labyrinth", WildSpawnType.assault, "human", 19, false)] // no scav setting: 20 m
    [InlineData("labyrinth", WildSpawnType.assault, "human", 21, true)]
    [InlineData("bigmap", WildSpawnType.bossKilla, "human", 1, true)] // only PMCs and scavs are checked
    [InlineData("develop", WildSpawnType.pmcBEAR, "human", 1, true)] // unknown map
    public void Spawn_points_too_close_to_players_are_rejected(string location, WildSpawnType role, string near, float distance, bool valid)
    {
        var raid = RaidScene.Load(location, "spawn-" + location);
        try
        {
            if (near != "human")
            {
                raid.Main.Position = new Vector3(5000, 0, 0);
                var type = near == "scav" ? WildSpawnType.assault : near == "boss" ? WildSpawnType.bossKilla : WildSpawnType.marksman;
                raid.AddPlayer("near-" + near, near, EPlayerSide.Savage, type, true, Vector3.zero);
            }
            Chainloader.Frame(0.1f);
            Assert.Equal(valid, raid.IsValidSpawn(role, new Vector3(0, 0, distance)));
        }
        finally { raid.Unload(); }
    }

    [Fact]
    public void Waves_stop_at_the_soft_cap_and_fill_open_zones_up_to_the_zone_cap()
    {
        AbpsPlugin.MaxBots["Customs"].Value = 6;
        var raid = Raid("bigmap");
        try
        {
            Chainloader.Run(60f, false, null, 0.5f);
            var waves = raid.BotsController.ActivatedWaves;
            // cap 6 less the soft cap of 3
            Assert.Equal(3, waves.Count);
            Assert.All(waves.GroupBy(w => w.SpawnAreaName), g => Assert.InRange(g.Count(), 1, AbpsPlugin.ZoneCap.Value));
            Assert.DoesNotContain(waves, w => w.SpawnAreaName is "ZoneSnipeTower" or "");

            AbpsPlugin.ZoneCap.Value = 1;
            var fullest = raid.BotsController.BotSpawner._allBotZones.OrderByDescending(z => raid.BotsController.Bots.GetListByZone(z).Count).First();
            raid.BotsController.Bots.GetListByZone(fullest)[0]
                .OnBeenKilledByAggressor(raid.Main, null, EBodyPart.Head, EDamageType.Bullet);
            Chainloader.Run(20f, false, null, 0.5f);
            // every open zone still holds a scav: the wave goes out without a zone
            Assert.Equal("", waves[^1].SpawnAreaName);
        }
        finally
        {
            raid.Unload();
            AbpsPlugin.MaxBots["Customs"].Value = 23;
            AbpsPlugin.ZoneCap.Value = 2;
        }
    }

    [Fact]
    public void Waves_stop_at_the_per_player_limit()
    {
        var raid = Raid("bigmap");
        try
        {
            raid.BotsController.BotLocationModifier.NonWaveSpawnBotsLimitPerPlayerPvE = 2;
            Chainloader.Run(60f, false, null, 0.5f);
            Assert.Equal(2, raid.BotsController.ActivatedWaves.Count);
        }
        finally { raid.Unload(); }
    }
}
