/*
 * Harmony postfix handlers that turn game events into Raid Review records: raid end, kills,
 * inventory changes and shots. Each handler checks Raid.InRaid and its own tracking toggle. It
 * then stamps the record with the shared Raid.SessionId and with Raid.Clock milliseconds since the
 * raid began. Kills and shots go straight to Telemetry.Send, while loot is queued through Tracker.
 * Each handler catches and logs its own exceptions, so none escapes into the patched game method.
 */
using System;
using BepInEx.Configuration;
using EFT;
using EFT.Ballistics;
using EFT.InventoryLogic;
using HarmonyLib;
using UnityEngine;
using static RaidReviewClient.RaidReviewPlugin;

namespace RaidReviewClient;

internal static class Hooks
{
    /// <summary>
    /// Harmony fills these parameters by name from the patched method, with __instance as the
    /// patched Player, so renaming them breaks the injection.
    /// </summary>
    public static void SessionEnd(Player __instance, ExitStatus exitStatus, string locationId, string exitName)
    {
        try
        {
            // Hideout sessions are never recorded, and only the local player's session end may
            // close the recording.
            if (locationId == "hideout" || !__instance.IsYourPlayer)
                return;
            Raid.End(exitStatus.ToString(), exitName);
        }
        catch (Exception e)
        {
            Logger.LogError($"[RAID-REVIEW] session end: {e}");
        }
    }

    public static void Killed(Player __instance, IPlayer aggressor, DamageInfo damageInfo,
        EBodyPart bodyPart, EDamageType lethalDamageType)
    {
        try
        {
            // Deaths without an aggressor produce no KILL record, because the killer's id and
            // position are read below.
            if (!Raid.InRaid || !KillTracking.Value || aggressor == null)
                return;

            // A killer at (0,0,0) and a victim at (3,4,0) give a distance of 5; a missing weapon
            // is recorded as "?".
            Telemetry.Send("KILL", new TrackingRaidKill
            {
                sessionId = Raid.SessionId,
                time = Raid.Clock.ElapsedMilliseconds,
                profileId = aggressor.ProfileId,
                killedId = __instance.ProfileId,
                distance = Vector3.Distance(aggressor.Position, __instance.Position),
                weapon = damageInfo?.Weapon == null ? "?" : ShortName(damageInfo.Weapon),
                bodyPart = bodyPart.ToString(),
                type = lethalDamageType.ToString(),
                positionKiller = Pos(aggressor.Position),
                positionKilled = Pos(__instance.Position)
            });
        }
        catch (Exception e)
        {
            Logger.LogError($"[RAID-REVIEW] kill: {e.Message}");
        }
    }

    public static void ItemAddedOrRemoved(Player __instance, Item item, ItemAddress location, bool added)
    {
        try
        {
            if (!Raid.InRaid || !LootTracking.Value || item == null)
                return;
            // ammo accounting on every shot, not a pickup in any useful sense
            if (location?.Container?.ID == "cartridges")
                return;
            // consumables vanish the instant you use them, that's not looting
            if (!added && IsConsumable(item))
                return;

            Vector3 p = __instance.Position;
            // The position is the player's, not the item's; price is always 0, qty is the stack
            // count, and added separates a pickup from a removal.
            Tracker.QueueLoot(new TrackingLootItem
            {
                sessionId = Raid.SessionId,
                profileId = __instance.ProfileId,
                time = Raid.Clock.ElapsedMilliseconds,
                itemId = item.Id.ToString(),
                templateId = item.TemplateId.ToString(),
                itemName = ShortName(item),
                price = 0,
                qty = item.StackObjectsCount,
                type = item.QuestItem ? "QUEST_ITEM" : "LOOT",
                added = added,
                x = p.x,
                y = p.y,
                z = p.z
            });
        }
        catch (Exception e)
        {
            Logger.LogError($"[RAID-REVIEW] loot: {e.Message}");
        }
    }

    /// <summary>
    /// Matches case-sensitive fragments of the runtime IL2CPP type name, so any type whose name
    /// contains, say, Grenade counts; the result only filters removals.
    /// </summary>
    private static bool IsConsumable(Item item)
    {
        string name = item.GetIl2CppType().Name;
        return name.Contains("Throw")
            || name.Contains("Grenade")
            || name.Contains("Meds")
            || name.Contains("Medical")
            || name.Contains("Stimulator")
            || name.Contains("Food")
            || name.Contains("Drink");
    }

    public static void Shot(Shot shotResult)
    {
        try
        {
            if (!Raid.InRaid || !BallisticsTracking.Value || shotResult == null)
                return;

            // Stays null when nothing was hit or when no Player sits above the hit collider in the
            // hierarchy.
            string hitId = null;
            BallisticCollider hit = shotResult.HittedBallisticCollider;
            if (hit != null)
                hitId = hit.gameObject.GetComponentInParent<Player>()?.ProfileId;

            Telemetry.Send("BALLISTIC", new TrackingBallistic
            {
                sessionId = Raid.SessionId,
                profileId = shotResult.Player?.iPlayer?.ProfileId,
                weaponId = shotResult.Weapon?.Id.ToString(),
                weaponName = ShortName(shotResult.Weapon),
                ammoId = shotResult.Ammo?.Id.ToString(),
                time = Raid.Clock.ElapsedMilliseconds,
                hitPlayerId = hitId,
                source = Pos(shotResult.MasterOrigin),
                target = Pos(shotResult.HitPoint)
            });
        }
        catch (Exception e)
        {
            Logger.LogError($"[RAID-REVIEW] shot: {e.Message}");
        }
    }
}
