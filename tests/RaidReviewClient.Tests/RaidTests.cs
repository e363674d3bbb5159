/*
 * Plays raids in the host's simulated game through the loaded plug-in and checks the frames the
 * receiver got for them. Each test uses its own main profile id, because all tests share one
 * receiver and Session selects frames by that id. Most tests load a scene, start it, wait until
 * the plug-in records, and advance time with Chainloader.Run. They then end and unload the raid
 * and read the session's frames.
 */
using System.Text.Json;
using EFT;
using EFT.InventoryLogic;
using GameHost;
using UnityEngine;
using Xunit;

namespace RaidReviewClient.Tests;

public class RaidTests : IClassFixture<RaidFixture>
{
    private readonly RaidFixture _fx;
    public RaidTests(RaidFixture fx) => _fx = fx;

    /// <summary>
    /// Reads a string property; a missing property throws, which fails the test.
    /// </summary>
    private static string S(JsonElement e, string name) => e.GetProperty(name).GetString();

    // Frames until the tracker has seen the raid start (its sampling tick may lag the world).
    private static void UntilRecording()
    {
        // Steps at most 300 frames of 0.01 s each, three seconds of game time, before failing.
        for (int i = 0; i < 300 && !Raid.InRaid; i++) Chainloader.Frame(0.01f);
        Assert.True(Raid.InRaid);
    }

    [Fact]
    public void Example_raid_reaches_the_receiver_with_every_event()
    {
        // The scripted example raid for job-pmc, on bigmap, covers the frame types checked below.
        ExampleRaid.Play("job-pmc", false, _ => { });
        var frames = _fx.Session("job-pmc");

        // The receiver's first line is the connection notice, which belongs to no session.
        Assert.Equal("WS_CONNECTED", RaidFixture.Parse(_fx.Lines.First()).Action);
        Assert.Equal("START", frames[0].Action);
        Assert.Equal("bigmap", S(frames[0].Payload, "location"));
        Assert.Equal("PMC", S(frames[0].Payload, "type"));
        Assert.Equal("END", frames[^1].Action);
        Assert.Equal("Survived", S(frames[^1].Payload, "exitStatus"));
        Assert.Equal("Gate 3", S(frames[^1].Payload, "exitName"));

        // ToDictionary throws on a repeated profile id, so each player must be announced once in
        // the session.
        var players = frames.Where(f => f.Action == "PLAYER").ToDictionary(f => S(f.Payload, "profileId"), f => f.Payload);
        Assert.Equal("HUMAN", S(players["job-pmc"], "type"));
        Assert.Equal(42, players["job-pmc"].GetProperty("level").GetInt32());
        // Types join role and category with a bar, and a SAIN difficulty is reported for the bot.
        Assert.Equal("KILLA|BOSS", S(players["boss-killa"], "type"));
        Assert.Equal("hard", S(players["boss-killa"], "mod_SAIN_difficulty"));
        Assert.Contains(frames, f => f.Action == "POSITION" && S(f.Payload, "profileId") == "pmc-bot-1" && S(f.Payload, "decision") == "Patrol");

        var kill = Assert.Single(frames, f => f.Action == "KILL").Payload;
        Assert.Equal(("job-pmc", "scav-1", "M4A1", "Head", "Bullet"),
            (S(kill, "profileId"), S(kill, "killedId"), S(kill, "weapon"), S(kill, "bodyPart"), S(kill, "type")));
        Assert.Equal(12.17f, kill.GetProperty("distance").GetSingle(), 0.01f);
        // positionKilled is JSON text inside the payload, so it is parsed a second time; its x is
        // 12.
        Assert.Equal(12, JsonDocument.Parse(S(kill, "positionKilled")).RootElement.GetProperty("x").GetSingle());

        var shot = Assert.Single(frames, f => f.Action == "BALLISTIC").Payload;
        Assert.Equal(("job-pmc", "M4A1", "scav-1"), (S(shot, "profileId"), S(shot, "weaponName"), S(shot, "hitPlayerId")));

        var loot = Assert.Single(frames, f => f.Action == "LOOT").Payload;
        Assert.Equal(("Salewa", "LOOT"), (S(loot, "itemName"), S(loot, "type")));
        Assert.True(loot.GetProperty("added").GetBoolean());

        // A single LOOSE_LOOT frame lists the loose items in order, the last two inside a
        // container.
        var loose = Assert.Single(frames, f => f.Action == "LOOSE_LOOT").Payload.GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(new[] { "Salewa", "Bolts", "Tushonka", "Matches" }, loose.Select(i => S(i, "itemName")));
        Assert.All(loose.Skip(2), i => Assert.Equal("Duffle bag", S(i, "containerName")));

        var inventory = frames.Where(f => f.Action == "PLAYER_INVENTORY").Select(f => S(f.Payload, "profileId"));
        // The other players' inventories arrive in this order.
        Assert.Equal(new[] { "pmc-bot-1", "scav-1", "boss-killa" }, inventory.Take(3));
    }

