// Stand-in for the game's world (global namespace): World, WorldGenerator, Heightmap, ZoneSystem and global keys,
// EnvMan, RandEventSystem (raids), Location, DungeonGenerator, DungeonDB, Room, RandomSpawn, RandomObject,
// Minimap, SaveSystem, and the small shared helpers (Utils, Vector2i, StringExtensionMethods, FileHelpers). A plain
// world: flat meadows above the sea, no generated terrain; the locations of the game's data stand where the data puts
// them. EnvSetup is a weather and SpawnSystem spawns creatures around the players over time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SoftReferenceableAssets;
using UnityEngine;

public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, WorldLevel, EventRate, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate,
    SkillGainRate, SkillReductionRate, EnemySpeedSize, EnemyLevelUpRate, PlayerEvents, Fire, DeathKeepEquip,
    DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, NoBuildCost, NoCraftCost, AllPiecesUnlocked,
    NoWorkbench, AllRecipesUnlocked, WorldLevelLockedTools, PassiveMobs, NoMap, NoPortals, NoBossPortals,
    DungeonBuild, TeleportAll, Preset, NonServerOption, defeated_bonemass, defeated_gdking, defeated_goblinking,
    defeated_dragon, defeated_eikthyr, defeated_queen, defeated_fader, Count
}

public enum SaveDataType { World, Character }

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

/// <summary>A saved world: its name, id and where its files live.</summary>
public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World() { }
    public World(string name)
    {
        m_name = name;
        m_seedName = name;
        m_seed = name.GetStableHashCode();
        m_uid = m_seed;
    }
}

/// <summary>The world's shape: flat meadows at one height, above the sea.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float LandHeight = 32f;
    private readonly World m_world;
    public WorldGenerator(World world) { m_world = world; instance = this; }
    public float GetHeight(float wx, float wy) => LandHeight;
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => Heightmap.Biome.Meadows;
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
}

/// <summary>A piece of terrain. The flat world has one, under everything.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private void Awake()
    {
        s_heightmaps.Add(this);
        // The ground under the whole flat world, its top at the land height.
        var ground = gameObject.AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, WorldGenerator.LandHeight - 1f, 0f);
        ground.size = new Vector3(100000f, 2f, 100000f);
    }
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Count > 0 ? s_heightmaps[0] : null;
    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => FindBiome(point);
    public bool IsCultivated(Vector3 worldPos) => false;
    public float GetCultivationMask(Vector3 worldPos) => 0f;
}

/// <summary>The world's zones, its locations and the global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public class ZoneLocation
    {
        public string m_prefabName = "";
    }

    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null) new WorldGenerator(ZNet.World ?? new World("world"));
        if (Heightmap.FindHeightmap(Vector3.zero) == null) new GameObject("Terrain").AddComponent<Heightmap>();
        if (FindObjectOfType<SpawnSystem>() == null) new GameObject("_ZoneCtrl").AddComponent<SpawnSystem>();
    }

    /// <summary>
    /// The world's locations: each of the game's data is placed once, at the spot the data gives (the game's generator
    /// picks spots by the world's seed), and kept in <see cref="m_locationInstances"/> by its zone.
    /// </summary>
    private void Start()
    {
        foreach (var (prefab, at) in VanillaPrefabs.Locations)
        {
            Instantiate(prefab, at, Quaternion.identity);
            m_locationInstances[GetZone(at)] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefab.name }, m_position = at };
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The 64 m zone a point is in.</summary>
    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : WorldGenerator.LandHeight;
        return true;
    }

    public float GetGroundHeight(Vector3 p) { GetGroundHeight(p, out float h); return h; }
    public bool IsZoneLoaded(Vector3 point) => true;

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name)
    {
        string key = name.ToLowerInvariant();
        m_globalKeys.RemoveWhere(k => k == key || k.StartsWith(key + " "));
    }
    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString()) || GetGlobalKey(key, out string _);

    /// <summary>A key with a value is kept as "name value".</summary>
    public bool GetGlobalKey(string name, out string value)
    {
        string prefix = name.ToLowerInvariant() + " ";
        foreach (string k in m_globalKeys)
            if (k.StartsWith(prefix)) { value = k.Substring(prefix.Length); return true; }
        value = "";
        return false;
    }

    public bool GetGlobalKey(GlobalKeys key, out string value) => GetGlobalKey(key.ToString(), out value);

    /// <summary>The game's rates follow the world modifiers again (the plain world has none, so they are the defaults).</summary>
    public void UpdateWorldRates() => Game.instance?.UpdateWorldRates();
}

