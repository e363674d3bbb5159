// Stand-in for the game's own types (EFT, Comfort.Common, JsonType, BotProfileClient): a game
// world with players, bots, items, shots and loot, and the methods the plug-ins patch, with
// the parameter names their postfixes bind. Called members only.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Comfort.Common;
using EFT.Ballistics;
using EFT.InventoryLogic;
using Il2CppSystem.Collections.Generic;
using Dictionary = System.Collections.Generic.Dictionary<EFT.EBodyPart, float>;
using UnityEngine;

namespace Comfort.Common
{
    public static class Singleton<T> where T : class
    {
        public static T Instance { get; private set; }
        public static bool Instantiated => Instance != null;
        public static void Create(T instance) => Instance = instance;
        public static void Release(T instance) { if (ReferenceEquals(Instance, instance)) Instance = null; }
    }
}

namespace JsonType
{
    public enum BotDifficulty { normal, hard }

    // A map's bot settings, as loaded with the location.
    public class LocationSettings
    {
        public string Id;
        public int BotStart, BotStop = int.MaxValue;
        public int BotSpawnTimeOnMin, BotSpawnTimeOnMax, BotSpawnTimeOffMin, BotSpawnTimeOffMax;
        public int BotSpawnCountStep = 1, BotSpawnPeriodCheck = 15;
    }
}

namespace EFT
{
    public enum EPlayerSide { Usec = 1, Bear = 2, Savage = 4 }
    public enum EBodyPart { Head, Chest, Stomach, LeftArm, RightArm, LeftLeg, RightLeg, Common }
    public enum EDamageType { Bullet }
    public enum ExitStatus { Survived, Killed, Left }
    public enum EPlayerItems { Equipment }
    public enum GameStatus { Created, Started, Stopped }
    public enum WildSpawnType { marksman, assault, bossKilla, bossPartisan, exUsec, assaultGroup, pmcUSEC, pmcBEAR }

    public static class LocalizationExtensions
    {
        // Item names here are already plain text.
        public static string Localized(this string key) => key;
    }

    public interface IPlayer
    {
        string ProfileId { get; }
        Vector3 Position { get; }
    }

    public class Profile
    {
        public string Nickname;
        public EPlayerSide Side;
        public ProfileInfo Info = new();
    }

    public class ProfileInfo
    {
        public int Level = 1;
        public ProfileSettings Settings = new();
    }

    public class ProfileSettings
    {
        public WildSpawnType Role;
        public JsonType.BotDifficulty BotDifficulty = JsonType.BotDifficulty.normal;
    }

    public class AIData { public BotOwner BotOwner; }
    public class BotOwner { public BotsGroup BotsGroup; public BotBrain Brain = new(); }
    public class BotsGroup { public int Id; }

    public class BotBrain
    {
        public string Layer = "Patrol";
        public string ActiveLayerName() => Layer;
    }

    public struct BodyPartHealth { public float Current, Maximum; }

    public class HealthController
    {
        private readonly Dictionary _parts = new()
        {
            [EBodyPart.Head] = 35, [EBodyPart.Chest] = 85, [EBodyPart.Stomach] = 70, [EBodyPart.LeftArm] = 60,
            [EBodyPart.RightArm] = 60, [EBodyPart.LeftLeg] = 65, [EBodyPart.RightLeg] = 65
        };
        private static readonly Dictionary Max = new HealthController()._parts;

        public bool IsAlive => _parts[EBodyPart.Head] > 0 && _parts[EBodyPart.Chest] > 0;

        // Common is the whole body: the sum of its parts.
        public BodyPartHealth GetBodyPartHealth(EBodyPart part, bool rounded = false) => part == EBodyPart.Common
            ? new BodyPartHealth { Current = _parts.Values.Sum(), Maximum = Max.Values.Sum() }
            : new BodyPartHealth { Current = _parts[part], Maximum = Max[part] };

        public void ApplyDamage(EBodyPart part, float damage) => _parts[part] = Math.Max(0, _parts[part] - damage);
    }

