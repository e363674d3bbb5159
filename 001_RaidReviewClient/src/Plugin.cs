/*
 * BepInEx IL2CPP plugin entry point, plus the small serialization types the recorder sends. Load
 * binds every configuration entry into static fields that Hooks and Raid read. It then attaches
 * the Hooks methods to game methods as Harmony postfixes, opens the websocket telemetry connection
 * and adds the Tracker component. Pos and ShortName are shared helpers that turn positions into
 * JSON strings and items into display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using Comfort.Common;
using EFT;
using EFT.Ballistics;
using EFT.InventoryLogic;
using EFT.UI;
using HarmonyLib;
using UnityEngine;
using static RaidReviewClient.Tracker;

namespace RaidReviewClient
{
    /// <summary>
    /// Serialized by Pos; the lowercase property names become the JSON keys x, y and z.
    /// </summary>
    public class Vec
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }

    public class TrackingLooseLoot
    {
        public string sessionId { get; set; }
        public long time { get; set; }
        public List<TrackingLooseLootItem> items { get; set; }
    }

    [BepInPlugin("jalnelin.raidreview", "Raid Review", "1.2.0")]
    public class RaidReviewPlugin : BasePlugin
    {
        internal static ManualLogSource Logger;
        internal static ConfigEntry<string> ServerAddress;
        internal static ConfigEntry<string> ServerWsPort;
        internal static ConfigEntry<bool> EnableRecording;
        internal static ConfigEntry<bool> PlayerTracking;
        internal static ConfigEntry<bool> KillTracking;
        internal static ConfigEntry<bool> LootTracking;
        internal static ConfigEntry<bool> BallisticsTracking;
        internal static ConfigEntry<float> TrackingHz;
        

        public override void Load()
        {
            Logger = Log;

            ServerAddress = Config.Bind("Server", "1. Server IP", "127.0.0.1", "IP address of the server.");
            ServerWsPort = Config.Bind("Server", "2. Server WS Port", "7828", "Listen port of the raid review websocket server.");
            EnableRecording = Config.Bind("Server", "5. Enable Recording", true, "Disable to stop all data from being sent to raid review.");
            PlayerTracking = Config.Bind("Tracking Settings", "Player Tracking", true, "Enables location tracking of players and bots.");
            KillTracking = Config.Bind("Tracking Settings", "Kill Tracking", true, "Enables location tracking of kills.");
            LootTracking = Config.Bind("Tracking Settings", "Loot Tracking", true, "Enables location tracking of lootings.");
            BallisticsTracking = Config.Bind("Tracking Settings", "Ballistics Tracking", true, "Enables location tracking of ballistics.");
            TrackingHz = Config.Bind("Tracking Settings", "Position samples per second", 5f, "1.2.0 sampled 5 times per second.");

            var harmony = new Harmony("jalnelin.raidreview");
            Patch(harmony, AccessTools.Method(typeof(Player), nameof(Player.OnGameSessionEnd)), nameof(Hooks.SessionEnd));
            Patch(harmony, AccessTools.Method(typeof(Player), nameof(Player.OnBeenKilledByAggressor)), nameof(Hooks.Killed));
            Patch(harmony, AccessTools.Method(typeof(Player), nameof(Player.OnItemAddedOrRemoved)), nameof(Hooks.ItemAddedOrRemoved));
            Patch(harmony, AccessTools.Method(typeof(ClientGameWorld), nameof(ClientGameWorld.ShotDelegate)), nameof(Hooks.Shot));

            Telemetry.Start($"ws://{ServerAddress.Value}:{ServerWsPort.Value}");
            AddComponent<Tracker>();
            Log.LogInfo("Raid Review client loaded");
        }

        /// <summary>
        /// A hook that fails to apply is logged with its target type and method name, and it does
        /// not stop the remaining patches or the rest of Load.
        /// </summary>
        private static void Patch(Harmony harmony, MethodBase target, string postfix)
        {
            try
            {
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(Hooks), postfix));
            }
            catch (Exception e)
            {
                Logger.LogError($"[RAID-REVIEW] could not hook {target?.DeclaringType?.Name}.{target?.Name}: {e.Message}");
            }
        }

        /// <summary>
        /// For example, (1.5, 0, -2) serializes to {"x":1.5,"y":0,"z":-2}, returned as a string
        /// rather than a nested object.
        /// </summary>
        internal static string Pos(Vector3 v) => JsonSerializer.Serialize(new Vec { x = v.x, y = v.y, z = v.z });

        /// <summary>
        /// Returns "?" for a null item, a null short name or any exception thrown while localizing,
        /// so callers can use the result without checks.
        /// </summary>
        internal static string ShortName(Item item)
        {
            try { return item?.ShortName?.Localized() ?? "?"; }
            catch { return "?"; }
        }
    }
}
