// Stand-in for the game's session: Game (the world's rates, spawning and respawning the local player, the night
// slept through when every player sleeps in a bed),
// PlayerProfile (the character's save: its name, stats, spawn points and the player's own data, in saves/characters/<name>.fch),
// PlayerStatType, PlayerController (turns input into the player's controls) and Localization ($tokens to text). Plain:
// state in fields; the game reads the character's file when it starts; the player spawns where the profile says, or at the start.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public enum PlayerStatType
{
    CraftsOrUpgrades, Builds, ItemCraft, Upgrades, BowCraft, SwordsCraft, AxeCraft, BluntCraft, PolearmCraft,
    SpearCraft, MaceCraft, KnifeCraft, Cooking, BeesHarvested, SapHarvested, BerriesHarvested, TurnipsHarvested,
    DefaultHarvested, SeedsHarvested, PlantsHarvested, BerriesPicked, MushroomsPicked, TreeChops, LogChops,
    MineHits, Tree, Logs, Mines, Fish, TreasureFound, GoldFound, SilverFound, FoodEaten,
}

/// <summary>A character's save: its name, file, stats and where it comes back.</summary>
public class PlayerProfile
{
    public string m_filename = "";
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    private readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    private readonly Dictionary<string, float> m_foodEaten = new Dictionary<string, float>();
    private Vector3? m_customSpawnPoint;
    private Vector3? m_logoutPoint;
    private string m_playerName = "Stranger";

    public PlayerProfile(string filename = "", FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename;
        m_fileSource = fileSource;
    }

    public string GetName() => m_playerName;

    public void IncrementStat(PlayerStatType stat, float amount = 1f, bool cheated = false)
    {
        m_playerStats[stat] = GetStat(stat) + amount;
    }

    public float GetStat(PlayerStatType stat) => m_playerStats.TryGetValue(stat, out float v) ? v : 0f;

    public void IncrementStatFoodEaten(string food, float amount, bool cheated)
    {
        m_foodEaten[food] = (m_foodEaten.TryGetValue(food, out float v) ? v : 0f) + amount;
    }

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;

    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;

    public void SetCustomSpawnPoint(Vector3 point) { m_customSpawnPoint = point; }

    public void ClearCustomSpawnPoint() { m_customSpawnPoint = null; }

    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;

    public Vector3 GetLogoutPoint() => m_logoutPoint ?? Vector3.zero;

    public void SetLogoutPoint(Vector3 point) { m_logoutPoint = point; }

    /// <summary>The player's own data (kept when it leaves the world or dies, given back when it comes again).</summary>
    private ZPackage m_playerData;

    public void SavePlayerData(Player player)
    {
        m_playerData = new ZPackage();
        player.Save(m_playerData);
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData == null) return;
        m_playerData.SetPos(0);
        player.Load(m_playerData);
    }

    private string FilePath => Path.Combine(SaveSystem.SaveRoot, "characters", m_filename + ".fch");

    /// <summary>Writes the character to its file: its name, stats, foods eaten, spawn and logout points, the player's data.</summary>
    public void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerName);
        pkg.Write(m_playerStats.Count);
        foreach (KeyValuePair<PlayerStatType, float> kv in m_playerStats) { pkg.Write((int)kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_foodEaten.Count);
        foreach (KeyValuePair<string, float> kv in m_foodEaten) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        foreach (Vector3? point in new[] { m_customSpawnPoint, m_logoutPoint })
        {
            pkg.Write(point.HasValue);
            if (point.HasValue) pkg.Write(point.Value);
        }
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData.GetArray());
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllBytes(FilePath, pkg.GetArray());
    }

    /// <summary>Reads the character from its file; false when it has none (a new character).</summary>
    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(FilePath));
        m_playerName = pkg.ReadString();
        for (int i = pkg.ReadInt(); i > 0; i--) m_playerStats[(PlayerStatType)pkg.ReadInt()] = pkg.ReadSingle();
        for (int i = pkg.ReadInt(); i > 0; i--) m_foodEaten[pkg.ReadString()] = pkg.ReadSingle();
        m_customSpawnPoint = pkg.ReadBool() ? pkg.ReadVector3() : (Vector3?)null;
        m_logoutPoint = pkg.ReadBool() ? pkg.ReadVector3() : (Vector3?)null;
        m_playerData = pkg.ReadBool() ? new ZPackage(pkg.ReadByteArray()) : null;
        return true;
    }

}

public class Game : MonoBehaviour
{
    public static Game instance;

    public static float m_durabilityRate = 1f;
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static float m_playerDamageRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_enemySpeedSize = 1f;
    public static float m_enemyLevelUpRate = 1f;
    public static int m_worldLevel;

    public GameObject m_playerPrefab;
    public float m_respawnLoadDuration = 8f;
    public float m_difficultyScaleRange = 100f;
    /// <summary>Where a new character arrives: on the flat world's ground.</summary>
    public Vector3 m_startPoint = new Vector3(0f, WorldGenerator.LandHeight, 0f);

    private PlayerProfile m_playerProfile = new PlayerProfile("player");
    private bool m_requestRespawn;
    private float m_respawnWait;
    private float m_respawnDelay;
    private bool m_respawnAfterDeath;
    private bool m_firstSpawn = true;
    private bool m_sleeping;