/// <summary>One weather: whether its rain wets, and whether it chills always or at night.</summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isColdAtNight;
}

/// <summary>Day and night, the weather and the wind.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public long m_environmentDuration = 666L;
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_isColdAtNight = true }, new EnvSetup { m_name = "Rain", m_isWet = true, m_isColdAtNight = true },
        new EnvSetup { m_name = "Misty", m_isColdAtNight = true }, new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_isColdAtNight = true },
    };
    private EnvSetup m_currentEnv;
    private Vector3 m_windDir = Vector3.forward;

    private void Awake() => instance = this;

    private void Update()
    {
        if (ZNet.instance != null) UpdateEnvironment((long)ZNet.instance.GetTimeSeconds(), Heightmap.Biome.Meadows);
    }

    /// <summary>Each period of m_environmentDuration has one weather, picked by a chance seeded with the period.</summary>
    private void UpdateEnvironment(long sec, Heightmap.Biome biome)
        => m_currentEnv = m_environments[new System.Random((int)(sec / m_environmentDuration)).Next(m_environments.Count)];

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public static bool IsWet() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;
    public static bool IsCold() => instance != null && instance.m_currentEnv != null
        && (instance.m_currentEnv.m_isCold || instance.m_currentEnv.m_isColdAtNight && instance.IsNight());

    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public int GetDay() => ZNet.instance != null ? GetDay(ZNet.instance.GetTimeSeconds()) : 0;

    /// <summary>The fraction of the day gone, 0 at midnight.</summary>
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public bool IsNight() { float f = GetDayFraction(); return f < 0.25f || f > 0.75f; }
    /// <summary>Time goes on to the next morning (at once; the game runs it by fast for a few seconds).</summary>
    public void SkipToMorning()
    {
        double t = ZNet.instance.GetTimeSeconds();
        ZNet.instance.SetNetTime((Math.Floor(t / m_dayLengthSec - 0.25) + 1.25) * m_dayLengthSec);
    }

    public static bool CanSleep() => instance != null && instance.IsNight();
    public Vector3 GetWindDir() => m_windDir;
}

/// <summary>
/// Spawns the world's creatures around the players: every 4 seconds each spawner whose interval has passed spawns by
/// its chance, at its time of day, 40 to 80 m from a player out in the world, until as many of its creatures as it
/// allows are around; a spawned creature may level up. The flat world's list: boars by day, greylings at night.
/// </summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_groundOffset = 0.5f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_overrideLevelupChance = -1f;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>
    {
        new SpawnData { m_name = "Boar", m_maxSpawned = 2, m_spawnInterval = 120f, m_spawnAtNight = false, m_maxLevel = 3 },
        new SpawnData { m_name = "Greyling", m_maxSpawned = 2, m_spawnInterval = 120f, m_spawnAtDay = false, m_maxLevel = 3 },
    };
    private readonly Dictionary<SpawnData, double> m_lastSpawn = new Dictionary<SpawnData, double>();

    private void Awake()
    {
        foreach (SpawnData critter in m_spawners)
            if (critter.m_prefab == null && ZNetScene.instance != null) critter.m_prefab = ZNetScene.instance.GetPrefab(critter.m_name);
        InvokeRepeating(nameof(UpdateSpawning), 10f, 4f);
    }

    private void UpdateSpawning()
    {
        if (ZNet.instance == null || EnvMan.instance == null || ZoneSystem.instance == null) return;
        List<Player> players = Player.GetAllPlayers().FindAll(p => !p.InInterior() && !p.IsDead());
        if (players.Count == 0) return;
        double now = ZNet.instance.GetTimeSeconds();
        bool night = EnvMan.instance.IsNight();
        foreach (SpawnData critter in m_spawners)
        {
            if (!critter.m_enabled || critter.m_prefab == null || !(night ? critter.m_spawnAtNight : critter.m_spawnAtDay)) continue;
            if (m_lastSpawn.TryGetValue(critter, out double last) && now - last < critter.m_spawnInterval) continue;
            m_lastSpawn[critter] = now;
            if (UnityEngine.Random.Range(0f, 100f) > critter.m_spawnChance) continue;
            Vector3 center = players[UnityEngine.Random.Range(0, players.Count)].transform.position;
            int around = Character.GetAllCharacters().FindAll(c => Utils.GetPrefabName(c.gameObject) == critter.m_prefab.name
                && new Vector2(c.transform.position.x - center.x, c.transform.position.z - center.z).magnitude <= 80f).Count;
            if (around >= critter.m_maxSpawned) continue;
            Vector3 at = center + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(40f, 80f);
            at.y = ZoneSystem.instance.GetGroundHeight(at) + critter.m_groundOffset;
            Spawn(critter, at, false);
        }
    }

    /// <summary>The chance, in percent, that a spawn goes up a level: the creature's own, or 10, times the world's level-up rate.</summary>
    public static float GetLevelUpChance(SpawnData creature) => (creature.m_overrideLevelupChance >= 0f ? creature.m_overrideLevelupChance : 10f) * Game.m_enemyLevelUpRate;

    /// <summary>Spawns the creature there, raised a level at a time by chance, up to its maximum.</summary>
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        Character c = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity).GetComponent<Character>();
        int level = critter.m_minLevel;
        while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= GetLevelUpChance(critter)) level++;
        if (c != null && level > 1) c.SetLevel(level);
    }
}

