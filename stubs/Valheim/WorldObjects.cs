// Stand-in for the game's world objects (global namespace): containers, pickables and plants, the production
// stations (Smelter, CookingStation, Fermenter, Beehive, Feast), fish, traders and the store, portals, ships and
// carts, rocks, trees and other destructibles, building parts (WearNTear, Door, Fireplace, ItemStand...), cover
// and a few effect components. Plain: each holds its state in its fields and its ZDO; a method does the small
// thing its name says (an item goes in, a product comes out, a hit lowers health and breaks it at 0, a part with
// nothing to stand on breaks, a fire burns its fuel). Beacon marks buried treasure; ImpactEffect hurts a ship's hull by
// what it runs into.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>A usable part of a station (the ore slot, the fuel slot): using it, with an item or without, calls its station.</summary>
public class Switch : MonoBehaviour, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public Callback m_onUse;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

/// <summary>A chest: an inventory kept with the object.</summary>
public class Container : MonoBehaviour, Interactable, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_checkGuardStone = true;
    public DropTable m_defaultItems = new DropTable();
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        if (m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set("addedDefaultItems", true);
        }
        Load();
    }

    /// <summary>Fills the chest from its drop table.</summary>
    private void AddDefaultItems()
    {
        foreach (GameObject item in m_defaultItems.GetDropList())
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null) m_inventory.AddItem(drop.m_itemData.Clone());
        }
    }

    /// <summary>Nothing to read back: the inventory object is the chest's state.</summary>
    private void Load() { }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        RPC_OpenResponse(ZDOMan.GetSessionID(), !m_inUse);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        m_inUse = true;
        InventoryGui.instance?.Show(this);
    }

    /// <summary>Drops every item on the ground beside the chest.</summary>
    private void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (item.m_dropPrefab != null) ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
            m_inventory.RemoveItem(item);
        }
    }

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

/// <summary>The mark of buried treasure, which the wishbone finds.</summary>
public class Beacon : MonoBehaviour
{
    private static readonly List<Beacon> m_instances = new List<Beacon>();
    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);
}

/// <summary>Something picked by hand (berries, crops); it comes back after a while.</summary>
public class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public EffectList m_pickEffector = new EffectList();
    public PlayerStatType m_harvestStat;
    public Func<Pickable, bool> m_spawnCheck;
    private ZNetView m_nview;
    private bool m_picked;
    private bool m_pickedLocal;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked);
    }

    private void Update()
    {
        if (m_picked && ShouldRespawn() && m_nview != null && m_nview.IsOwner()) SetPicked(false);
    }

    /// <summary>Back once the respawn time has passed since the pick.</summary>
    private bool ShouldRespawn()
    {
        if (m_respawnTimeMinutes <= 0f || ZNet.instance == null || m_nview == null || !m_nview.IsValid()) return false;
        DateTime picked = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L));
        return (ZNet.instance.GetTime() - picked).TotalMinutes > m_respawnTimeMinutes;
    }

    public bool CanBePicked() => !m_picked && (m_spawnCheck == null || m_spawnCheck(this));
    public bool GetPicked() => m_picked;
    public string GetHoverName() => string.IsNullOrEmpty(m_overrideName) ? (m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? m_itemPrefab.name : name) : m_overrideName;
    public string GetHoverText() => m_picked ? "" : GetHoverName() + "\n[E] Pick";

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked() || m_nview == null || !m_nview.IsValid()) return false;
        m_pickedLocal = true;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        m_pickEffector.Create(transform.position, Quaternion.identity);
        Drop(m_itemPrefab, 0, m_amount + bonus);
        foreach (GameObject extra in m_extraDrops.GetDropList()) Drop(extra, 0, 1);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    /// <summary>Drops the stack beside the plant.</summary>
    private void Drop(GameObject prefab, int offset, int stack)
    {
        if (prefab == null || stack <= 0) return;
        GameObject go = Instantiate(prefab, transform.position + Vector3.up * (0.2f + 0.1f * offset), Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null) drop.m_itemData.m_stack = stack;
    }

    private void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked && ZNet.instance != null) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }
}