    private void Awake()
    {
        instance = this;
        m_playerProfile.Load();
        UpdateWorldRates();
        ZRoutedRpc.instance?.Register<string, int>("RPC_RegisterKill", RPC_RegisterKill);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        UpdateSleeping();
        if (!m_requestRespawn) return;
        m_respawnWait += Time.deltaTime;
        if (m_respawnWait < m_respawnDelay) return;
        if (!FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime)) return;
        m_requestRespawn = false;
        SpawnPlayer(point);
    }

    /// <summary>When every player sleeps in a bed at night, the night goes by; in the morning they wake and get up.</summary>
    private void UpdateSleeping()
    {
        List<Player> players = Player.GetAllPlayers();
        if (m_sleeping)
        {
            m_sleeping = false;
            foreach (Player p in players.ToArray()) if (p.IsSleeping()) p.AttachStop();
            return;
        }
        if (EnvMan.instance == null || !EnvMan.instance.IsNight() || players.Count == 0 || !players.TrueForAll(p => p.IsSleeping())) return;
        EnvMan.instance.SkipToMorning();
        m_sleeping = true;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SavePlayerProfile(bool setLogoutPoint, bool logout = false)
    {
        if (setLogoutPoint && Player.m_localPlayer != null) m_playerProfile.SetLogoutPoint(Player.m_localPlayer.transform.position);
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    /// <summary>Leaves the world: the local player and the world are saved, the player is removed from the world's scene
    /// (the game's scene goes down whole, so nothing of it is left), and the start scene (the main menu) comes back when
    /// asked.</summary>
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save)
        {
            SavePlayerProfile(true, true);
            ZNet.instance?.Save(true);
        }
        if (Player.m_localPlayer != null) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        m_requestRespawn = false;
        if (changeToStartScene) FejdStartup.LoadStartScene();
    }

    /// <summary>Asks for the local player to (re)spawn after a delay.</summary>
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnWait = 0f;
        m_respawnDelay = delay;
        m_respawnAfterDeath = afterDeath;
    }

    /// <summary>Where the player comes back: the logout point, else a custom spawn point, else the start.</summary>
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint())
        {
            point = m_playerProfile.GetLogoutPoint();
            usedLogoutPoint = true;
            return true;
        }
        point = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : m_startPoint;
        return true;
    }

    /// <summary>Makes the local player at the point; it arrives at once.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        GameObject go = prefab != null ? Instantiate(prefab, spawnPoint, Quaternion.identity) : new GameObject("Player");
        go.transform.position = spawnPoint;
        Player player = go.GetComponent<Player>();
        if (player == null) player = go.AddComponent<Player>();
        if (go.GetComponent<PlayerController>() == null) go.AddComponent<PlayerController>();
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);   // the one that fell, not yet gone
        Player.m_localPlayer = player;
        player.SetPlayerID(player.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        player.OnSpawned(m_firstSpawn);
        m_firstSpawn = false;
        return player;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerProfile.IncrementStat(stat, amount);
    }

    /// <summary>How many drops the world's resource rate makes of an amount.</summary>
    public int ScaleDrops(GameObject drop, int amount) => amount;

    /// <summary>How much of a hit a creature takes, by the players near it (one here).</summary>
    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => 1f;

    /// <summary>How much of a creature's hit a player takes, by the players near it (one here).</summary>
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f;

    /// <summary>The world's rates back to their defaults.</summary>
    public void UpdateWorldRates()
    {
        m_durabilityRate = 1f;
        m_staminaRate = 1f;
        m_moveStaminaRate = 1f;
        m_staminaRegenRate = 1f;
        m_playerDamageRate = 1f;
        m_enemyDamageRate = 1f;
        m_enemySpeedSize = 1f;
        m_enemyLevelUpRate = 1f;
    }

    /// <summary>A kill reported to this player (the mod watches it).</summary>
    private void RPC_RegisterKill(long sender, string enemyName, int bossNumber) { }

    /// <summary>The answer to a location search (the mod watches it).</summary>
    private void RPC_DiscoverLocationResponse(long sender, string pinName, int pinType, Vector3 pos, bool showMap) { }
}

/// <summary>Turns the keys and sticks into the local player's controls.</summary>
public class PlayerController : MonoBehaviour
{
    public static float m_gamepadSens = 1f;

    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    /// <summary>Input is for the player only when it's this machine's player and no window has it.</summary>
    private bool TakeInput(bool look)
    {
        if (m_character == null || m_character != Player.m_localPlayer) return false;
        return m_character.TakeInput() && !Hud.IsPieceSelectionVisible();
    }

    private void FixedUpdate()
    {
        if (m_character == null) return;
        if (!TakeInput(false))
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        m_character.SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"),
            ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), false, ZInput.GetButtonDown("Dodge"));
    }

    private void LateUpdate()
    {
        if (m_character == null || !TakeInput(true)) return;
        Vector2 look = ZInput.GetMouseDelta() + new Vector2(ZInput.GetJoyRightStickX() * m_gamepadSens, 0f);
        m_character.SetMouseLook(look);
    }
}

/// <summary>The game's texts: "$token" words replaced by their translation.</summary>
public class Localization
{
    /// <summary>Translated texts, kept until the words change.</summary>
    private class TextCache
    {
        private readonly Dictionary<string, string> m_items = new Dictionary<string, string>();

        public bool TryGet(string key, out string value) => m_items.TryGetValue(key, out value);

        public void Put(string key, string value) { m_items[key] = value; }

        public void EvictAll() { m_items.Clear(); }
    }

    private static Localization m_instance;
    private static readonly Regex s_word = new Regex(@"\$[A-Za-z0-9_]+");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private readonly TextCache m_cache = new TextCache();

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    private void AddWord(string key, string value)
    {
        m_translations[key.StartsWith("$") ? key.Substring(1) : key] = value;
    }

    /// <summary>Each "$word" becomes its translation; a word without one stays as it is.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        if (m_cache.TryGet(text, out string done)) return done;
        string result = s_word.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
        m_cache.Put(text, result);
        return result;
    }

    /// <summary>Localizes the text, then puts the words in its $1, $2... places.</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}
