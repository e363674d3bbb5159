/*
 * A Unity component that samples the match from Update. It detects raid start and end from the
 * GameWorld singleton, registers each combatant once, and streams positions at a configured rate.
 * It also snapshots ground loot once it settles and sweeps statuses every thirty seconds. Loot
 * changes queued through QueueLoot are batched and flushed from the same Update. All output goes
 * through Telemetry.Send, stamped with the Raid clock, and an exception in a tick is logged and
 * pauses sampling for five seconds.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using UnityEngine;

namespace RaidReviewClient;

public class Tracker : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates injected MonoBehaviours from a native object pointer.
    /// </summary>
    public Tracker(System.IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Realtime deadline for the next sampling tick.
    /// </summary>
    private float _next;
    private float _nextStatus;
    private float _nextLog;
    private bool _looseLootSent;
    private float _lootStableSince;
    /// <summary>
    /// Starts at -1 so the first reading always counts as a change and starts the stability timer.
    /// </summary>
    private int _lootCount = -1;
    private float _lootFlushAt;
    /// <summary>
    /// Loot changes waiting for the next flush; shared by all instances because QueueLoot is
    /// static.
    /// </summary>
    private static readonly List<TrackingLootItem> PendingLoot = [];
    internal static string DetectedMods = "";

    internal static void QueueLoot(TrackingLootItem item)
    {
        // An add and a remove of the same item before the next flush cancel out.
        int i = PendingLoot.FindIndex(l => l.itemId == item.itemId && l.added != item.added);
        // Only an opposite pair cancels: two adds of one item both stay queued.
        if (i >= 0) PendingLoot.RemoveAt(i);
        else PendingLoot.Add(item);
    }

    private void Update()
    {
        try
        {
            // While the list is empty the deadline keeps sliding to now plus 50 ms, so the first
            // queued change opens a window of about 50 ms in which further changes collect and
            // cancel before one flush.
            if (PendingLoot.Count > 0 && Time.realtimeSinceStartup >= _lootFlushAt)
            {
                foreach (var item in PendingLoot)
                    Telemetry.Send("LOOT", item);
                PendingLoot.Clear();
            }
            if (PendingLoot.Count == 0) _lootFlushAt = Time.realtimeSinceStartup + 0.05f;

            if (Time.realtimeSinceStartup < _next) return;
            // The interval is the reciprocal of TrackingHz, floored at 0.5 Hz: 10 Hz gives 0.1 s,
            // and 0 or below gives 2 s.
            _next = Time.realtimeSinceStartup + 1f / Mathf.Max(0.5f, RaidReviewPlugin.TrackingHz.Value);

            GameWorld world = Singleton<GameWorld>.Instantiated ? Singleton<GameWorld>.Instance : null;
            // No world, or the hideout, means no raid; an open raid is closed with an unknown
            // outcome.
            if (world == null || world.LocationId == "hideout")
            {
                if (Raid.InRaid) Raid.End("Unknown", "UNKNOWN");
                return;
            }

            // A different GameWorld pointer means a new map was loaded without the old raid being
            // closed.
            if (Raid.InRaid && world.Pointer != Raid.World) Raid.End("Unknown", "UNKNOWN");

            if (!Raid.InRaid)
            {
                // Waits until the main player and the alive list exist, so raid start can lag
                // world creation by several ticks.
                if (world.MainPlayer == null || world.AllAlivePlayersList == null) return;
                DetectedMods = SainReader.Available ? "SAIN" : "";
                Raid.Begin(world);
                _looseLootSent = false;
                _lootCount = -1;
            }

            long now = Raid.Clock.ElapsedMilliseconds;

            foreach (Player player in Enumerate(world.AllPlayersEverExisted))
            {
                if (player == null) continue;
                Track(player, now);
            }

            if (Time.realtimeSinceStartup >= _nextLog)
            {
                _nextLog = Time.realtimeSinceStartup + 60f;
                RaidReviewPlugin.Logger.LogInfo(
                    $"[RAID-REVIEW] {world.LocationId} {now / 1000}s: {Telemetry.CountSummary()} (ws {(Telemetry.Connected ? "up" : "down")})");
            }

            if (!_looseLootSent)
            {
                var loot = world.LootList;
                int count = loot?.Count ?? 0;
                // A one-time snapshot per raid: it fires only after the loot count has stayed the
                // same and nonzero for over five seconds, checked at sampling ticks.
                if (count != _lootCount) { _lootCount = count; _lootStableSince = Time.realtimeSinceStartup; }
                else if (count > 0 && Time.realtimeSinceStartup - _lootStableSince > 5f)
                {
                    _looseLootSent = true;
                    CaptureLooseLoot(world, now);
                }
            }

            if (Time.realtimeSinceStartup >= _nextStatus)
            {
                _nextStatus = Time.realtimeSinceStartup + 30f;
                StatusSweep();
            }
        }
        catch (System.Exception ex)
        {
            RaidReviewPlugin.Logger.LogError($"[RAID-REVIEW] tracker: {ex}");
            // Delays the next sampling tick by five seconds; the loot flush above still runs every
            // frame.
            _next = Time.realtimeSinceStartup + 5f;
        }
    }

    /// <summary>
    /// Registers a combatant the first time it is seen in a raid, sending PLAYER and, for bots,
    /// their equipment; then, if tracking is on and it is alive, sends one POSITION sample.
    /// </summary>
    private static void Track(Player player, long now)
    {
        string profileId = player.ProfileId;

        if (!Raid.Players.ContainsKey(profileId))
        {
            var side = player.Profile?.Side ?? player.Side;
            var p = new TrackingPlayer
            {
                sessionId = Raid.SessionId,
                profileId = profileId,
                name = player.Profile.Nickname,
                level = player.Profile.Info.Level,
                group = player.AIData?.BotOwner?.BotsGroup?.Id ?? 0,
                team = side.ToString(),
                spawnTime = now,
                type = player.IsAI ? "BOT" : "HUMAN",
                mod_SAIN_brain = player.IsYourPlayer ? "PLAYER" : "UNKNOWN",
                mod_SAIN_difficulty = "",
                mod_SAIN_name = ""
            };

            // For AI the type is overwritten below by the role map, so "SCAV|SCAV" remains only
            // for a non-AI Savage.
            if (side == EPlayerSide.Savage) { p.mod_SAIN_brain = "SCAV"; p.type = "SCAV|SCAV"; }
            else if ((side == EPlayerSide.Bear || side == EPlayerSide.Usec) && !player.IsYourPlayer) p.mod_SAIN_brain = "PMC";

            if (player.IsAI)
            {
                string role = player.Profile.Info.Settings.Role.ToString();
                p.type = RoleMap.Map(role);
                if (role == "bossPartisan") p.name = "Partizan";
                p.mod_SAIN_difficulty = player.Profile.Info.Settings.BotDifficulty.ToString();
            }

            Raid.Players[profileId] = p;
            Telemetry.Send("PLAYER", p);
            if (player.IsAI) SendInventory(player, now);
        }

        if (!RaidReviewPlugin.PlayerTracking.Value || !player.HealthController.IsAlive) return;

        Vector3 pos = player.Position;
        Vector3 forward = player.LookDirection;
        forward.Normalize();
        // Acos yields 0 to 180 degrees, so the angle does not tell left from right of world
        // forward.
        float angle = Mathf.Acos(Vector3.Dot(forward, Vector3.forward)) * Mathf.Rad2Deg;

        var hp = player.HealthController.GetBodyPartHealth(EBodyPart.Common, true);

        Telemetry.Send("POSITION", new TrackingPlayerData
        {
            sessionId = Raid.SessionId,
            profileId = profileId,
            time = now,
            x = pos.x, y = pos.y, z = pos.z,
            dir = angle,
            health = hp.Current,
            maxHealth = hp.Maximum,
            decision = player.IsAI ? Decision(player) : ""
        });
    }

    // SAIN's decision wins; without SAIN fall back to the vanilla brain layer.
    private static string Decision(Player player)
    {
        string decision = SainReader.Decision(player.ProfileId);
        if (decision != null) return decision;

        // Any failure reading the brain layer yields an empty decision rather than aborting the
        // sample.
        try
        {
            string layer = player.AIData?.BotOwner?.Brain?.ActiveLayerName();
            return string.IsNullOrEmpty(layer) ? "" : layer;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Sends a bot's equipment once at registration with every price as zero; a failure is logged
    /// as a warning and does not stop tracking that player.
    /// </summary>
    private static void SendInventory(Player player, long now)
    {
        try
        {
            var items = new List<TrackingInventoryItem>();
            foreach (Item item in Enumerate(player.Inventory.GetPlayerItems(EPlayerItems.Equipment)))
            {
                if (item == null) continue;
                items.Add(new TrackingInventoryItem
                {
                    templateId = item.TemplateId.ToString(),
                    itemName = RaidReviewPlugin.ShortName(item),
                    price = 0,
                    qty = item.StackObjectsCount,
                    slot = item.Parent?.Container?.ID ?? "unknown"
                });
            }
            // Nothing is sent for a bot with no equipment items.
            if (items.Count > 0)
                Telemetry.Send("PLAYER_INVENTORY", new TrackingPlayerInventory
                {
                    sessionId = Raid.SessionId,
                    profileId = player.ProfileId,
                    time = now,
                    items = items
                });
        }
        catch (System.Exception ex)
        {
            RaidReviewPlugin.Logger.LogWarning($"[RAID-REVIEW] inventory: {ex.Message}");
        }
    }

    // Items already on the ground once the loot list has settled. Containers
    // contribute the items in the grids of their compound root item.
    private static void CaptureLooseLoot(GameWorld world, long now)
    {
        try
        {
            var items = new List<TrackingLooseLootItem>();
            // Item ids already emitted, so an item listed twice or reachable both loose and inside
            // a container appears once.
            var seen = new HashSet<string>();
            var loot = world.LootList;
            for (int i = 0; loot != null && i < loot.Count; i++)
            {
                var obj = loot[i] as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
                if (obj == null) continue;

                // Loose items carry their own position and an empty container name.
                var loose = obj.TryCast<Interactive.LootItem>();
                if (loose != null)
                {
                    var item = loose.Item;
                    if (item == null || !seen.Add(item.Id.ToString())) continue;
                    items.Add(Loose(item, loose.transform.position, false, ""));
                    continue;
                }

                // For a container, every item in the grids of its compound root is reported at the
                // container's position with the container's short name; containers whose root is
                // not compound are skipped.
                var container = obj.TryCast<Interactive.LootableContainer>();
                var root = container?.ItemOwner?.RootItem?.TryCast<CompoundItem>();
                if (root == null) continue;
                Vector3 position = container.transform.position;
                string name = RaidReviewPlugin.ShortName(root);
                foreach (Grid grid in root.Grids)
                    foreach (Item item in Enumerate(grid.Items))
                        if (item != null && seen.Add(item.Id.ToString()))
                            items.Add(Loose(item, position, true, name));
            }

            RaidReviewPlugin.Logger.LogInfo($"[RAID-REVIEW] captured {items.Count} loose loot items");
            if (items.Count > 0)
                Telemetry.Send("LOOSE_LOOT", new TrackingLooseLoot { sessionId = Raid.SessionId, time = now, items = items });
        }
        catch (System.Exception ex)
        {
            RaidReviewPlugin.Logger.LogWarning($"[RAID-REVIEW] loose loot: {ex.Message}");
        }
    }

    private static TrackingLooseLootItem Loose(Item item, Vector3 p, bool inContainer, string container) =>
        new()
        {
            itemId = item.Id.ToString(),
            templateId = item.TemplateId.ToString(),
            itemName = RaidReviewPlugin.ShortName(item),
            price = 0,
            qty = item.StackObjectsCount,
            x = p.x, y = p.y, z = p.z,
            inContainer = inContainer,
            containerName = container
        };

    /// <summary>
    /// Sends one PLAYER_STATUS per registered profile: not found among all players gives Unknown,
    /// alive gives Alive, and dead gives Dead if a killer id is set, otherwise Unspawned.
    /// </summary>
    internal static void StatusSweep()
    {
        if (!Singleton<GameWorld>.Instantiated) return;
        GameWorld world = Singleton<GameWorld>.Instance;
        long now = Raid.Clock.ElapsedMilliseconds;

        // Iterates a copy of the keys; each profile does a linear search of all players, so cost
        // grows with the square of the player count.
        foreach (string profileId in Raid.Players.Keys.ToList())
        {
            Player player = null;
            foreach (Player p in Enumerate(world.AllPlayersEverExisted))
                if (p != null && p.ProfileId == profileId) { player = p; break; }

            string status;
            if (player == null) status = "Unknown";
            else if (player.HealthController.IsAlive) status = "Alive";
            else status = string.IsNullOrEmpty(player.KillerId) ? "Unspawned" : "Dead";

            Telemetry.Send("PLAYER_STATUS", new TrackingPlayerStatus
            {
                sessionId = Raid.SessionId,
                profileId = profileId,
                time = now,
                status = status
            });
        }
    }

    // Il2CppInterop collections are not .NET enumerables, so wrap them.
    internal static IEnumerable<T> Enumerate<T>(Il2CppSystem.Collections.Generic.IEnumerable<T> source)
    {
        // A null collection enumerates as empty.
        if (source == null) yield break;
        var e = source.GetEnumerator();
        // MoveNext is called through the non-generic Il2Cpp interface while Current comes from the
        // generic enumerator; items are produced lazily.
        var ie = e.Cast<Il2CppSystem.Collections.IEnumerator>();
        while (ie.MoveNext()) yield return e.Current;
    }
}