/// <summary>A sapling or crop that grows into its grown prefab.</summary>
public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, TooHot, TooCold }
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public float m_attachDistance;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public Heightmap.Biome m_biome;
    private Status m_status;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        if (m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L) m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        double planted = TimeSincePlanted();
        UpdateHealth(planted);
        if (m_status == Status.Healthy && planted > GetGrowTime()) Grow();
    }

    private double TimeSincePlanted() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;
    private float GetGrowTime() => Mathf.Lerp(m_growTime, m_growTimeMax, 0.5f);

    private void UpdateHealth(double timeSincePlanted)
    {
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        if (m_biome != Heightmap.Biome.None && (m_biome & biome) == 0) m_status = Status.WrongBiome;
        else if (!HaveRoof() && !HaveGrowSpace()) m_status = Status.NotEnoughSpace;
        else m_status = Status.Healthy;
    }

    /// <summary>No roofs are simulated: the sky is always open.</summary>
    private bool HaveRoof() => false;
    private bool HaveGrowSpace() => true;

    public Status GetStatus() => m_status;

    /// <summary>Replaces the plant by one of its grown prefabs.</summary>
    private GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        grown.transform.localScale = Vector3.one * UnityEngine.Random.Range(m_minScale, m_maxScale);
        ZNetScene.instance?.Destroy(gameObject);
        return grown;
    }

    public string GetHoverText() => m_name + " (" + m_status + ")";
    public string GetHoverName() => m_name;
}

/// <summary>A beehive: honey builds up over time, a unit each m_secPerUnit seconds, up to m_maxHoney (its ZDO's "level").</summary>
public class Beehive : MonoBehaviour
{
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        DateTime now = ZNet.instance.GetTime();
        float product = zdo.GetFloat("product", 0f) + (float)(now - new DateTime(zdo.GetLong(ZDOVars.s_startTime, now.Ticks))).TotalSeconds;
        zdo.Set(ZDOVars.s_startTime, now.Ticks);
        if (product >= m_secPerUnit)
        {
            product -= m_secPerUnit;
            zdo.Set("level", Mathf.Min(zdo.GetInt("level", 0) + 1, m_maxHoney));
        }
        zdo.Set("product", product);
    }
}

/// <summary>A fermenter: one item goes in and turns into its product after the fermentation time; E puts in the first item
/// it takes from the user's inventory, or taps it once ready.</summary>
public class Fermenter : MonoBehaviour, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    private double GetFermentationTime()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return -1.0;
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    private void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetString("Content", "") != "") return;
        m_nview.GetZDO().Set("Content", name);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_nview.GetZDO().GetString("Content", "") == "")
        {
            ItemDrop.ItemData item = user.GetInventory().GetAllItems().Find(i => IsItemAllowed(i));
            if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems"); return false; }
            return UseItem(user, item);
        }
        if (GetFermentationTime() < m_fermentationDuration) return false;
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!IsItemAllowed(item) || m_nview.GetZDO().GetString("Content", "") != "") return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    private bool IsItemAllowed(ItemDrop.ItemData item) => item.m_dropPrefab != null && m_conversion.Exists(c => c?.m_from != null && c.m_from.gameObject.name == item.m_dropPrefab.name);

    /// <summary>Once the content has fermented for the duration, empties the fermenter and puts its product out.</summary>
    private void RPC_Tap(long sender)
    {
        string content = m_nview.GetZDO().GetString("Content", "");
        ItemConversion c = m_conversion.Find(x => x?.m_from != null && x.m_from.gameObject.name == content);
        if (!m_nview.IsOwner() || c == null || GetFermentationTime() < m_fermentationDuration) return;
        m_nview.GetZDO().Set("Content", "");
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        Instantiate(c.m_to.gameObject, transform.position + Vector3.up, Quaternion.identity);
    }
}

