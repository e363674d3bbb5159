/*
 * Holds the state of the single raid being recorded, shared with the hooks through static fields.
 * Begin resets that state and announces START; End closes it, flushes the player list and
 * announces END.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EFT;
using Il2CppInterop.Runtime.InteropTypes;
using static RaidReviewClient.RaidReviewPlugin;
using static RaidReviewClient.Tracker;

namespace RaidReviewClient;

internal static class Raid
{
    internal static readonly Dictionary<string, TrackingPlayer> Players = new();
    internal static readonly Stopwatch Clock = new();
    internal static bool InRaid;
    internal static string SessionId;
    internal static TrackingRaid Current;
    internal static IntPtr World;

    internal static void Begin(GameWorld world)
    {
        Player main = world.MainPlayer;
        World = world.Pointer;
        SessionId = Guid.NewGuid().ToString();
        Players.Clear();
        Clock.Restart();
        // The raid counts as SCAV only when the main player exists and is Savage; otherwise,
        // including when the main player is null, it is PMC.
        Current = new TrackingRaid
        {
            sessionId = SessionId,
            profileId = main?.ProfileId,
            time = DateTime.Now,
            detectedMods = DetectedMods,
            location = world.LocationId,

            type = (main != null && main.Side == EPlayerSide.Savage) ? "SCAV" : "PMC",
            timeInRaid = 0
        };
        // START is sent before InRaid is set, so no hook can emit records for this session ahead
        // of its START.
        Telemetry.Send("START", Current);
        InRaid = true;
        Logger.LogInfo($"[RAID-REVIEW] recording {world.LocationId} ({world.GetIl2CppType().Name}) as {SessionId}");
    }

    internal static void End(string exitStatus, string exitName)
    {
        // Calls after the first are ignored, so each session sends at most one END.
        if (!InRaid)
            return;
        InRaid = false;
        Clock.Stop();

        Current.exitStatus = exitStatus;
        Current.exitName = exitName ?? "UNKNOWN";
        Current.time = DateTime.Now;
        Current.timeInRaid = Clock.ElapsedMilliseconds;

        Tracker.StatusSweep();
        Telemetry.Send("PLAYER_CHECK", Players.Values.ToList());
        Telemetry.Send("END", Current);
        Logger.LogInfo($"[RAID-REVIEW] raid end: {Current.location} {exitStatus} '{Current.exitName}' {Current.timeInRaid / 1000}s, {Players.Count} players, {Telemetry.Sent} packets so far");

        Players.Clear();
        SessionId = null;
        World = IntPtr.Zero;
    }
}
