/*
 * Harmony postfixes that change two stock decisions. After the bot controller applies its
 * settings, the map's configured bot cap replaces its maximum. After the spawn system accepts a
 * spawn point, PMC and scav spawns too close to players are turned down. Both look up the current
 * map through AbpsPlugin and leave things unchanged for unknown maps. IsValidSpawn reads positions
 * from PlayerCache and tallies each decision in Counts, which ScavWaveDriver prints and clears.
 */
using System;
using System.Collections.Generic;
using EFT;
using EFT.Game.Spawning;
using Il2CppInterop.Runtime.InteropTypes;

namespace AbpsClient;

internal static class Hooks
{
    // Diagnostic counters, reported periodically by ScavWaveDriver.
    internal static readonly Dictionary<string, long> Counts = new();
    /// <summary>
    /// The first call for a key stores 1, and each later call adds 1.
    /// </summary>
    internal static void Count(string key) => Counts[key] = Counts.TryGetValue(key, out var n) ? n + 1 : 1;

    // Applies the configured max-bot cap for the current map.
    public static void SetSettings(BotsController __instance)
    {
        try
        {
            var label = AbpsPlugin.Label(AbpsPlugin.LocationId);
            if (label == null || !AbpsPlugin.MaxBots.TryGetValue(label, out var entry))
                return;
            var max = entry.Value;
            // The cap is written to the controller and pushed to the spawner and the zone
            // controller so all three agree; the null-conditional calls skip whichever of the two
            // is absent.
            __instance._maxCount = max;
            __instance.BotSpawner?.SetMaxBots(max);
            __instance.ZonesLeaveController?.SetMaxBots(max);
            AbpsPlugin.Logger.LogInfo($"[ABPS] Setting max bots to {max} on {AbpsPlugin.LocationId}");
        }
        catch (Exception ex)
        {
            AbpsPlugin.Logger.LogError($"[ABPS] SetSettings: {ex}");
        }
    }

    // Rejects PMC and scav spawn points that are too close to players.
    public static void IsValidSpawn(ISpawnPoint spawnPoint, BotCreationData profileData, ref bool __result)
    {
        // The postfix can only turn an accepted point into a rejected one; points the game already
        // refused are left alone.
        if (!__result || spawnPoint == null || profileData == null)
            return;
        try
        {
            var profiles = profileData.Profiles;
            if (profiles == null || profiles.Count == 0)
                return;
            // The whole group is judged by the role of its first profile.
            var role = profiles[0].Info.Settings.Role;
            var isPmc = role == WildSpawnType.pmcBEAR || role == WildSpawnType.pmcUSEC;
            var isScav = role == WildSpawnType.assault || role == WildSpawnType.assaultGroup;
            if (!isPmc && !isScav)
                return;

            var locationId = AbpsPlugin.LocationId;
            var label = AbpsPlugin.Label(locationId);
            if (label == null)
                return;
            var smallMap = AbpsPlugin.SmallMap(locationId);
            // Labyrinth has no scav distance setting; fall back to 20m.
            var humanDistance = isPmc
                ? AbpsPlugin.PmcDistance[label].Value
                : (AbpsPlugin.ScavDistance.TryGetValue(label, out var sd) ? sd.Value : 20f);
            // For spacing from AI, PMCs keep 50 from scavs and bosses and scavs keep 40 from other
            // scavs, and both drop to 20 on small maps.
            var scavDistance = isPmc ? (smallMap ? 20f : 50f) : (smallMap ? 20f : 40f);

            var position = spawnPoint.Position;
            foreach (var player in PlayerCache.Get())
            {
                // Squared distances avoid a square root. With a PMC limit of 100, a point 90 away
                // gives 8100, which is under 10000, so it is rejected.
                var distance = (player.Pos - position).sqrMagnitude;
                if (player.HumanPmc && distance < humanDistance * humanDistance)
                {
                    __result = false;
                    Count(isPmc ? "rejectPmcNearHuman" : "rejectScavNearHuman");
                    return;
                }
                // PMCs check against scavs and bosses alike, while scavs check only against other
                // scavs, so a scav may spawn near a boss.
                if (player.ScavOrBoss && (isPmc || player.Scav) && distance < scavDistance * scavDistance)
                {
                    __result = false;
                    Count(isPmc ? "rejectPmcNearScav" : "rejectScavNearScav");
                    return;
                }
            }
            Count(isPmc ? "acceptPmc" : "acceptScav");
        }
        catch (Exception ex)
        {
            Count("error");
            // On error, __result stays as the game set it.
            if (AbpsPlugin.DebugLogging.Value)
                AbpsPlugin.Logger.LogError($"[ABPS] IsValidSpawn: {ex.Message}");
        }
    }
}