/// <summary>A smelter or kiln: ore and fuel go in (E at its ore or fuel switch), one product comes out per processing time.</summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    private ZNetView m_nview;
    private float m_accumulator;

    private void Awake()
    {
        if (m_addOreSwitch != null) m_addOreSwitch.m_onUse = OnAddOre;
        if (m_addWoodSwitch != null) m_addWoodSwitch.m_onUse = OnAddFuel;
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_accumulator += (float)GetDeltaTime();
        while (m_accumulator >= m_secPerProduct && GetQueueSize() > 0 && (m_fuelItem == null || GetFuel() >= m_fuelPerProduct))
        {
            m_accumulator -= m_secPerProduct;
            string ore = GetQueuedOre();
            RemoveOneOre();
            if (m_fuelItem != null) SetFuel(GetFuel() - m_fuelPerProduct);
            QueueProcessed(ore);
        }
        if (GetQueueSize() == 0) m_accumulator = 0f;
    }

    /// <summary>Game time since the last update.</summary>
    private double GetDeltaTime() => Time.deltaTime;

    private ZDO Zdo => m_nview.GetZDO();
    public int GetQueueSize() => Zdo.GetInt(ZDOVars.s_queued, 0);
    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel, 0f);
    private void SetFuel(float fuel) => Zdo.Set(ZDOVars.s_fuel, fuel);
    private string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString("item0", "") : "";

    private void RemoveOneOre()
    {
        int n = GetQueueSize();
        for (int i = 0; i < n - 1; i++) Zdo.Set("item" + i, Zdo.GetString("item" + (i + 1), ""));
        Zdo.Set("item" + (n - 1), "");
        Zdo.Set(ZDOVars.s_queued, n - 1);
    }

    /// <summary>The first item in the inventory that this smelter takes.</summary>
    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c?.m_from == null) continue;
            ItemDrop.ItemData item = inventory.GetAllItems().Find(i => i.m_shared.m_name == c.m_from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    private bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c?.m_from != null && c.m_from.gameObject.name == itemName);

    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = FindCookableItem(user.GetInventory());
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name) || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || GetFuel() > m_maxFuel - 1) return false;
        ItemDrop.ItemData fuel = user.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name);
        if (fuel == null) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private string OnHoverAddOre() => m_name + " " + GetQueueSize() + "/" + m_maxOre;
    private string OnHoverAddFuel() => m_name + " " + GetFuel() + "/" + m_maxFuel;
    private bool CanUseItems(Player player, bool sendErrorMessage = true) => true;

    private void RPC_AddOre(long sender, string name)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name)) return;
        int n = GetQueueSize();
        Zdo.Set("item" + n, name);
        Zdo.Set(ZDOVars.s_queued, n + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) SetFuel(GetFuel() + 1f);
    }

    private void QueueProcessed(string ore) => Spawn(ore, 1);

    /// <summary>Makes the product of the ore at the output.</summary>
    private void Spawn(string ore, int stack)
    {
        ItemConversion c = m_conversion.Find(x => x?.m_from != null && x.m_from.gameObject.name == ore);
        if (c?.m_to == null) return;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        GameObject go = Instantiate(c.m_to.gameObject, at, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null) drop.m_itemData.m_stack = stack;
    }
}

/// <summary>A cooking station: raw items on its slots cook, then burn. E takes a done item off, or puts on the first raw
/// item the user carries.</summary>
public class CookingStation : MonoBehaviour, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots = new Transform[0];
    public bool m_requireFire = true;
    public bool m_useFuel;
    public bool m_useFueldWhileEmpty;
    public ParticleSystem[] m_donePS = new ParticleSystem[0];
    public ParticleSystem[] m_burntPS = new ParticleSystem[0];
    private ParticleSystem[] m_ps = new ParticleSystem[0];
    private AudioSource[] m_as = new AudioSource[0];
    private ZNetView m_nview;

    private void Awake()
    {
        m_ps = Array.ConvertAll(m_slots, s => s.GetComponent<ParticleSystem>());
        m_as = Array.ConvertAll(m_slots, s => s.GetComponent<AudioSource>());
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateCooking();
    }

    private ZDO Zdo => m_nview.GetZDO();

    /// <summary>Fire is not simulated: a station that needs fuel is lit while it has some.</summary>
    private bool IsFireLit() => !m_useFuel || GetFuel() > 0f;
    private float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel, 0f);

    private bool HaveUncookedItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString("slot" + i, "");
            if (item != "" && m_conversion.Exists(c => c?.m_from != null && c.m_from.gameObject.name == item)) return true;
        }
        return false;
    }

    /// <summary>
    /// Each slot's time goes up by the time since the last update (its stamp is the start time); at the cook time a
    /// raw item is replaced by its product (status 1), which burns at twice that time (status 2).
    /// </summary>
    private void UpdateCooking()
    {
        DateTime now = ZNet.instance.GetTime();
        float dt = (float)(now - new DateTime(Zdo.GetLong(ZDOVars.s_startTime, now.Ticks))).TotalSeconds;
        Zdo.Set(ZDOVars.s_startTime, now.Ticks);
        if (m_requireFire && !IsFireLit()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString("slot" + i, "");
            if (item == "") continue;
            float time = Zdo.GetFloat("slot" + i, 0f) + dt;
            Zdo.Set("slot" + i, time);
            ItemConversion raw = m_conversion.Find(c => c?.m_from != null && c.m_from.gameObject.name == item);
            if (raw != null && time > raw.m_cookTime)
            {
                Zdo.Set("slot" + i, raw.m_to.gameObject.name);
                Zdo.Set("slotstatus" + i, 1);
                continue;
            }
            ItemConversion cooked = m_conversion.Find(c => c?.m_to != null && c.m_to.gameObject.name == item);
            if (cooked != null && m_overCookedItem != null && time > cooked.m_cookTime * 2f)
            {
                Zdo.Set("slot" + i, m_overCookedItem.gameObject.name);
                Zdo.Set("slotstatus" + i, 2);
            }
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (HaveDoneItem())
        {
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position);
            return true;
        }
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().Find(i => IsItemAllowed(i.m_dropPrefab != null ? i.m_dropPrefab.name : ""));
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_nocookitems"); return false; }
        return UseItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name)) return false;
        if (GetFreeSlot() < 0) { user.Message(MessageHud.MessageType.Center, "$msg_nocookroom"); return false; }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    private bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c?.m_from != null && c.m_from.gameObject.name == itemName);
    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++) if (Zdo.GetString("slot" + i, "") == "") return i;
        return -1;
    }

    /// <summary>A cooked or burnt item waits on a slot.</summary>
    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString("slot" + i, "");
            if (item != "" && (m_conversion.Exists(c => c?.m_to != null && c.m_to.gameObject.name == item)
                || m_overCookedItem != null && m_overCookedItem.gameObject.name == item)) return true;
        }
        return false;
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (Zdo.GetString("slot" + i, "") == "")
            {
                Zdo.Set("slot" + i, itemName);
                Zdo.Set("slot" + i, 0f);
                Zdo.Set("slotstatus" + i, 0);
                Zdo.Set(ZDOVars.s_playerID + i, sender);
                return;
            }
    }

    /// <summary>Takes the first cooked (or burnt) item off its slot and spawns it by the user.</summary>
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString("slot" + i, "");
            if (item == "" || !(m_conversion.Exists(c => c?.m_to != null && c.m_to.gameObject.name == item)
                || m_overCookedItem != null && m_overCookedItem.gameObject.name == item)) continue;
            Zdo.Set("slot" + i, "");
            SpawnItem(item, i, userPoint, false);
            return;
        }
    }

    /// <summary>Takes the item off its slot and puts it in the world by the user.</summary>
    private void SpawnItem(string name, int slot, Vector3 userPoint, bool cheated)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return;
        Vector3 at = slot >= 0 && slot < m_slots.Length && m_slots[slot] != null ? m_slots[slot].position : transform.position;
        Instantiate(prefab, at + (userPoint - at).normalized * 0.5f + Vector3.up * 0.2f, Quaternion.identity);
    }
}

