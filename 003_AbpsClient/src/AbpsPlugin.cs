/*
 * Registers the plugin's settings, installs two Harmony postfixes and adds the scav wave driver
 * when BepInEx loads it, then serves the other classes as a shared lookup. Per-map settings are
 * keyed by display label. Label turns a loaded location id into the key that Hooks and the config
 * dictionaries share, and several ids, such as the two Factory variants, map onto one label and
 * one set of settings. Load must run before any hook fires, since the hooks read the static config
 * entries it fills.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Comfort.Common;
using EFT;
using HarmonyLib;

namespace AbpsClient;

[BepInPlugin("com.branodor.botplacementsystem", "branodor-botplacementsystem", "2.0.18")]
public class AbpsPlugin : BasePlugin
{
    /// <summary>
    /// Set from the BepInEx log in Load; the hooks and the driver log through it, so they depend on
    /// Load having run first.
    /// </summary>
    internal static ManualLogSource Logger;

    internal static ConfigEntry<bool> PmcSpawnAnywhere;
    internal static ConfigEntry<int> SoftCap;
    internal static ConfigEntry<int> PScavChance;
    internal static ConfigEntry<int> ZoneCap;
    internal static ConfigEntry<bool> DebugLogging;

    /// <summary>
    /// Keyed by map label and filled in Load from Defaults; ScavDistance gets no Labyrinth entry.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<int>> MaxBots = new();
    internal static readonly Dictionary<string, ConfigEntry<float>> PmcDistance = new();
    internal static readonly Dictionary<string, ConfigEntry<float>> ScavDistance = new();

    // locationId -> map display label
    private static readonly (string Id, string Label)[] Maps =
    {
        ("bigmap", "Customs"),
        ("factory4_day", "Factory"),
        ("factory4_night", "Factory"),
        ("interchange", "Interchange"),
        ("laboratory", "Labs"),
        ("lighthouse", "Lighthouse"),
        ("rezervbase", "Reserve"),
        ("sandbox", "Ground Zero"),
        ("sandbox_high", "Ground Zero"),
        ("shoreline", "Shoreline"),
        ("tarkovstreets", "Streets"),
        ("woods", "Woods"),
        ("labyrinth", "Labyrinth"),
    };

    /// <summary>
    /// Per-label defaults for max bots, PMC distance and scav distance. Every label in Maps appears
    /// here, which lets Hooks index PmcDistance by label without hitting a missing key.
    /// </summary>
    private static readonly Dictionary<string, (int Max, float Pmc, float Scav)> Defaults = new()
    {
        ["Customs"] = (23, 100f, 45f),
        ["Factory"] = (13, 30f, 30f),
        ["Interchange"] = (22, 125f, 45f),
        ["Labs"] = (19, 40f, 40f),
        ["Lighthouse"] = (22, 125f, 45f),
        ["Reserve"] = (22, 90f, 45f),
        ["Ground Zero"] = (16, 85f, 45f),
        ["Shoreline"] = (22, 130f, 45f),
        ["Streets"] = (23, 120f, 45f),
        ["Woods"] = (22, 150f, 45f),
        ["Labyrinth"] = (13, 20f, 20f),
    };

    public override void Load()
    {
        Logger = Log;

        foreach (var (label, (max, pmc, scav)) in Defaults)
        {
            MaxBots[label] = Config.Bind("2. General Settings", $"Max Bots - {label}", max, $"Max bots alive on {label}");
            // The Ground Zero setting key drops the space, so its key reads Distance Limit -
            // GroundZero while the dictionaries stay keyed by Ground Zero.
            var section = label == "Ground Zero" ? "GroundZero" : label;
            PmcDistance[label] = Config.Bind("4. PMC Settings", $"Distance Limit - {section}", pmc, $"PMC spawn distance from players");
            // Labyrinth gets no scav distance entry, and Hooks falls back to 20 for it.
            if (label != "Labyrinth")
                ScavDistance[label] = Config.Bind("5. Scav Settings", $"Distance Limit - {section}", scav, $"Scav spawn distance from players");
        }

        PmcSpawnAnywhere = Config.Bind("4. PMC Settings", "Allow PMC Spawn Anywhere", false,
            "Not used by this port (the game's spawner picks points; ABPS only applies distances).");
        SoftCap = Config.Bind("5. Scav Settings", "Scav Soft Cap", 3, "Scav waves stop this many bots below the map cap");
        PScavChance = Config.Bind("5. Scav Settings", "PScav Chance", 20, "Chance a wave scav is a player scav");
        ZoneCap = Config.Bind("5. Scav Settings", "Zone Cap", 2, "Max scavs per bot zone for wave spawns");
        DebugLogging = Config.Bind("6. Debug Settings", "Enable Debug Logging", false, "Log ABPS decisions");

        // Both patches are postfixes, so the stock SetSettings and IsValidSpawn run first and the
        // hooks then adjust their outcome.
        var harmony = new Harmony("com.branodor.botplacementsystem");
        harmony.Patch(
            AccessTools.Method(typeof(BotsController), nameof(BotsController.SetSettings)),
            postfix: new HarmonyMethod(typeof(Hooks), nameof(Hooks.SetSettings)));
        harmony.Patch(
            AccessTools.Method(typeof(EFT.Game.Spawning.SpawnSystem), nameof(EFT.Game.Spawning.SpawnSystem.IsValidSpawn)),
            postfix: new HarmonyMethod(typeof(Hooks), nameof(Hooks.IsValidSpawn)));

        AddComponent<ScavWaveDriver>();
        Log.LogInfo("ABPS client loaded");
    }

    // Location ids as loaded (e.g. "sandbox_high") -> ABPS display label.
    internal static string Label(string locationId)
    {
        // A null id becomes empty and matches nothing, so the result is null. Matching ignores
        // case because the id is lowered before it is compared with the lowercase table.
        var id = (locationId ?? "").ToLowerInvariant();
        foreach (var (locId, label) in Maps)
            if (locId == id)
                return label;
        return null;
    }

    internal static bool SmallMap(string locationId)
    {
        // This is a substring match, so both factory4_day and factory4_night count as small maps.
        var id = (locationId ?? "").ToLowerInvariant();
        return id.Contains("factory") || id.Contains("laboratory") || id.Contains("labyrinth");
    }

    /// <summary>
    /// Null outside a raid, when no GameWorld singleton exists; Label then yields null and the
    /// hooks skip their work.
    /// </summary>
    internal static string LocationId => Singleton<GameWorld>.Instantiated
        ? Singleton<GameWorld>.Instance.LocationId
        : null;
}