/// <summary>A raid: its name and how long it lasts, and where it came.</summary>
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public string m_startMessage = "";
    public Vector3 m_pos;

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

/// <summary>The world's raids: every m_eventIntervalMin minutes, at m_eventChance percent, a random event comes to where
/// a player stands.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 25f;
    /// <summary>The game's raids (one here, the scene's first).</summary>
    public List<RandomEvent> m_events = new List<RandomEvent> { new RandomEvent { m_name = "army_eikthyr", m_startMessage = "$enemy_eikthyr_army" } };
    private float m_eventTimer;
    private RandomEvent m_randomEvent;

    private void Awake() => instance = this;

    private void FixedUpdate() => UpdateRandomEvent(Time.fixedDeltaTime);

    private void UpdateRandomEvent(float dt)
    {
        m_eventTimer += dt;
        if (m_randomEvent != null && (m_randomEvent.m_duration -= dt) <= 0f) m_randomEvent = null;
        if (m_eventTimer <= m_eventIntervalMin * 60f) return;
        m_eventTimer = 0f;
        if (UnityEngine.Random.Range(0f, 100f) > m_eventChance) return;
        List<KeyValuePair<RandomEvent, Vector3>> possible = GetPossibleRandomEvents();
        if (possible.Count > 0)
        {
            KeyValuePair<RandomEvent, Vector3> chosen = possible[UnityEngine.Random.Range(0, possible.Count)];
            SetRandomEvent(chosen.Key, chosen.Value);
        }
    }

    private List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        var possible = new List<KeyValuePair<RandomEvent, Vector3>>();
        List<ZDO> characters = ZNet.instance.GetAllCharacterZDOS();
        foreach (RandomEvent ev in m_events)
        {
            if (!ev.m_enabled || !ev.m_random) continue;
            List<Vector3> points = GetValidEventPoints(ev, characters);
            if (points.Count > 0) possible.Add(new KeyValuePair<RandomEvent, Vector3>(ev, points[UnityEngine.Random.Range(0, points.Count)]));
        }
        return possible;
    }

    /// <summary>Where the event may come: where each player stands, out in the world.</summary>
    private List<Vector3> GetValidEventPoints(RandomEvent ev, List<ZDO> characters)
    {
        var points = new List<Vector3>();
        foreach (ZDO zdo in characters)
        {
            Player player = ZNetScene.instance.FindInstance(zdo)?.GetComponent<Player>();
            if (player != null && player.transform.position.y < 3000f) points.Add(player.transform.position);
        }
        return points;
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev?.Clone();
        if (m_randomEvent == null) return;
        m_randomEvent.m_pos = pos;
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, m_randomEvent.m_startMessage);
    }
}

/// <summary>A placed location (a dungeon entrance, a trader's camp...).</summary>
public class Location : MonoBehaviour
{
    private static List<Location> s_allLocations = new List<Location>();
    public bool m_hasInterior;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public static Location GetZoneLocation(Vector3 point)
    {
        foreach (Location loc in s_allLocations)
            if (loc != null && Vector3.Distance(loc.transform.position, point) <= loc.m_exteriorRadius) return loc;
        return null;
    }
}