/// <summary>A feast: a food that stands on a table and is eaten a portion at a time.</summary>
public class Feast : MonoBehaviour
{
    public int m_eatStacks = 5;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register("RPC_EatConfirmation", RPC_EatConfirmation);
    }

    private void Start() => UpdateVisual();

    public int GetStackSize() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("stack", m_eatStacks) : m_eatStacks;

    /// <summary>Shows as many portions as are left: there is nothing to draw, so it only reads them.</summary>
    public void UpdateVisual() => GetStackSize();

    private void RPC_EatConfirmation(long sender)
    {
        int left = GetStackSize() - 1;
        if (left <= 0) { ZNetScene.instance?.Destroy(gameObject); return; }
        m_nview.GetZDO().Set("stack", left);
        UpdateVisual();
    }
}

/// <summary>A fish in the water; by a float it nibbles once a second; hooked, it tries to escape until its time runs out.</summary>
public class Fish : MonoBehaviour
{
    public float m_baseHookChance = 0.5f;
    private float m_escapeTime;
    private float m_lastNibbleTime;
    private FishingFloat m_fishingFloat;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void FixedUpdate()
    {
        if (IsHooked() || Time.time - m_lastNibbleTime < 1f) return;
        FishingFloat ff = FishingFloat.GetAllInstances().Find(f => Vector3.Distance(f.transform.position, transform.position) < 1f);
        if (ff == null) return;
        m_lastNibbleTime = Time.time;
        ff.Nibble(this, true);
    }

    public bool IsHooked() => m_fishingFloat != null;

    public void OnHooked(FishingFloat ff) => m_fishingFloat = ff;

    private void Escape()
    {
        m_escapeTime = Time.time;
        m_fishingFloat = null;
    }
}

/// <summary>The float of a fishing rod.</summary>
public class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> s_allInstances = new List<FishingFloat>();
    private Fish m_catch;

    private void Awake() => s_allInstances.Add(this);
    private void OnDestroy() => s_allInstances.Remove(this);
    public static List<FishingFloat> GetAllInstances() => s_allInstances;

    /// <summary>A fish nibbles: on the right bait it takes the hook, by its hook chance.</summary>
    public void Nibble(Fish fish, bool correctBait)
    {
        if (m_catch != null || !correctBait || UnityEngine.Random.value >= fish.m_baseHookChance) return;
        m_catch = fish;
        fish.OnHooked(this);
    }

    /// <summary>The fish is caught: it becomes an item by the fisher.</summary>
    private void Catch(Fish fish, Character owner)
    {
        m_catch = null;
        if (fish != null && owner != null) fish.transform.position = owner.transform.position + Vector3.up;
    }
}