    [Fact]
    public void Frames_sent_before_the_receiver_runs_wait_and_arrive_in_order()
    {
        // The offline raid from the fixture, sent while no receiver was running.
        var frames = _fx.Session("offline");
        // The plug-in logged that the server was unavailable and that it retries every 5 s; the
        // frames still arrived in order after the connection notice.
        Assert.Contains(_fx.Log, l => l.Contains("unavailable") && l.Contains("retrying every 5 s"));
        Assert.Equal("WS_CONNECTED", RaidFixture.Parse(_fx.Lines.First()).Action);
        Assert.Equal("START", frames[0].Action);
        Assert.Equal("END", frames[^1].Action);
        Assert.Equal("Killed", S(frames[^1].Payload, "exitStatus"));
        // Ending with a null exit name is reported as UNKNOWN.
        Assert.Equal("UNKNOWN", S(frames[^1].Payload, "exitName"));
    }

    [Fact]
    public void Each_raid_of_the_same_player_is_its_own_session()
    {
        // Two raids for the same profile id: Session waits for both ENDs, and the two START frames
        // must carry distinct session ids.
        for (int i = 0; i < 2; i++)
        {
            var raid = RaidScene.Load("woods", "twice-pmc");
            raid.Start();
            UntilRecording();
            raid.End(ExitStatus.Survived, "Bridge");
            raid.Unload();
        }

        var starts = _fx.Session("twice-pmc", 2).Where(f => f.Action == "START").ToList();
        Assert.Equal(2, starts.Select(f => S(f.Payload, "sessionId")).Distinct().Count());
    }

    [Fact]
    public void Positions_follow_the_sampling_rate_face_the_look_direction_and_stop_at_death()
    {
        var raid = RaidScene.Load("woods", "hz-pmc");
        // The main player is given no look direction and is reported at 0 degrees; the bot looks
        // along +x and is reported at 90.
        raid.Main.Position = new Vector3(100, 0, 0);
        var bot = raid.AddPlayer("hz-bot", "Bot", EPlayerSide.Savage, WildSpawnType.assault, true, new Vector3(-50, 0, 30));
        bot.LookDirection = new Vector3(1, 0, 0);
        raid.Start();
        // Set after the raid starts and restored to 5 in finally, because the fixture is shared
        // with the other tests.
        RaidReviewPlugin.TrackingHz.Value = 10f;
        try
        {
            UntilRecording();
            // Runs 2 s in 0.01 s steps and kills the bot once, just before t = 1, so its positions
            // stop after about 10 samples at 10 Hz.
            Chainloader.Run(2f, false, t => { if (t is > 0.99f and < 1.0f) bot.OnBeenKilledByAggressor(raid.Main, null, EBodyPart.Chest, EDamageType.Bullet); }, 0.01f);
            // A rate of 0 is floored at 0.5 Hz, so the next 4.1 s adds about two samples: 20 + 2
            // gives the 21 to 24 range below.
            RaidReviewPlugin.TrackingHz.Value = 0f;
            Chainloader.Run(4.1f, false, null, 0.01f);
        }
        finally { RaidReviewPlugin.TrackingHz.Value = 5f; }
        raid.End(ExitStatus.Survived, "Bridge");
        raid.Unload();

        var positions = _fx.Session("hz-pmc").Where(f => f.Action == "POSITION").ToList();
        var mine = positions.Where(f => S(f.Payload, "profileId") == "hz-pmc").ToList();
        // 10 Hz for 2 s, then floored at 0.5 Hz for about 4 s
        Assert.InRange(mine.Count, 21, 24);
        Assert.All(mine, f => Assert.Equal(0f, f.Payload.GetProperty("dir").GetSingle(), 0.01f));
        var bots = positions.Where(f => S(f.Payload, "profileId") == "hz-bot").ToList();
        Assert.InRange(bots.Count, 10, 12);
        Assert.All(bots, f => Assert.Equal(90f, f.Payload.GetProperty("dir").GetSingle(), 0.01f));
    }