/// <summary>Builds a dungeon's rooms; the rooms it placed are kept in its ZDO.</summary>
public class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm { Dungeon, CampGrid, CampRadial }
    public Algorithm m_algorithm;
    public Room.Theme m_themes = Room.Theme.Crypt;
    public bool m_useCustomInteriorTransform;
    public bool m_addBaseSeedToRandomSpawn;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>A dungeon placed for the first time is generated (one that has its rooms already keeps them).</summary>
    private void Start()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData, out byte[] _)) Generate();
    }

    /// <summary>
    /// Places the rooms of its themes, one after another 20 m apart from its own spot, with what they hold, and keeps
    /// them in its ZDO as the game does: their count, then each one's hash, position and rotation (Euler angles).
    /// </summary>
    public void Generate()
    {
        var data = new MemoryStream();
        var rooms = DungeonDB.instance.GetRooms().FindAll(r => (r.m_prefab.Asset.GetComponent<Room>().m_theme & m_themes) != 0);
        using (var w = new BinaryWriter(data))
        {
            w.Write(rooms.Count);
            for (int i = 0; i < rooms.Count; i++)
            {
                Vector3 pos = transform.position + transform.forward * (20f * i);
                Instantiate(rooms[i].m_prefab.Asset, pos, transform.rotation);
                w.Write(rooms[i].Hash);
                foreach (float f in new[] { pos.x, pos.y, pos.z, transform.eulerAngles.x, transform.eulerAngles.y, transform.eulerAngles.z }) w.Write(f);
            }
        }
        m_nview.GetZDO().Set(ZDOVars.s_roomData, data.ToArray());
    }

    public int GetSeed() => WorldGenerator.instance != null && ZNet.World != null ? ZNet.World.m_seed : 0;
}

/// <summary>The dungeon rooms of the game's data, by hash.</summary>
public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;

    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
        public int Hash => m_prefab.Name.GetStableHashCode();
    }

    private readonly Dictionary<int, RoomData> m_roomByHash = new Dictionary<int, RoomData>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject room in VanillaPrefabs.Rooms)
        {
            var data = new RoomData { m_prefab = new SoftReference<GameObject>(room) };
            m_roomByHash[data.Hash] = data;
        }
    }

    public List<RoomData> GetRooms() => new List<RoomData>(m_roomByHash.Values);
    public RoomData GetRoom(int hash) => m_roomByHash.TryGetValue(hash, out RoomData room) ? room : null;
}

/// <summary>A dungeon room's prefab part: the kinds of dungeon it belongs to.</summary>
public class Room : MonoBehaviour
{
    [Flags]
    public enum Theme { None = 0, Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 16, MeadowsVillage = 32, MeadowsFarm = 64, DvergerTown = 128 }
    public Theme m_theme = Theme.Crypt;
}

/// <summary>An object that is there or not, by chance.</summary>
public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;
    public void Prepare() { }
    public void Randomize(Vector3 worldPos, Location location, DungeonGenerator dg)
        => gameObject.SetActive(UnityEngine.Random.Range(0f, 100f) <= m_chanceToSpawn);
}

/// <summary>Keeps one of its objects, picked by chance.</summary>
public class RandomObject : MonoBehaviour
{
    public GameObject[] m_objects = new GameObject[0];
    public void Randomize(Vector3 worldPos, Location location, DungeonGenerator dg)
    {
        if (m_objects.Length == 0) return;
        int keep = UnityEngine.Random.Range(0, m_objects.Length);
        for (int i = 0; i < m_objects.Length; i++) if (m_objects[i] != null) m_objects[i].SetActive(i == keep);
    }
}