/// <summary>A trader: the items on offer; E opens the store with them.</summary>
public class Trader : MonoBehaviour, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();

    /// <summary>The items whose global key is set (or that need none).</summary>
    public List<TradeItem> GetAvailableItems()
        => m_items.FindAll(t => string.IsNullOrEmpty(t.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(t.m_requiredGlobalKey)));

    public void OnBought(TradeItem item) => System.Console.WriteLine(m_name + ": sold " + item.m_prefab?.name);

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (!hold) StoreGui.instance.Show(this);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>The trade screen: a button for each item on offer (a click picks it), the buy button, which buys the picked
/// item for coins, and the sell button, which sells valuables. Escape, or walking off, closes it.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    public UnityEngine.UI.Button m_buyButton;
    public UnityEngine.UI.Button m_sellButton;
    public float m_hideDistance = 5f;
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;
    private readonly List<GameObject> m_itemList = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        if (m_rootPanel == null)
        {
            m_rootPanel = new GameObject("Store", typeof(RectTransform));
            m_rootPanel.transform.SetParent(transform, false);
            m_rootPanel.SetActive(false);
        }
        if (m_listRoot == null)
        {
            m_listRoot = (RectTransform)new GameObject("ItemList", typeof(RectTransform)).transform;
            m_listRoot.SetParent(m_rootPanel.transform, false);
        }
        if (m_buyButton == null) m_buyButton = GuiButton.Make(m_rootPanel.transform, "$store_buy", OnBuyItem);
        if (m_sellButton == null) m_sellButton = GuiButton.Make(m_rootPanel.transform, "$store_sell", SellItem);
    }

    private void Update()
    {
        if (!IsVisible()) return;
        Player player = Player.m_localPlayer;
        if (Input.GetKeyDown(KeyCode.Escape) || m_trader == null || player == null
            || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance) Hide();
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_selectedItem = null;
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    /// <summary>A button for each item the trader offers now: its name.</summary>
    private void FillList()
    {
        foreach (GameObject element in m_itemList)
        {
            element.SetActive(false);
            Destroy(element);
        }
        m_itemList.Clear();
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        for (int i = 0; i < items.Count; i++)
        {
            int index = i;
            m_itemList.Add(GuiButton.Make(m_listRoot, Localization.instance.Localize(items[i].m_prefab.m_itemData.m_shared.m_name), () => SelectItem(index, false)).gameObject);
        }
        if (!items.Contains(m_selectedItem)) m_selectedItem = null;
    }

    private void SelectItem(int index, bool center) => m_selectedItem = m_trader.GetAvailableItems()[index];

    private void OnBuyItem()
    {
        BuySelectedItem();
        if (m_trader != null) FillList();
    }

    private void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem?.m_prefab == null || player == null || m_trader == null) return;
        Inventory inv = player.GetInventory();
        if (inv.CountItems("$item_coins") < m_selectedItem.m_price) return;
        inv.RemoveItem("$item_coins", m_selectedItem.m_price);
        inv.AddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack);
        m_trader.OnBought(m_selectedItem);
    }

    /// <summary>Sells the first valuable the player carries, the whole stack, for its value in coins.</summary>
    private void SellItem()
    {
        Inventory inv = Player.m_localPlayer?.GetInventory();
        ItemDrop.ItemData item = inv?.GetAllItems().Find(i => i.m_shared.m_value > 0);
        if (item == null || m_trader == null) return;
        inv.RemoveItem(item);
        inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), item.m_shared.m_value * item.m_stack);
    }
}

/// <summary>A portal: it sends the player to the portal with the same tag.</summary>
public class TeleportWorld : MonoBehaviour, Interactable, Hoverable
{
    public bool m_allowAllItems;
    private ZNetView m_nview;
    private static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_portals.Add(this);
    }

    private void OnDestroy() => s_portals.Remove(this);
    private void Update() => UpdatePortal();

    private bool m_playerInside;

    /// <summary>The portal's trigger: the local player stepping into it (within a metre) is sent through.</summary>
    private void UpdatePortal()
    {
        Player p = Player.m_localPlayer;
        bool inside = p != null && !p.IsTeleporting() && Vector3.Distance(p.transform.position, transform.position) < 1f;
        if (inside && !m_playerInside) Teleport(p);
        m_playerInside = inside;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag", "") : "";

    /// <summary>Moves the player to the other portal with this one's tag. What may be carried through is the
    /// game's rule and is not kept here: <see cref="m_allowAllItems"/> only holds the setting.</summary>
    public void Teleport(Player player)
    {
        if (player == null) return;
        TeleportWorld target = s_portals.Find(p => p != null && p != this && p.GetText() == GetText());
        if (target != null) player.TeleportTo(target.transform.position + target.transform.forward * 2f, target.transform.rotation, true);
    }

    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => "Portal " + GetText();
    public string GetHoverName() => "Portal";
}

/// <summary>A dungeon door that moves the player to its target point.</summary>
public class Teleport : MonoBehaviour, Interactable, Hoverable
{
    public string m_hoverText = "";
    public Teleport m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || !(character is Player player)) return false;
        player.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
}