    [Fact]
    public void Raid_end_reports_each_players_status_and_the_player_check()
    {
        var raid = RaidScene.Load("factory4_day", "check-scav", EPlayerSide.Savage);
        var partisan = raid.AddPlayer("check-partisan", "Boss", EPlayerSide.Savage, WildSpawnType.bossPartisan, true, new Vector3(5, 0, 5));
        var rogue = raid.AddPlayer("check-rogue", "Rogue", EPlayerSide.Usec, WildSpawnType.exUsec, true, new Vector3(9, 0, 5));
        var fallen = raid.AddPlayer("check-fallen", "Fallen", EPlayerSide.Bear, WildSpawnType.pmcBEAR, true, new Vector3(2, 0, 5));
        raid.Start();
        UntilRecording();
        Chainloader.Run(0.5f, false);
        rogue.OnBeenKilledByAggressor(partisan, null, EBodyPart.Head, EDamageType.Bullet);
        fallen.HealthController.ApplyDamage(EBodyPart.Head, 100);
        raid.End(ExitStatus.Killed, "Gate 0");
        raid.Unload();

        var frames = _fx.Session("check-scav");
        Assert.Equal("SCAV", S(frames[0].Payload, "type"));
        // PLAYER_CHECK carries the raid's players as one array, with the main player first.
        var check = frames.Single(f => f.Action == "PLAYER_CHECK").Payload.EnumerateArray().ToDictionary(p => S(p, "profileId"));
        Assert.Equal(new[] { "check-scav", "check-partisan", "check-rogue", "check-fallen" }, check.Keys.Take(4));
        Assert.Equal(("SCAV|SCAV", "SCAV"), (S(check["check-scav"], "type"), S(check["check-scav"], "mod_SAIN_brain")));
        Assert.Equal(("PARTIZAN|BOSS", "Partizan"), (S(check["check-partisan"], "type"), S(check["check-partisan"], "name")));
        Assert.Equal(("ROGUE|FOLLOWER", "PMC"), (S(check["check-rogue"], "type"), S(check["check-rogue"], "mod_SAIN_brain")));

        // Only PLAYER_STATUS frames before the check count, and the last one per player wins: the
        // rogue killed by the partisan is Dead, and the head-damaged fallen is Unspawned.
        var endIndex = frames.FindIndex(f => f.Action == "PLAYER_CHECK");
        var statuses = frames.Take(endIndex).Where(f => f.Action == "PLAYER_STATUS")
            .GroupBy(f => S(f.Payload, "profileId")).ToDictionary(g => g.Key, g => S(g.Last().Payload, "status"));
        Assert.Equal("Alive", statuses["check-partisan"]);
        Assert.Equal("Dead", statuses["check-rogue"]);
        Assert.Equal("Unspawned", statuses["check-fallen"]);
    }

    [Fact]
    public void Loot_skips_ammo_and_used_consumables_and_cancels_a_quick_pick_and_drop()
    {
        var raid = RaidScene.Load("shoreline", "loot-pmc");
        var bag = new ItemContainer { ID = "backpack" };
        // Three loose items are picked up into the backpack: a ring, a quest letter, and one that
        // is dropped again at once.
        var ring = raid.AddLoose(RaidScene.NewItem<Item>("Ring", "ring"), new Vector3(1, 0, 1));
        var note = raid.AddLoose(RaidScene.NewItem<Item>("Letter", "letter"), new Vector3(1, 0, 2));
        note.Item.QuestItem = true;
        var flip = raid.AddLoose(RaidScene.NewItem<Item>("Roler", "roler"), new Vector3(1, 0, 3));
        var meds = RaidScene.NewItem<MedsItem>("Grizzly", "grizzly");
        // Meds already carried and then discarded, and a round added to a cartridges container,
        // must both produce no LOOT frame.
        raid.Main.Inventory.Add(meds, bag);
        raid.Start();
        UntilRecording();
        Chainloader.Run(0.5f, false);

        raid.Main.PickUp(ring, bag);
        raid.Main.PickUp(note, bag);
        raid.Main.PickUp(flip, bag);
        raid.Main.Discard(flip.Item);
        raid.Main.Discard(meds);
        var round = RaidScene.NewItem<AmmoItem>("M855", "m855");
        raid.Main.OnItemAddedOrRemoved(round, new ItemAddress { Container = new ItemContainer { ID = "cartridges" } }, false);
        Chainloader.Run(0.5f, false);
        raid.End(ExitStatus.Left, null);
        raid.Unload();

        var loot = _fx.Session("loot-pmc").Where(f => f.Action == "LOOT").Select(f => (S(f.Payload, "itemName"), S(f.Payload, "type"))).ToList();
        // Only the ring and the letter remain, the letter typed QUEST_ITEM; the item picked up and
        // dropped again cancels out.
        Assert.Equal(new[] { ("Ring", "LOOT"), ("Letter", "QUEST_ITEM") }, loot);
    }

    [Fact]
    public void Only_the_main_players_session_end_outside_the_hideout_ends_the_raid()
    {
        var raid = RaidScene.Load("interchange", "end-pmc");
        var bot = raid.AddPlayer("end-bot", "Bot", EPlayerSide.Bear, WildSpawnType.pmcBEAR, true, new Vector3(3, 0, 3));
        raid.Start();
        UntilRecording();
        Chainloader.Run(0.5f, false);
        // Neither the bot's session end nor the main player's end in the hideout ends the raid, so
        // only unloading does.
        bot.OnGameSessionEnd(ExitStatus.Survived, "interchange", "Bot exit");
        raid.Main.OnGameSessionEnd(ExitStatus.Survived, "hideout", "Hideout exit");
        Chainloader.Run(0.5f, false);
        raid.Unload();
        Chainloader.Run(0.5f, false);

        var end = _fx.Session("end-pmc").Single(f => f.Action == "END").Payload;
        // With no qualifying end, END reports status Unknown and exit UNKNOWN.
        Assert.Equal(("Unknown", "UNKNOWN"), (S(end, "exitStatus"), S(end, "exitName")));
    }
}
