/*
 * Plain data records for one tracked raid: the raid itself, each player, periodic position and
 * health samples, status changes, kills, loot changes, shots, inventories and loose loot. They
 * hold no logic. Eight of the ten types carry both sessionId and profileId, and joining on those
 * two ties the records together. A serializer that keeps declared names writes these property
 * names, lowercase and in places with underscores, as the JSON keys, so renaming a property
 * changes the data sent.
 */
using System;
using System.Collections.Generic;

namespace RaidReviewClient
{
    // Payloads sent to raid review; each is serialized as the "payload" of one frame.
    public class TrackingRaid
    {
        public string sessionId { get; set; }
        public string profileId { get; set; }
        /// <summary>
        /// This is a DateTime, while the other records stamp time as a long, so anything comparing
        /// raid time with event times has to convert between the two itself.
        /// </summary>
        public DateTime time { get; set; }
        public string detectedMods { get; set; }
        public string location { get; set; }
        public string type { get; set; }
        public long timeInRaid { get; set; }
        public string exitStatus { get; set; }
        public string exitName { get; set; }
    }

    /// <summary>
    /// Holds a player's identity and spawn details. The per-sample records below carry only
    /// sessionId and profileId, so joining on that pair recovers the name, level and team.
    /// </summary>
    public class TrackingPlayer
    {
        public string sessionId { get; set; }
        public string profileId { get; set; }
        public string name { get; set; }
        public int level { get; set; }
        public int group { get; set; }
        public string team { get; set; }
        public long spawnTime { get; set; }
        public string type { get; set; }
        /// <summary>
        /// The three mod_SAIN_ values are plain strings. Like every other string property here
        /// without an initializer, they stay null until something sets them.
        /// </summary>
        public string mod_SAIN_brain { get; set; }
        public string mod_SAIN_difficulty { get; set; }
        public string mod_SAIN_name { get; set; }
    }

    /// <summary>
    /// Health and maxHealth are sent separately, so a consumer derives the fraction itself; for
    /// example, 35 of 70 gives half.
    /// </summary>
    public class TrackingPlayerData
    {
        public string sessionId { get; set; }
        public string profileId { get; set; }
        public long time { get; set; }
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
        public float dir { get; set; }
        public float health { get; set; }
        public float maxHealth { get; set; }
        public string decision { get; set; }
    }

    public class TrackingPlayerStatus
    {
        public string sessionId { get; set; }
        public string profileId { get; set; }
        public long time { get; set; }
        public string status { get; set; }
    }

    public class TrackingRaidKill
    {
        public string sessionId { get; set; }
        public long time { get; set; }
        public string profileId { get; set; }
        public string killedId { get; set; }
        public float distance { get; set; }
        public string weapon { get; set; }
        public string bodyPart { get; set; }
        public string type { get; set; }
        /// <summary>
        /// The killer and victim positions are strings, unlike the float x, y, z fields on
        /// TrackingPlayerData and TrackingLootItem, so their format is whatever the sender writes
        /// into them.
        /// </summary>
        public string positionKiller { get; set; }
        public string positionKilled { get; set; }
    }

    public class TrackingLootItem
    {
        public string sessionId { get; set; }
        public string profileId { get; set; }
        public long time { get; set; }
        public string itemId { get; set; }
        public string templateId { get; set; }
        public string itemName { get; set; }
        public int price { get; set; }
        public int qty { get; set; }
        public string type { get; set; }
        public bool added { get; set; }
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }

    public class TrackingBallistic
    {
        public string sessionId { get; set; }
        public string profileId { get; set; }
        public string weaponId { get; set; }
        public string weaponName { get; set; }
        public string ammoId { get; set; }
        public long time { get; set; }
        public string hitPlayerId { get; set; }
        public string source { get; set; }
        public string target { get; set; }
    }

    /// <summary>
    /// This is an entry inside TrackingPlayerInventory.items, so it carries no session, profile or
    /// time of its own; the enclosing record supplies those.
    /// </summary>
    public class TrackingInventoryItem
    {
        public string templateId { get; set; }
        public string itemName { get; set; }
        public int price { get; set; }
        public int qty { get; set; }
        public string slot { get; set; }
    }

    public class TrackingPlayerInventory
    {
        public string sessionId { get; set; }
        public string profileId { get; set; }
        public long time { get; set; }
        /// <summary>
        /// There is no initializer, so this stays null until assigned; an empty inventory needs an
        /// explicit empty list to be sent as [] rather than null.
        /// </summary>
        public List<TrackingInventoryItem> items { get; set; }
    }

    /// <summary>
    /// Like TrackingInventoryItem, this type carries no sessionId, profileId or time, so whatever
    /// sends it has to supply that context.
    /// </summary>
    public class TrackingLooseLootItem
    {
        public string itemId { get; set; }
        public string templateId { get; set; }
        public string itemName { get; set; }
        public int price { get; set; }
        public int qty { get; set; }
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
        public bool inContainer { get; set; }
        public string containerName { get; set; }
    }
}