/// <summary>The helm of a ship.</summary>
public class ShipControlls : MonoBehaviour, Interactable
{
    private ZNetView m_nview;
    private Ship m_ship;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_ship = GetComponentInParent<Ship>();
    }

    public Ship GetShip() => m_ship;

    /// <summary>The player id of who holds the helm, 0 when nobody does.</summary>
    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    /// <summary>A player takes the free helm and steers the ship.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetUser() != 0L || !(user is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_user, player.GetPlayerID());
        player.StartShipControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A ship: its sail pushes it along its forward direction.</summary>
public class Ship : MonoBehaviour
{
    public float m_sailForceFactor = 0.1f;
    public ShipControlls m_shipControlls;
    private ZNetView m_nview;
    private Rigidbody m_body;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    private void CustomFixedUpdate(float fixedDeltaTime) { }

    private Vector3 GetSailForce(float sailSize, float dt) => transform.forward * (sailSize * m_sailForceFactor);
}

/// <summary>What a ship's hull does when it runs into rocks or the ground: it takes m_damages from
/// m_minVelocity on, all of them at m_maxVelocity.</summary>
public class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;
    public float m_minVelocity;
    public float m_maxVelocity;
    public bool m_damageToSelf;

    public void OnCollisionEnter(Collision info)
    {
        float speed = info.relativeVelocity.magnitude;
        if (!m_damageToSelf || speed < m_minVelocity) return;
        var hit = new HitData { m_point = info.contacts[0].point, m_dir = -info.relativeVelocity.normalized, m_hitType = HitData.HitType.Impact, m_damage = m_damages.Clone() };
        hit.m_damage.Modify(m_maxVelocity > m_minVelocity ? Mathf.Clamp01((speed - m_minVelocity) / (m_maxVelocity - m_minVelocity)) : 1f);
        GetComponent<IDestructible>()?.Damage(hit);
    }
}

/// <summary>A cart that a character pulls: the more it carries, the heavier it is.</summary>
public class Vagon : MonoBehaviour
{
    private static List<Vagon> m_instances = new List<Vagon>();
    public string m_name = "Cart";
    public Transform m_attachPoint;
    public Container m_container;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    private Character m_attachedTo;
    private Rigidbody m_body;

    private void Awake()
    {
        m_instances.Add(this);
        if (m_attachPoint == null) m_attachPoint = transform;
        if (m_container == null) m_container = GetComponentInChildren<Container>();
        m_body = GetComponent<Rigidbody>();
    }

    private void OnDestroy() => m_instances.Remove(this);

    private void FixedUpdate() => UpdateMass();

    private void UpdateMass()
    {
        if (m_container != null) SetMass(m_baseMass + m_container.GetInventory().GetTotalWeight() * m_itemWeightMassFactor);
    }

    private void SetMass(float mass)
    {
        if (m_body != null) m_body.mass = mass;
    }

    public bool IsAttached(Character character) => m_attachedTo != null && m_attachedTo == character;
}

/// <summary>A runestone that shows a location on the map.</summary>
public class Vegvisir : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Vegvisir";
    public string m_pinName = "";
    public Minimap.PinType m_pinType = Minimap.PinType.Boss;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Minimap.instance?.AddPin(transform.position, m_pinType, m_pinName, false, false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

/// <summary>A grave holding a dead player's items.</summary>
public class TombStone : MonoBehaviour
{
    public Container m_container;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_container == null) m_container = GetComponent<Container>();
    }

    private bool IsOwner()
    {
        Player p = Player.m_localPlayer;
        return p != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) == p.GetPlayerID();
    }
}

/// <summary>The health of a destructible, kept in its ZDO.</summary>
internal static class ZdoHealth
{
    /// <summary>Lowers the health kept under the key (full while none is kept) by the hit's damage; gives what is left.</summary>
    public static float Lower(ZDO zdo, int key, float full, HitData hit)
    {
        float health = zdo.GetFloat(key, full) - hit.GetTotalDamage();
        zdo.Set(key, health);
        return health;
    }
}

/// <summary>A rock mined in one piece per hit area.</summary>
public class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "Rock";
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    private Collider[] m_hitAreas = new Collider[0];
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<HitData, int>("Hit", RPC_Hit);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Hit", hit, 0);
    }

    /// <summary>Lowers the area's health; at 0 it drops its items and goes.</summary>
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (hit.m_toolTier < m_minToolTier || ZdoHealth.Lower(m_nview.GetZDO(), ("Health" + hitAreaIndex).GetStableHashCode(), m_health, hit) > 0f) return;
        foreach (GameObject drop in m_dropItems.GetDropList()) Instantiate(drop, transform.position + Vector3.up, Quaternion.identity);
        if (hitAreaIndex >= 0 && hitAreaIndex < m_hitAreas.Length && m_hitAreas[hitAreaIndex] != null) m_hitAreas[hitAreaIndex].gameObject.SetActive(false);
    }
}

