/*
 * Runs scav waves itself, in place of the game's own pacing, for each local raid. Update finds the
 * current LocalGame, and when its pointer changes, Attach resets all pacing state and switches off
 * the stock scenario. Tick then alternates active and quiet windows from the location's timing
 * ranges. During an active window it spawns one scav per check while the bot count stays under the
 * cap less the soft cap. PickZone supplies a zone under the per-zone scav cap, and every 60 real
 * seconds Update logs the counts from Hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Comfort.Common;
using EFT;
using Il2CppInterop.Runtime.Attributes;
using JsonType;
using Player = EFT.Player;
using UnityEngine;

namespace AbpsClient;

// Paces scav waves from MonoBehaviour time using the stock NonWavesSpawnScenario's
// location settings, against BotsController.AliveLoadingDelayedBotsCount, activating
// scavs through the stock BotsController.ActivateBotsByWave.
public class ScavWaveDriver : MonoBehaviour
{
    /// <summary>
    /// The pointer constructor lets Il2CppInterop wrap the native object behind this injected
    /// component.
    /// </summary>
    public ScavWaveDriver(IntPtr ptr) : base(ptr) { }

    private IntPtr _game;
    private NonWavesSpawnScenario _scenario;
    private bool _isSpawnTime;
    private float? _toggleAt;
    private float _lastCheck;
    private float _period;
    private bool _maxWasReached;
    private double _spawnedPerPlayer;
    private List<BotZone> _zones;
    private float _nextLog;
    private int _spawned;

    private void Update()
    {
        try
        {
            var game = Singleton<AbstractGame>.Instantiated ? Singleton<AbstractGame>.Instance : null;
            var local = game?.TryCast<LocalGame>();
            if (local == null)
            {
                // Outside a local game the state clears, so the next game always goes through
                // Attach.
                _game = IntPtr.Zero;
                _scenario = null;
                return;
            }
            if (local.Pointer != _game)
                Attach(local);
            // Nothing runs until the stock scenario reports that it has started.
            if (_scenario == null || !_scenario._started)
                return;
            Tick(local);

            if (Time.realtimeSinceStartup >= _nextLog)
            {
                _nextLog = Time.realtimeSinceStartup + 60f;
                var bc = _scenario._botsController;
                AbpsPlugin.Logger.LogInfo($"[ABPS] t={game.PastTime:0}s alive+loading={bc.AliveAndLoadingBotsCount}/{bc._maxCount} wave {(_isSpawnTime ? "ACTIVE" : "quiet")} scavs spawned={_spawned} | " +
                    string.Join(" ", Hooks.Counts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}")));
            }
        }
        catch (Exception ex)
        {
            AbpsPlugin.Logger.LogError($"[ABPS] scav waves: {ex}");
            // After an error, pacing stays off for this game, since Attach runs again only when a
            // different game pointer appears.
            _scenario = null;
        }
    }

    private void Attach(LocalGame local)
    {
        _game = local.Pointer;
        _scenario = local._nonWavesSpawnScenario;
        _isSpawnTime = false;
        _toggleAt = null;
        _lastCheck = 0f;
        // The first check interval is the stock minimum, or 1 second if that minimum is smaller.
        _period = Math.Max(NonWavesSpawnScenario.MIN_PERIOD_CHECK, 1f);
        _maxWasReached = false;
        _spawnedPerPlayer = 0;
        _zones = null;
        _spawned = 0;
        // Counters are cleared for each game so the periodic log covers only this raid.
        Hooks.Counts.Clear();
        if (_scenario == null)
            return;
        // Disable the stock pacing loop on the same stock object.
        _scenario._Enabled_k__BackingField = false;
        AbpsPlugin.Logger.LogInfo($"[ABPS] scav waves: stock NonWavesSpawnScenario disabled, ABPS pacing active ({_scenario._location?.Id})");
    }

    private void Tick(LocalGame game)
    {
        var location = _scenario._location;
        var bc = _scenario._botsController;
        if (location == null || bc == null)
            return;
        var t = game.PastTime;
        // Outside the location's bot start and stop times no window toggles and nothing spawns, so
        // the window state is frozen.
        if (t < location.BotStart || t > location.BotStop)
            return;

        // Toggle wave windows with the location's own on/off ranges.
        if (!_toggleAt.HasValue || _toggleAt.Value <= t)
        {
            // On the first tick _toggleAt is null and the flag flips from false, so the raid opens
            // with an active window.
            _isSpawnTime = !_isSpawnTime;
            _toggleAt = t + (_isSpawnTime
                ? UnityEngine.Random.Range(location.BotSpawnTimeOnMin, location.BotSpawnTimeOnMax)
                : UnityEngine.Random.Range(location.BotSpawnTimeOffMin, location.BotSpawnTimeOffMax));
            if (AbpsPlugin.DebugLogging.Value)
                AbpsPlugin.Logger.LogInfo($"[ABPS] scav waves {(_isSpawnTime ? "active" : "quiet")} until {_toggleAt.Value:0}s");
        }
        // _lastCheck holds the game time of the last check, and checks are spaced by _period.
        if (!_isSpawnTime || t - _lastCheck < _period)
            return;
        _lastCheck = t;

        var maxCount = bc._maxCount;
        var softCap = AbpsPlugin.SoftCap.Value;
        // This is the room left below the soft cap. With a cap of 23, a soft cap of 3 and 18 bots
        // alive, loading or delayed, 2 remain and one scav spawns.
        var remaining = maxCount - softCap - bc.AliveLoadingDelayedBotsCount;
        // After the hard cap was hit, waves wait until at least BotSpawnCountStep slots free up
        // below the soft cap, then resume checking every 15 seconds.
        if (_maxWasReached)
        {
            if (remaining < location.BotSpawnCountStep)
                return;
            _period = 15f;
            _maxWasReached = false;
        }
        else if (remaining <= 0)
        {
            _period = Math.Max(location.BotSpawnPeriodCheck, 15f);
            // The hard-cap flag is set only when alive and loading bots fill the full cap, not
            // just the soft cap; otherwise checks simply slow to at least 15 seconds.
            _maxWasReached = maxCount - bc.AliveAndLoadingBotsCount <= 0;
            return;
        }

        // Per-player wave limit from the raid's BotsController.BotLocationModifier.
        var perPlayerLimit = bc.BotLocationModifier?.NonWaveSpawnBotsLimitPerPlayerPvE ?? int.MaxValue;
        if (_spawnedPerPlayer >= perPlayerLimit)
            return;

        var zoneId = PickZone(bc);
        // Each wave is one assault scav. PScavChance is a percent roll, so at 20, a roll from 0 to
        // 99 below 20 makes a player scav one time in five. An empty zone name comes through when
        // PickZone finds every zone full.
        var wave = new SpawnWave
        {
            BotsCount = 1,
            Time = Time.time,
            Difficulty = _scenario._botDifficultiesWights?.Random() ?? BotDifficulty.normal,
            IsPlayers = UnityEngine.Random.Range(0, 100) < AbpsPlugin.PScavChance.Value,
            Side = EPlayerSide.Savage,
            WildSpawnType = WildSpawnType.assault,
            SpawnAreaName = zoneId,
            WithCheckMinMax = false,
            ChanceGroup = 0,
        };
        bc.ActivateBotsByWave(wave);
        _spawned++;
        Hooks.Count("waveScav");
        // Each scav adds a share split across living humans, so with two humans a per-player limit
        // of 10 is reached after 20 scavs.
        _spawnedPerPlayer += 1.0 / Math.Max(1, HumanCount());
    }

    // Random non-sniper zone holding fewer wave scavs than the zone cap; empty when all are full.
    private string PickZone(BotsController bc)
    {
        // Built once per game, since Attach clears it.
        _zones ??= bc.BotSpawner._allBotZones.Where(z => z != null && !z.SnipeZone).ToList();
        // Ordering by random values shuffles the zones, so the first zone under the cap is a
        // random pick.
        foreach (var zone in _zones.OrderBy(_ => UnityEngine.Random.value))
        {
            var active = bc.Bots.GetListByZone(zone);
            var scavsHere = 0;
            if (active != null)
                for (var i = 0; i < active.Count; i++)
                    if (active[i] != null && active[i].Profile.Info.Settings.Role == WildSpawnType.assault)
                        scavsHere++;
            if (scavsHere < AbpsPlugin.ZoneCap.Value)
                return zone.NameZone;
        }
        return "";
    }

    private static int HumanCount()
    {
        var players = Singleton<GameWorld>.Instance?.AllAlivePlayersList;
        var count = 0;
        // With no player list the divisor falls back to 1; an empty list returns 0, which Tick
        // raises to 1.
        if (players == null)
            return 1;
        for (var i = 0; i < players.Count; i++)
            if (players[i] != null && !players[i].IsAI)
                count++;
        return count;
    }
}
