// The example's raid on Customs ("bigmap"): the main player, a PMC bot, a scav and a boss,
// loose loot and a container; a kill shot, a pickup, a used med, then the exit.
using EFT;
using EFT.InventoryLogic;
using JsonType;
using UnityEngine;

namespace GameHost;

public static class ExampleRaid
{
    public const float Seconds = 8f;

    public static void Play(string mainProfileId, bool realtime, Action<string> say)
    {
        var location = new LocationSettings
        {
            Id = "bigmap", BotStart = 0, BotStop = 3600, BotSpawnTimeOnMin = 20, BotSpawnTimeOnMax = 40,
            BotSpawnTimeOffMin = 10, BotSpawnTimeOffMax = 20, BotSpawnCountStep = 1, BotSpawnPeriodCheck = 15
        };
        var raid = RaidScene.Load("bigmap", mainProfileId, EPlayerSide.Usec, 30, location);
        var main = raid.Main;
        main.Profile.Info.Level = 42;
        var weapon = RaidScene.NewItem<Weapon>("M4A1", "5447a9cd4bdc2dbd208b4567");
        var ammo = RaidScene.NewItem<AmmoItem>("M855A1", "54527ac44bdc2d36668b4567");
        var meds = RaidScene.NewItem<MedsItem>("AI-2", "5755356824597772cb798962");
        main.Inventory.Add(weapon, new ItemContainer { ID = "FirstPrimaryWeapon" });
        main.Inventory.Add(meds, new ItemContainer { ID = "pockets" });

        var pmc = raid.AddPlayer("pmc-bot-1", "Dimon", EPlayerSide.Bear, WildSpawnType.pmcBEAR, true, new Vector3(30, 0, 40), 35);
        pmc.AIData.BotOwner.BotsGroup = new BotsGroup { Id = 1 };
        pmc.Inventory.Add(RaidScene.NewItem<Weapon>("AK-74N", "5644bd2b4bdc2d3b4c8b4572"), new ItemContainer { ID = "FirstPrimaryWeapon" });
        pmc.Inventory.Add(RaidScene.NewItem<CompoundItem>("6B13", "5c0e5edb86f77461f55ed1f7"), new ItemContainer { ID = "ArmorVest" });
        var scav = raid.AddPlayer("scav-1", "Vasya", EPlayerSide.Savage, WildSpawnType.assault, true, new Vector3(12, 0, 5), 5);
        scav.Inventory.Add(RaidScene.NewItem<Weapon>("MP-133", "54491c4f4bdc2db1078b4568"), new ItemContainer { ID = "FirstPrimaryWeapon" });
        var boss = raid.AddPlayer("boss-killa", "Killa", EPlayerSide.Savage, WildSpawnType.bossKilla, true, new Vector3(-40, 0, 60), 60);
        boss.Profile.Info.Settings.BotDifficulty = BotDifficulty.hard;
        boss.Inventory.Add(RaidScene.NewItem<Weapon>("RPK-16", "5beed0f50db834001c062b12"), new ItemContainer { ID = "FirstPrimaryWeapon" });

        var salewa = raid.AddLoose(RaidScene.NewItem<MedsItem>("Salewa", "544fb45d4bdc2dee738b4568"), new Vector3(3, 0, 2));
        raid.AddLoose(RaidScene.NewItem<Item>("Bolts", "57347c5b245977448d35f6e1"), new Vector3(-8, 0, 12));
        raid.AddContainer("Duffle bag", new Vector3(-5, 0, 4),
            RaidScene.NewItem<Item>("Tushonka", "57347da92459774491567cf5"), RaidScene.NewItem<Item>("Matches", "57347b8b24597737dd42e192"));

        raid.Start();
        say($"raid {raid.World.LocationId} started: {raid.World.AllAlivePlayersList.Count} players, {raid.World.LootList.Count} loot objects, bot cap {raid.BotsController._maxCount}");
        say($"spawn check: PMC 20 m from the player {(raid.IsValidSpawn(WildSpawnType.pmcBEAR, new Vector3(20, 0, 0)) ? "accepted" : "rejected")}, " +
            $"PMC 200 m away {(raid.IsValidSpawn(WildSpawnType.pmcBEAR, new Vector3(200, 0, 0)) ? "accepted" : "rejected")}");

        const float dt = 0.05f;
        int frame = 0;
        Chainloader.Run(Seconds, realtime, t =>
        {
            main.Position = new Vector3(0, 0, 1.5f * t);
            pmc.Position = new Vector3(30 - t, 0, 40);
            boss.LookDirection = new Vector3(MathF.Sin(t), 0, MathF.Cos(t));
            switch (frame++)
            {
                case 40:
                    raid.Shoot(main, scav, weapon, ammo, EBodyPart.Head);
                    say("the player shoots the scav dead");
                    break;
                case 120:
                    main.PickUp(salewa, new ItemContainer { ID = "pockets" });
                    say("the player picks up the Salewa");
                    break;
                case 130:
                    main.Discard(meds);
                    say("the player uses the AI-2");
                    break;
            }
        }, dt);
        raid.End(ExitStatus.Survived, "Gate 3");
        say("the player extracts at Gate 3");
        raid.Unload();
        say($"raid over; {raid.BotsController.ActivatedWaves.Count} scav wave(s) were activated");
    }
}