/// <summary>A large rock made of hit areas that break one by one.</summary>
public class MineRock5 : MonoBehaviour, IDestructible
{
    private class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "Rock";
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    private List<HitArea> m_hitAreas = new List<HitArea>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (Collider c in GetComponentsInChildren<Collider>()) m_hitAreas.Add(new HitArea { m_collider = c, m_health = m_health });
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit, 0);
    }

    private void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (hit.m_toolTier < m_minToolTier || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return;
        area.m_health -= hit.GetTotalDamage();
        if (area.m_health > 0f) return;
        foreach (GameObject drop in m_dropItems.GetDropList()) Instantiate(drop, area.m_collider.transform.position, Quaternion.identity);
        area.m_collider.gameObject.SetActive(false);
        if (m_hitAreas.TrueForAll(a => a.m_health <= 0f)) ZNetScene.instance?.Destroy(gameObject);
    }
}

/// <summary>A standing tree: it falls into a log at 0 health.</summary>
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || ZdoHealth.Lower(m_nview.GetZDO(), ZDOVars.s_health, m_health, hit) > 0f) return;
        SpawnLog(hit.m_dir);
        ZNetScene.instance?.Destroy(gameObject);
    }

    private void SpawnLog(Vector3 hitDir)
    {
        if (m_stubPrefab != null) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
    }
}

/// <summary>A felled log: it breaks into its drops at 0 health.</summary>
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || ZdoHealth.Lower(m_nview.GetZDO(), ZDOVars.s_health, m_health, hit) > 0f) return;
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList()) Instantiate(drop, transform.position + Vector3.up, Quaternion.identity);
        ZNetScene.instance?.Destroy(gameObject);
    }
}

/// <summary>Anything that breaks when hit enough: bushes, stumps, small rocks.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || ZdoHealth.Lower(m_nview.GetZDO(), ZDOVars.s_health, m_health, hit) > 0f) return;
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetScene.instance?.Destroy(gameObject);
    }
}

/// <summary>A building part's health and support: it stands on the ground or on the parts it touches, and breaks
/// when what holds it up falls below its material's least.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    /// <summary>Ships and the like: no support needed.</summary>
    public bool m_noSupportWear;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public float m_snowBuildup;
    private ZNetView m_nview;
    private float m_support;
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
        GetMaterialProperties(out m_support, out float _, out float _, out float _);
        s_allInstances.Add(this);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    private void Update() => UpdateWear();

    private void UpdateWear()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_noSupportWear) return;
        UpdateSupport();
        GetMaterialProperties(out float _, out float minSupport, out float _, out float _);
        if (m_support < minSupport) Remove();
    }

    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 1f; return;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; verticalLoss = 1f / 15f; horizontalLoss = 1f / 15f; return;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; verticalLoss = 1f / 7f; horizontalLoss = 0.2f; return;
            default: maxSupport = 100f; minSupport = 10f; verticalLoss = 0.125f; horizontalLoss = 0.2f; return;
        }
    }

    /// <summary>
    /// Full support when it touches something solid that is not a building part (the ground); else the best that a
    /// touching part passes on, less its loss per metre between them (vertical from below, horizontal otherwise).
    /// </summary>
    private void UpdateSupport()
    {
        GetMaterialProperties(out float maxSupport, out float _, out float horizontalLoss, out float verticalLoss);
        Vector3 com = transform.position;
        float support = 0f;
        foreach (Collider mine in GetComponentsInChildren<Collider>())
        {
            if (mine.isTrigger) continue;
            Bounds b = mine.bounds;
            foreach (Collider other in Physics.OverlapBox(b.center, b.extents + Vector3.one * 0.05f, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (other.transform.IsChildOf(transform) || other.attachedRigidbody != null) continue;
                WearNTear part = other.GetComponentInParent<WearNTear>();
                if (part == null) { m_support = maxSupport; return; }
                if (!part.m_supports) continue;
                Vector3 from = part.transform.position;
                float loss = from.y < com.y - 0.05f ? verticalLoss : horizontalLoss;
                support = Mathf.Max(support, part.m_support * (1f - loss * (Vector3.Distance(com, from) + 0.1f)));
            }
        }
        m_support = Mathf.Min(support, maxSupport);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    /// <summary>Mends it to full health; false when it is whole already.</summary>
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", m_health);
        return true;
    }

    /// <summary>Taken down: its resources drop where it stood and it is gone.</summary>
    public void Remove()
    {
        GetComponent<Piece>()?.DropResources();
        ZNetScene.instance?.Destroy(gameObject);
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", ZdoHealth.Lower(m_nview.GetZDO(), ZDOVars.s_health, m_health, hit));
    }

    /// <summary>Snow on the piece goes up or down, never below none.</summary>
    public void ChangeSnow(float change) => m_snowBuildup = Mathf.Max(0f, m_snowBuildup + change);

    private void RPC_HealthChanged(long sender, float health)
    {
        if (health <= 0f) ZNetScene.instance?.Destroy(gameObject);
    }
}

