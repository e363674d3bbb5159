/*
 * Builds a per-frame snapshot of living players' positions and roles for the spawn hook, which may
 * ask many times in one frame. The list is rebuilt on the first call in a new frame and the same
 * instance is reused, so a list a caller holds is cleared by the next frame's first call.
 */
using System.Collections.Generic;
using Comfort.Common;
using EFT;
using UnityEngine;
using Player = EFT.Player;

namespace AbpsClient;

internal static class PlayerCache
{
    private static readonly List<Entry> Entries = new();
    private static int _frame = -1;

    internal struct Entry
    {
        public Vector3 Pos;
        public bool HumanPmc;
        public bool Scav;
        public bool ScavOrBoss;
    }

    internal static List<Entry> Get()
    {
        if (_frame == Time.frameCount)
            return Entries;
        _frame = Time.frameCount;
        Entries.Clear();

        var players = Singleton<GameWorld>.Instantiated ? Singleton<GameWorld>.Instance?.AllAlivePlayersList : null;
        if (players == null)
            return Entries;
        for (var i = 0; i < players.Count; i++)
        {
            var p = players[i];
            if (p == null)
                continue;
            var isPlayer = !p.IsAI;
            var side = p.Side;
            var role = p.Profile.Info.Settings.Role;
            // A human on the Savage side counts as a scav, so player scavs are spaced like AI
            // scavs.
            var isScav = side == EPlayerSide.Savage &&
                         (role == WildSpawnType.assault || role == WildSpawnType.assaultGroup || isPlayer);
            // Here a boss is any other Savage-side AI except the marksman role.
            var isBoss = p.IsAI && side == EPlayerSide.Savage && !isScav && role != WildSpawnType.marksman;
            Entries.Add(new Entry
            {
                Pos = p.Position,
                HumanPmc = isPlayer && side != EPlayerSide.Savage,
                Scav = isScav,
                ScavOrBoss = isScav || isBoss,
            });
        }
        return Entries;
    }
}