    public class Inventory
    {
        private readonly System.Collections.Generic.List<Item> _equipment = new();

        public void Add(Item item, ItemContainer container)
        {
            item.Parent = new ItemAddress { Container = container };
            _equipment.Add(item);
        }

        public void Remove(Item item) { _equipment.Remove(item); item.Parent = null; }

        public Il2CppSystem.Collections.Generic.IEnumerable<Item> GetPlayerItems(EPlayerItems which) => new List<Item>(_equipment);
    }

    public class DamageInfo
    {
        public Item Weapon;
        public float Damage;
    }

    public class Player : MonoBehaviour, IPlayer
    {
        public string ProfileId { get; set; }
        public Profile Profile { get; set; } = new();
        public EPlayerSide Side => Profile.Side;
        public AIData AIData { get; set; }
        public bool IsAI => AIData != null;
        public bool IsYourPlayer { get; set; }
        public HealthController HealthController { get; } = new();
        public Inventory Inventory { get; } = new();
        public string KillerId { get; set; }
        public IPlayer iPlayer => this;
        public Vector3 Position { get => transform.position; set => transform.position = value; }
        public Vector3 LookDirection { get; set; } = Vector3.forward;

        // A player or bot standing in a new game object, with a hit collider on a child object.
        public static Player Create(string profileId, string nickname, EPlayerSide side, WildSpawnType role, bool ai, Vector3 position)
        {
            var player = new GameObject(nickname).AddComponent<Player>();
            player.ProfileId = profileId;
            player.Profile = new Profile { Nickname = nickname, Side = side, Info = { Settings = { Role = role } } };
            if (ai) player.AIData = new AIData { BotOwner = new BotOwner() };
            player.Position = position;
            var body = new GameObject("Body");
            body.transform.SetParent(player.transform, false);
            body.AddComponent<BallisticCollider>();
            return player;
        }