/// <summary>A door: open or shut, kept in its ZDO's state.</summary>
public class Door : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Door";
    public bool m_canNotBeClosed;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        if (state != 0 && m_canNotBeClosed) return false;
        m_nview.GetZDO().Set(ZDOVars.s_state, state == 0 ? 1 : 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

/// <summary>A fire: lit while it has fuel, which burns down as time passes (its ZDO keeps what is left).</summary>
public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_emptyObject;
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
    }

    public bool IsBurning() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;

    /// <summary>Burns a unit of fuel every m_secPerFuel seconds since the last time.</summary>
    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_secPerFuel <= 0f) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks, last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        float burnt = (float)((now - last) / (double)TimeSpan.TicksPerSecond / m_secPerFuel);
        if (IsBurning()) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel) - burnt));
    }
}

/// <summary>An area with an effect on who stands in it (warmth, no monsters...): its collider, a trigger.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32 }

    public Type m_type;
    private Collider m_collider;
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        if (m_collider != null) m_collider.isTrigger = true;
        s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>An area of the type within the radius of the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
        => s_allAreas.Find(a => a != null && (a.m_type & type) != 0 && a.m_collider != null && a.m_collider.bounds.SqrDistance(p) <= radius * radius);
}

/// <summary>Whether a point is sheltered: something solid straight above it (a ray does not meet what it starts in).</summary>
public static class Cover
{
    public static bool IsUnderRoof(Vector3 startPos)
    {
        foreach (RaycastHit hit in Physics.SphereCastAll(startPos, 0f, Vector3.up, 100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (hit.distance > 0f) return true;
        return false;
    }
}

/// <summary>A stand that shows an item hung on it.</summary>
public class ItemStand : MonoBehaviour
{
    /// <summary>The item's prefab, the part that is shown on a stand: here the item's own object.</summary>
    public static GameObject GetAttachPrefab(GameObject item) => item;

    public static GameObject GetAttachGameObject(GameObject prefab)
    {
        Transform attach = prefab.transform.Find("attach");
        return attach != null ? attach.gameObject : prefab;
    }
}

/// <summary>Spawns creatures around itself.</summary>
public class SpawnArea : MonoBehaviour
{
}

/// <summary>A ward: building and picking near it needs permission.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>Wards here belong to the only player there is, so access is always given.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

/// <summary>A vine or rope point a player can grapple to.</summary>
public class GrapplingPoint : MonoBehaviour
{
    /// <summary>The local player's grapple while one is in use.</summary>
    public static GameObject m_localGrappler;
}

/// <summary>Destroys its object after a while.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => Invoke(nameof(DestroyNow), m_timeout);

    private void DestroyNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZNetScene.instance?.Destroy(gameObject); else Destroy(gameObject);
    }
}

/// <summary>The sounds a button makes.</summary>
public class ButtonSfx : MonoBehaviour
{
    public GameObject m_selectSfxPrefab;
    public GameObject m_selectSfxPrefabVibrationOnly;
}

/// <summary>Turns a light off far from the camera; here the camera is always near.</summary>
public class LightLod : MonoBehaviour
{
}

/// <summary>The game's central update loop for many components: each physics step, every character's own step.</summary>
public class MonoUpdaters : MonoBehaviour
{
    private void FixedUpdate()
    {
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            if (c != null && c.isActiveAndEnabled) c.CustomFixedUpdate(Time.fixedDeltaTime);
    }
    private void Update() { }
    private void LateUpdate() { }
}

/// <summary>The game's audio: its mixer.</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    private void Awake() => instance = this;
}

/// <summary>Pushes the mist back around its holder.</summary>
public class Demister : MonoBehaviour
{
}

/// <summary>The wisp light's status effect: it brings a demister along.</summary>
public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
}

/// <summary>The harpoon's status effect: the target is pulled toward the attacker.</summary>
public class SE_Harpooned : StatusEffect
{
}

/// <summary>What a projectile is set up with when it is fired.</summary>
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>Marks a ledge that a character jumps up by itself.</summary>
public class AutoJumpLedge : MonoBehaviour
{
}

/// <summary>A part of a piece that is told when the player has placed it.</summary>
public interface IPlaced
{
    void OnPlaced();
}
