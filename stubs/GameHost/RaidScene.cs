// The game's side of a raid on the stand-in world: loading (bot profiles, the bots controller,
// the world and its players, loot), the events a raid brings (moves, shots, kills, pickups)
// and the session end, calling the same game methods the plug-ins patch.
using Comfort.Common;
using EFT;
using EFT.Ballistics;
using EFT.Game.Spawning;
using EFT.InventoryLogic;
using Interactive;
using JsonType;
using UnityEngine;
using UnityEngine.Scripting;

namespace GameHost;

public sealed class RaidScene
{
    public ClientGameWorld World { get; private set; }
    public LocalGame Game { get; private set; }
    public BotsController BotsController { get; private set; }
    public NonWavesSpawnScenario Scenario { get; private set; }
    public SpawnSystem SpawnSystem { get; } = new();
    public Player Main { get; private set; }
    private readonly List<GameObject> _objects = new();

    // Zones bots spawn in: two open ones and a sniper zone.
    public static readonly (string Name, Vector3 Position, bool Snipe)[] Zones =
    {
        ("ZoneDormitory", new Vector3(100, 0, 100), false),
        ("ZoneGasStation", new Vector3(-100, 0, 50), false),
        ("ZoneSnipeTower", new Vector3(0, 20, 200), true),
    };

    public static RaidScene Load(string locationId, string mainProfileId, EPlayerSide side = EPlayerSide.Usec,
        int maxBots = 30, LocationSettings location = null)
    {
        var scene = new RaidScene();
        new BotProfileClient().TryLoadBotsProfilesOnStart();
        scene.World = scene.Add(new GameObject("GameWorld")).AddComponent<ClientGameWorld>();
        scene.World.LocationId = locationId;
        Singleton<GameWorld>.Create(scene.World);

        scene.BotsController = new BotsController();
        scene.BotsController.BotSpawner._allBotZones = Zones.Select(z =>
        {
            var zone = scene.Add(new GameObject(z.Name)).AddComponent<BotZone>();
            zone.transform.position = z.Position;
            zone.SnipeZone = z.Snipe;
            return zone;
        }).ToArray();
        scene.BotsController.SetSettings(maxBots, BotDifficulty.normal);

        scene.Scenario = new NonWavesSpawnScenario
        {
            _botsController = scene.BotsController,
            _location = location ?? new LocationSettings { Id = locationId }
        };
        scene.Game = scene.Add(new GameObject("LocalGame")).AddComponent<LocalGame>();
        scene.Game._nonWavesSpawnScenario = scene.Scenario;
        Singleton<AbstractGame>.Create(scene.Game);

        scene.Main = scene.AddPlayer(mainProfileId, "Player", side, side == EPlayerSide.Savage ? WildSpawnType.assault : WildSpawnType.pmcUSEC, false, Vector3.zero);
        scene.Main.IsYourPlayer = true;
        scene.World.MainPlayer = scene.Main;
        return scene;
    }

    private GameObject Add(GameObject go)
    {
        _objects.Add(go);
        return go;
    }

    public Player AddPlayer(string profileId, string nickname, EPlayerSide side, WildSpawnType role, bool ai, Vector3 position, int level = 1)
    {
        var player = Player.Create(profileId, nickname, side, role, ai, position);
        player.Profile.Info.Level = level;
        Add(player.gameObject);
        World.RegisterPlayer(player);
        return player;
    }

    public static T NewItem<T>(string name, string templateId) where T : Item, new() =>
        new() { ShortName = name, TemplateId = templateId };

    public LootItem AddLoose(Item item, Vector3 position)
    {
        var loot = Add(new GameObject("Loot " + item.ShortName)).AddComponent<LootItem>();
        loot.Item = item;
        loot.transform.position = position;
        World.LootList.Add(loot);
        return loot;
    }

    public LootableContainer AddContainer(string name, Vector3 position, params Item[] items)
    {
        var grid = new Grid { ID = "main" };
        foreach (var item in items)
        {
            grid.Items.Add(item);
            item.Parent = new ItemAddress { Container = grid };
        }
        var container = Add(new GameObject(name)).AddComponent<LootableContainer>();
        container.ItemOwner = new ItemOwner { RootItem = new CompoundItem { ShortName = name, TemplateId = "container", Grids = new[] { grid } } };
        container.transform.position = position;
        World.LootList.Add(container);
        return container;
    }

    // The raid goes live: the game starts its bot pacing and turns its own GC off.
    public void Start()
    {
        Game.Status = GameStatus.Started;
        Scenario.Run();
        GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
    }

    // A shot from shooter that kills target.
    public void Shoot(Player shooter, Player target, Weapon weapon, AmmoItem ammo, EBodyPart part)
    {
        var up = new Vector3(0, 1.5f, 0);
        World.ShotDelegate(new Shot
        {
            Player = shooter, Weapon = weapon, Ammo = ammo,
            MasterOrigin = shooter.Position + up,
            HitPoint = target.Position + up,
            HittedBallisticCollider = target.Collider
        });
        target.OnBeenKilledByAggressor(shooter, new DamageInfo { Weapon = weapon, Damage = 80 }, part, EDamageType.Bullet);
    }

    public bool IsValidSpawn(WildSpawnType role, Vector3 position)
    {
        var data = new BotCreationData();
        data.Profiles.Add(new Profile { Info = { Settings = { Role = role } } });
        return SpawnSystem.IsValidSpawn(new SpawnPoint { Position = position }, data);
    }

    public void End(ExitStatus status, string exitName)
    {
        Main.OnGameSessionEnd(status, World.LocationId, exitName);
        Game.Status = GameStatus.Stopped;
    }

    // Back to the menu: the world and everything in it go away.
    public void Unload()
    {
        Singleton<GameWorld>.Release(World);
        Singleton<AbstractGame>.Release(Game);
        foreach (var go in _objects) UnityEngine.Object.Destroy(go);
        GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
    }
}