        public BallisticCollider Collider => transform.Find("Body").GetComponent<BallisticCollider>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBeenKilledByAggressor(IPlayer aggressor, DamageInfo damageInfo, EBodyPart bodyPart, EDamageType lethalDamageType)
        {
            KillerId = aggressor?.ProfileId;
            HealthController.ApplyDamage(EBodyPart.Head, float.MaxValue);
            Singleton<GameWorld>.Instance?.AllAlivePlayersList.Remove(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnItemAddedOrRemoved(Item item, ItemAddress location, bool added) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGameSessionEnd(ExitStatus exitStatus, string locationId, string exitName) { }

        // Moves an item into one of the player's containers and tells the game about it.
        public void PickUp(global::Interactive.LootItem loot, ItemContainer into)
        {
            Singleton<GameWorld>.Instance?.LootList.Remove(loot);
            Inventory.Add(loot.Item, into);
            OnItemAddedOrRemoved(loot.Item, loot.Item.Parent, true);
            Destroy(loot.gameObject);
        }

        // Uses up (or drops) an item the player holds.
        public void Discard(Item item)
        {
            var from = item.Parent;
            Inventory.Remove(item);
            OnItemAddedOrRemoved(item, from, false);
        }
    }

    public class GameWorld : MonoBehaviour
    {
        public string LocationId { get; set; }
        public Player MainPlayer { get; set; }
        public List<Player> AllAlivePlayersList { get; } = new();
        private readonly List<Player> _everExisted = new();
        public Il2CppSystem.Collections.Generic.IEnumerable<Player> AllPlayersEverExisted => _everExisted;
        public List<Il2CppSystem.Object> LootList { get; } = new();

        public void RegisterPlayer(Player player)
        {
            _everExisted.Add(player);
            AllAlivePlayersList.Add(player);
        }
    }

    public class ClientGameWorld : GameWorld
    {
        // Called for every shot fired in the raid, once its hit is known.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShotDelegate(Shot shotResult) { }
    }

    public class AbstractGame : MonoBehaviour
    {
        public GameStatus Status { get; set; } = GameStatus.Created;
        public float PastTime { get; set; }
    }

    public class LocalGame : AbstractGame
    {
        public NonWavesSpawnScenario _nonWavesSpawnScenario;

        private void Update()
        {
            if (Status != GameStatus.Started) return;
            PastTime += Time.deltaTime;
            _nonWavesSpawnScenario?.Update(PastTime);
        }
    }

    public class DifficultyWeights
    {
        public readonly System.Collections.Generic.Dictionary<JsonType.BotDifficulty, float> Weights = new() { [JsonType.BotDifficulty.normal] = 1 };

        public JsonType.BotDifficulty Random()
        {
            float pick = UnityEngine.Random.Range(0f, Weights.Values.Sum());
            foreach (var (difficulty, weight) in Weights)
                if ((pick -= weight) <= 0) return difficulty;
            return Weights.Keys.Last();
        }
    }

    // The game's own scav pacing outside the wave list: while enabled and started, one wave of
    // BotSpawnCountStep scavs every BotSpawnPeriodCheck seconds into a random zone.
    public class NonWavesSpawnScenario
    {
        public const float MIN_PERIOD_CHECK = 5f;
        public bool _started;
        public bool _Enabled_k__BackingField = true;
        public bool Enabled => _Enabled_k__BackingField;
        public BotsController _botsController;
        public JsonType.LocationSettings _location;
        public DifficultyWeights _botDifficultiesWights = new();
        private float _nextCheck;

        public void Run() { _started = true; _nextCheck = _location.BotStart; }

        internal void Update(float pastTime)
        {
            if (!Enabled || !_started || pastTime < _nextCheck || pastTime > _location.BotStop) return;
            _nextCheck = pastTime + Math.Max(MIN_PERIOD_CHECK, _location.BotSpawnPeriodCheck);
            if (_botsController.AliveAndLoadingBotsCount + _location.BotSpawnCountStep > _botsController._maxCount) return;
            _botsController.ActivateBotsByWave(new SpawnWave
            {
                BotsCount = _location.BotSpawnCountStep, Time = Time.time, Difficulty = _botDifficultiesWights.Random(),
                Side = EPlayerSide.Savage, WildSpawnType = WildSpawnType.assault, SpawnAreaName = ""
            });
        }
    }

    public class BotZone : MonoBehaviour
    {
        public string NameZone => name;
        public bool SnipeZone { get; set; }
    }

    public class SpawnWave
    {
        public int BotsCount;
        public float Time;
        public JsonType.BotDifficulty Difficulty;
        public bool IsPlayers;
        public EPlayerSide Side;
        public WildSpawnType WildSpawnType;
        public string SpawnAreaName;
        public bool WithCheckMinMax;
        public int ChanceGroup;
    }

    public class BotCreationData
    {
        public List<Profile> Profiles { get; } = new();
    }

    public class BotLocationModifier
    {
        public int NonWaveSpawnBotsLimitPerPlayerPvE = int.MaxValue;
    }

    public class BotSpawner
    {
        public BotZone[] _allBotZones = Array.Empty<BotZone>();
        public int MaxBots { get; private set; }
        public void SetMaxBots(int max) => MaxBots = max;
    }

    public class ZonesLeaveController
    {
        public int MaxBots { get; private set; }
        public void SetMaxBots(int max) => MaxBots = max;
    }

    // The live bots by the zone they spawned in.
    public class BotsClass
    {
        internal readonly System.Collections.Generic.List<(BotZone Zone, Player Bot)> All = new();

        public List<Player> GetListByZone(BotZone zone) =>
            new(All.Where(b => b.Zone == zone && b.Bot.HealthController.IsAlive).Select(b => b.Bot));
    }

    public class BotsController
    {
        public int _maxCount;
        public BotSpawner BotSpawner { get; } = new();
        public ZonesLeaveController ZonesLeaveController { get; } = new();
        public BotsClass Bots { get; } = new();
        public BotLocationModifier BotLocationModifier { get; set; } = new();
        public System.Collections.Generic.List<SpawnWave> ActivatedWaves { get; } = new();
        private int _spawned;

        public int AliveAndLoadingBotsCount => Bots.All.Count(b => b.Bot.HealthController.IsAlive);
        public int AliveLoadingDelayedBotsCount => AliveAndLoadingBotsCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSettings(int maxCount, JsonType.BotDifficulty difficulty)
        {
            _maxCount = maxCount;
            BotSpawner.SetMaxBots(maxCount);
            ZonesLeaveController.SetMaxBots(maxCount);
        }

        // Spawns the wave's bots in the named zone, or in a random one when no name is given.
        public void ActivateBotsByWave(SpawnWave wave)
        {
            ActivatedWaves.Add(wave);
            var zones = BotSpawner._allBotZones;
            var zone = zones.FirstOrDefault(z => z.NameZone == wave.SpawnAreaName)
                       ?? zones[UnityEngine.Random.Range(0, zones.Length)];
            for (int i = 0; i < wave.BotsCount; i++)
            {
                var bot = Player.Create($"bot{++_spawned}-{zone.NameZone}", $"{wave.WildSpawnType} {_spawned}", wave.Side, wave.WildSpawnType, true, zone.transform.position);
                bot.Profile.Info.Settings.BotDifficulty = wave.Difficulty;
                Bots.All.Add((zone, bot));
                Singleton<GameWorld>.Instance?.RegisterPlayer(bot);
            }
        }
    }
}

namespace EFT.Game.Spawning
{
    public interface ISpawnPoint
    {
        Vector3 Position { get; }
    }