/// <summary>The map: explored pixels and pins.</summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinNameData
    {
        public TMPro.TMP_Text PinNameText;
        public RectTransform PinNameRectTransform;
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
        public PinNameData m_NamePinData;
        public RectTransform m_uiElement;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public List<SpriteData> m_icons = new List<SpriteData>();
    private List<PinData> m_pins = new List<PinData>();
    private BitArray m_explored;
    private BitArray m_exploredOthers;
    private MapMode m_mode = MapMode.Small;
    private Vector3 m_mapCenter;
    private Vector3 m_lastScreenPoint;

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null) UpdateExplore(Time.deltaTime, p);
        // M opens the large map and closes it again; Escape closes it too.
        if (ZInput.GetButtonDown("Map") || m_mode == MapMode.Large && Input.GetKeyDown(KeyCode.Escape)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        // A left click on the large map is the map's.
        if (m_mode == MapMode.Large && Input.GetKeyDown(KeyCode.Mouse0)) OnMapLeftClick();
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public void SetMapMode(MapMode mode) => m_mode = mode;
    public void ShowPointOnMap(Vector3 point) { m_mapCenter = point; SetMapMode(MapMode.Large); }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author, m_NamePinData = new PinNameData() };
        pin.m_icon = m_icons.Find(s => s.m_name == type)?.m_icon;
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private void UpdateExplore(float dt, Player player) => Explore(player.transform.position, m_exploreRadius);

    private void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int px, out int py);
        for (int y = py - r; y <= py + r; y++)
            for (int x = px - r; x <= px + r; x++)
                if (new Vector2(x - px, y - py).magnitude <= r) Explore(x, y);
    }

    private bool Explore(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        int i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        return true;
    }

    private void WorldToPixel(Vector3 p, out int px, out int py)
    {
        px = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2);
        py = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2);
    }

    /// <summary>The large map shows the world around its centre, one pixel of the map a screen pixel.</summary>
    private Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        Vector3 fromCenter = screen - new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        return m_mapCenter + new Vector3(fromCenter.x * m_pixelSize, 0f, fromCenter.y * m_pixelSize);
    }

    private float PinInteractRadius => m_pixelSize * 2f;

    private void OnMapLeftClick() => m_lastScreenPoint = ZInput.pointerPosition;
    private void OnMapDblClick() => m_lastScreenPoint = ZInput.pointerPosition;
}

/// <summary>A set of save files: the save and its backups.</summary>
public class SaveWithBackups
{
    public SaveFile PrimaryFile;
    public List<SaveFile> BackupFiles = new List<SaveFile>();
    public IEnumerable<SaveFile> AllFiles
    {
        get
        {
            if (PrimaryFile != null) yield return PrimaryFile;
            foreach (SaveFile f in BackupFiles) yield return f;
        }
    }
}

/// <summary>One save: the files on disk that make it.</summary>
public class SaveFile
{
    public string[] Paths = new string[0];
}

/// <summary>The saves on disk: characters and worlds under <see cref="SaveRoot"/>.</summary>
public static class SaveSystem
{
    /// <summary>The folder the saves are in; the host points it under its run folder.</summary>
    public static string SaveRoot = Path.Combine(Environment.CurrentDirectory, "saves");
    private static Dictionary<string, SaveWithBackups> s_cache;

    private static string Folder(SaveDataType type) => Path.Combine(SaveRoot, type == SaveDataType.World ? "worlds" : "characters");

    public static void InvalidateCache() => s_cache = null;

    /// <summary>A save is the files in its folder whose name without extension is the save's name;
    /// files named name.NNN (backups) belong to it too.</summary>
    public static bool TryGetSaveByName(string name, SaveDataType type, out SaveWithBackups save)
    {
        if (s_cache == null) s_cache = new Dictionary<string, SaveWithBackups>();
        string key = type + "/" + name;
        if (!s_cache.TryGetValue(key, out save))
        {
            string dir = Folder(type);
            var primary = new List<string>();
            var backups = new List<string>();
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir))
                {
                    string file = Path.GetFileName(f);
                    if (Path.GetFileNameWithoutExtension(file) == name) primary.Add(f);
                    else if (file.StartsWith(name + ".") || file.StartsWith(name + "_backup")) backups.Add(f);
                }
            if (primary.Count == 0) { save = null; return false; }
            save = new SaveWithBackups { PrimaryFile = new SaveFile { Paths = primary.ToArray() } };
            foreach (string b in backups) save.BackupFiles.Add(new SaveFile { Paths = new[] { b } });
            s_cache[key] = save;
        }
        return save != null;
    }

    public static bool Delete(SaveFile file)
    {
        try
        {
            foreach (string p in file.Paths) if (File.Exists(p)) File.Delete(p);
            InvalidateCache();
            return true;
        }
        catch (IOException) { return false; }
    }
}


/// <summary>A 2-D integer coordinate (zones, inventory cells).</summary>
[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the string that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // FNV-1a over the characters.
            uint hash = 2166136261u;
            foreach (char c in str) { hash ^= c; hash *= 16777619u; }
            return (int)hash;
        }
    }
}

/// <summary>Small helpers the game's code shares.</summary>
public static class Utils
{
    /// <summary>The prefab's name: the object's name without the "(Clone)" that Instantiate adds.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 position) => camera.WorldToScreenPoint(position);

    /// <summary>The first child anywhere below <paramref name="parent"/> with the name.</summary>
    public static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            Transform found = FindChild(child, name);
            if (found != null) return found;
        }
        return null;
    }
}
