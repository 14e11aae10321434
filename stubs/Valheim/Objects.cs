// Stand-in for the game's object database, recipes and build pieces (global namespace): ObjectDB, Recipe,
// Piece, PieceTable, CraftingStation, StationExtension. Plain: lists and look-ups, no crafting rules; a station
// works under a roof and lets pieces be built within its range.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's items, recipes and status effects, looked up by name and hash.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    /// <summary>The game's items, there before the object database wakes (as the scene's saved data is).</summary>
    public List<GameObject> m_items = new List<GameObject>(VanillaPrefabs.Items);
    public List<Recipe> m_recipes = new List<Recipe>(VanillaPrefabs.Recipes);
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect> { SE_Rested.Vanilla(), SE_Stats.Vanilla("Wet", 120f), SE_Stats.Vanilla("Cold", 0f) };
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Rebuilds the hash look-up after items were added to <see cref="m_items"/>.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.Count != m_items.Count) UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);

    /// <summary>The recipe that makes the item, by the item's name.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
        => item == null ? null : m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

/// <summary>What an item costs and where it is made.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

/// <summary>A build piece: what it costs and where it may stand.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        /// <summary>Needed only to upgrade, not to make the first level.</summary>
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public Heightmap.Biome m_onlyInBiome;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public EffectList m_placeEffect = new EffectList();
    public int m_comfort;
    public bool m_canBeRemoved = true;
    /// <summary>The hammer's repair tool: "placing" it mends what is looked at.</summary>
    public bool m_repairPiece;
    private long m_creator;
    private ZNetView m_nview;
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
        => pieces.AddRange(s_allPieces.FindAll(piece => piece != null && Vector3.Distance(piece.transform.position, p) < radius));

    public int GetComfort() => m_comfort;

    /// <summary>The resources it was built with, dropped where it stood (those that can be recovered).</summary>
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement req in m_resources)
            if (req.m_resItem != null && req.m_recover) ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position + Vector3.up, Quaternion.identity);
    }

    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
}

/// <summary>The pieces a build tool offers, by category.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    /// <summary>Offers every enabled piece the player knows.</summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            if (!noPlacementCost && knownRecipies != null && !knownRecipies.Contains(piece.m_name)) continue;
            m_availablePieces.Add(piece);
            m_availablePiecesByCategory[Mathf.Clamp((int)piece.m_category, 0, (int)Piece.PieceCategory.Max - 1)].Add(piece);
        }
    }
}

/// <summary>
/// A workbench, forge or other station: its name, range and level; it works under a roof, and using it opens the
/// crafting window there.
/// </summary>
public class CraftingStation : MonoBehaviour, Interactable
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_useDistance = 2f;
    /// <summary>How far around it pieces that need it can be built.</summary>
    public float m_rangeBuild = 20f;
    public float m_extraRangePerLevel;
    public bool m_craftRequireRoof = true;
    public Transform m_roofCheckPoint;
    public bool m_upgrader;
    public bool m_showBasicRecipies;
    public Skills.SkillType m_craftingSkill;
    public bool m_craftRequireFire;
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (CraftingStation st in m_allStations)
        {
            if (st == null || st.m_name != name) continue;
            float d = Vector3.Distance(st.transform.position, point);
            if (d <= range && d < bestDistance) { best = st; bestDistance = d; }
        }
        return best;
    }

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (CraftingStation st in m_allStations)
            if (st != null && st.m_name == name && Vector3.Distance(st.transform.position, point) <= range) stations.Add(st);
    }

    /// <summary>Extensions in reach raise the level.</summary>
    public int GetLevel(bool checkExtensions = true)
    {
        var extensions = new List<StationExtension>();
        if (checkExtensions) StationExtension.FindExtensions(this, transform.position, extensions);
        return 1 + extensions.Count;
    }

    public float GetStationBuildRange() => m_rangeBuild + (GetLevel() - 1) * m_extraRangePerLevel;

    /// <summary>A station of that name whose build range reaches the point (level with it).</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
        => m_allStations.Find(st => st != null && st.m_name == name
            && Vector3.Distance(st.transform.position, new Vector3(point.x, st.transform.position.y, point.z)) < st.GetStationBuildRange());

    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    public float GetHoverOffset() => 1f;

    /// <summary>Usable under a roof, when it needs one; a fire it needs is not simulated, so that is there.</summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (!m_craftRequireRoof || Cover.IsUnderRoof((m_roofCheckPoint != null ? m_roofCheckPoint : transform).position)) return true;
        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
        return false;
    }

    /// <summary>The local player in reach works here: the crafting window opens at this station.</summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || user != Player.m_localPlayer || !InUseDistance(user)) return false;
        Player player = (Player)user;
        if (!CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>An add-on that raises a nearby station's level.</summary>
public class StationExtension : MonoBehaviour
{
    private static List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allExtensions.Add(this);
    }

    private void OnDestroy() => m_allExtensions.Remove(this);

    public string GetExtensionName() => m_piece != null ? m_piece.m_name : name;

    private CraftingStation FindClosestStationInRange(Vector3 center)
        => m_craftingStation == null ? null : CraftingStation.FindClosestStationInRange(m_craftingStation.m_name, center, m_maxStationDistance);

    private List<CraftingStation> FindStationsInRange(Vector3 center)
    {
        var stations = new List<CraftingStation>();
        if (m_craftingStation != null) CraftingStation.FindStationsInRange(m_craftingStation.m_name, center, m_maxStationDistance, stations);
        return stations;
    }

    public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions)
    {
        foreach (StationExtension ext in m_allExtensions)
        {
            if (ext == null || ext.m_craftingStation == null || ext.m_craftingStation.m_name != station.m_name) continue;
            if (Vector3.Distance(ext.transform.position, pos) > ext.m_maxStationDistance) continue;
            if (!ext.m_stack && extensions.Exists(e => e.GetExtensionName() == ext.GetExtensionName())) continue;
            extensions.Add(ext);
        }
    }
}