    public class SpawnPoint : ISpawnPoint
    {
        public Vector3 Position { get; set; }
    }

    public class SpawnSystem
    {
        // The game's own check; the stand-in accepts any point.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsValidSpawn(ISpawnPoint spawnPoint, BotCreationData profileData) => spawnPoint != null;
    }
}

namespace EFT.InventoryLogic
{
    public class Item : Il2CppSystem.Object
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..24];
        public string TemplateId { get; set; }
        public string ShortName { get; set; }
        public int StackObjectsCount { get; set; } = 1;
        public bool QuestItem { get; set; }
        public ItemAddress Parent { get; set; }
    }

    public class CompoundItem : Item
    {
        public Grid[] Grids { get; set; } = Array.Empty<Grid>();
    }

    public class Weapon : CompoundItem { }
    public class AmmoItem : Item { }
    public class MedsItem : Item { }

    public class ItemContainer
    {
        public string ID { get; set; }
    }

    public class Grid : ItemContainer
    {
        public List<Item> Items { get; } = new();
    }

    public class ItemAddress
    {
        public ItemContainer Container { get; set; }
    }
}

namespace EFT.Ballistics
{
    public class BallisticCollider : MonoBehaviour { }

    public class Shot
    {
        public Player Player;
        public Item Weapon;
        public Item Ammo;
        public Vector3 MasterOrigin;
        public Vector3 HitPoint;
        public BallisticCollider HittedBallisticCollider;
    }
}

// The plug-in names these Interactive.LootItem / Interactive.LootableContainer.
namespace Interactive
{
    using EFT.InventoryLogic;

    public class LootItem : MonoBehaviour
    {
        public Item Item { get; set; }
    }

    public class ItemOwner
    {
        public Item RootItem { get; set; }
    }

    public class LootableContainer : MonoBehaviour
    {
        public ItemOwner ItemOwner { get; set; }
    }
}

namespace EFT.UI
{
    public class TraderScreensGroup : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() { }
    }
}

// Only imported by a plug-in; nothing from it is called.
namespace EFT.AssetsManager { public class AssetPoolObject : UnityEngine.MonoBehaviour { } }

// Loads the bot profiles when a raid starts.
public class BotProfileClient
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryLoadBotsProfilesOnStart() => true;
}
