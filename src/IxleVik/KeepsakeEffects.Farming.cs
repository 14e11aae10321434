/*
 * Adds keepsake effects to farming. Harmony patches on plants, pickables, beehives, trees,
 * containers, attacks and sleep read and write flags on each object's ZDO, keyed "rs_ks_" plus the
 * keepsake id, so an effect stays with the object and not with whoever is online. OnPlanted stamps
 * a new planting from the local player's keepsakes, PlantGrow copies those stamps onto what grows,
 * and later patches read them to relax growth checks, guard crops, drop golden items or harvest
 * into chests. Static sets of loaded plants, barrel crops, chests and stumps are filled by Awake
 * postfixes and worked by a throttled Player.Update tick. Golden crops, sprouts, tree saplings and
 * a planting cart are built once when vanilla prefabs load, and pieces listed in gated are hidden
 * and unbuildable until the matching keepsake is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik;

/// <summary>Everything a keepsake does that concerns plants, beehives, trees and rest.</summary>
public static class KsEffectsFarming
{
    /// <summary>
    /// Gold tint used on golden crop icons, on golden item models and on grown pickables flagged
    /// golden.
    /// </summary>
    private static readonly Color Gold = new Color(1f, 0.78f, 0.2f);
    /// <summary>
    /// Stamps copied from a plant to what it grows into (PlantGrow) and onto an automatic
    /// replanting (Pick). The golden flag travels separately under GoldenKey, and hive stamps are
    /// not in this list.
    /// </summary>
    private static readonly string[] InheritedStamps =
        { "RS_Ks_Cultivator", "RS_Ks_AncientSeed", "RS_Ks_Barley", "RS_Ks_Magecap", "RS_Ks_FineWood", "RS_Ks_Barrel", "RS_Ks_BirchSeed" };

    /// <summary>
    /// Every networked Plant seen by PlantAwake. Destroyed plants remain as Unity-null entries
    /// until Tick or Ripen prunes them.
    /// </summary>
    private static readonly HashSet<Plant> plants = new HashSet<Plant>();
    /// <summary>
    /// Pickables stamped RS_Ks_Barrel, which TickBarrel harvests into the nearest chest.
    /// </summary>
    private static readonly HashSet<Pickable> barrelCrops = new HashSet<Pickable>();
    /// <summary>
    /// Containers that are pieces, are not inside a cart and are not tombstones. These are the
    /// targets TickBarrel may fill.
    /// </summary>
    private static readonly HashSet<Container> chests = new HashSet<Container>();
    /// <summary>
    /// Stumps whose ZDO carries RegrowKey. TickStumps replaces them with a sapling once the due
    /// time passes.
    /// </summary>
    private static readonly HashSet<Destructible> stumps = new HashSet<Destructible>();
    /// <summary>
    /// Accessors for private game fields. PlantHealth writes the plant status through PlantStatus,
    /// and Interact compares m_pickedLocal before and after a pick.
    /// </summary>
    private static readonly AccessTools.FieldRef<Plant, Plant.Status> PlantStatus = RhSafe.FieldRef<Plant, Plant.Status>("m_status");
    private static readonly AccessTools.FieldRef<Pickable, bool> PickedLocal = RhSafe.FieldRef<Pickable, bool>("m_pickedLocal");
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = RhSafe.FieldRef<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackChar = RhSafe.FieldRef<Attack, Humanoid>("m_character");
    /// <summary>
    /// Per-category lists of available pieces. GateList filters these together with the flat
    /// m_availablePieces set.
    /// </summary>
    private static readonly AccessTools.FieldRef<PieceTable, List<List<Piece>>> AvailByCat =
        RhSafe.FieldRef<PieceTable, List<List<Piece>>>("m_availablePiecesByCategory");
    /// <summary>
    /// Delegates to Plant's private roof and grow-space checks. If a method is not found the
    /// delegate is null, and PlantHealth then skips that check.
    /// </summary>
    private static Func<Plant, bool> haveRoof;
    private static Func<Plant, bool> haveGrowSpace;
    /// <summary>
    /// Pickable.Drop, called by reflection to spawn the extra golden item after a pick.
    /// </summary>
    private static MethodInfo pickDrop;
    /// <summary>
    /// Maps a piece prefab name to the keepsake id needed to see and build that piece.
    /// </summary>
    private static readonly Dictionary<string, string> gated = new Dictionary<string, string>();
    /// <summary>
    /// Maps a crop item name, such as "Carrot", to its golden copy prefab. Pick and HarvestInto use
    /// it.
    /// </summary>
    private static readonly Dictionary<string, GameObject> golden = new Dictionary<string, GameObject>();
    /// <summary>
    /// Maps a wild pickable prefab name to its sprout item name. An entry exists only for sprouts
    /// that were built successfully, so Diggable reports false for the rest.
    /// </summary>
    private static readonly Dictionary<string, string> sproutOf = new Dictionary<string, string>();
    /// <summary>Pickable prefab, item the sprout is cloned from, display name.</summary>
    private static readonly (string crop, string item, string sprout)[] Diggables =
    {
        ("RaspberryBush", "Raspberry", "Raspberry Bush"),
        ("BlueberryBush", "Blueberries", "Blueberry Bush"),
        ("CloudberryBush", "Cloudberry", "Cloudberry Bush"),
        ("Pickable_Mushroom", "Mushroom", "Mushroom"),
        ("Pickable_Mushroom_yellow", "MushroomYellow", "Yellow Mushroom"),
        ("Pickable_Mushroom_blue", "MushroomBlue", "Blue Mushroom"),
        ("Pickable_Thistle", "Thistle", "Thistle"),
    };
    /// <summary>
    /// Instance ids of plants and hives whose fields were already scaled. Without this guard a
    /// second ApplyPlant call would shrink the radius again, 0.7 × 0.7 = 0.49 of the original.
    /// </summary>
    private static readonly HashSet<int> applied = new HashSet<int>();
    /// <summary>
    /// Instance ids of pickables already tinted gold, so each one is blended only once.
    /// </summary>
    private static readonly HashSet<int> tinted = new HashSet<int>();
    /// <summary>
    /// Lazy lookups built once by BuildPlantMaps: grown prefab name to plant prefab, and seed item
    /// name to plant prefab.
    /// </summary>
    private static Dictionary<string, GameObject> plantByCrop;
    private static Dictionary<string, GameObject> plantBySeed;
    /// <summary>
    /// Handoff from the TreeFelled prefix to StumpAwake: the sapling name of the tree being felled
    /// and where it stood.
    /// </summary>
    private static string pendingSapling;
    private static Vector3 pendingAt;
    /// <summary>
    /// Time.time deadlines for the 2-second tick and the 5-second carrot tick.
    /// </summary>
    private static float nextTick;
    private static float nextSlow;
    /// <summary>
    /// Layer mask for the space test in CanPlant. Zero means it has not been built yet.
    /// </summary>
    private static int spaceMask;
    /// <summary>
    /// Network time in seconds of the last carrot tick. The value -1 means no tick yet, so the
    /// first tick adds no boost.
    /// </summary>
    private static double lastCarrot = -1d;
    /// <summary>
    /// Every biome in which keepsakes let crops grow. DeepNorth and AshLands are not included.
    /// </summary>
    private const Heightmap.Biome AnyFarmBiome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain
        | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands;
    /// <summary>
    /// GoldenKey is a bool on plants and crops. SaplingKey holds the sapling prefab name on grown
    /// trees. RegrowKey and RegrowAtKey hold the sapling name and due ticks on stumps.
    /// FastRegrowKey is a bool on wild pickables.
    /// </summary>
    private const string GoldenKey = "rs_ks_golden";
    private const string SaplingKey = "rs_ks_sapling";
    private const string RegrowKey = "rs_ks_regrow";
    private const string RegrowAtKey = "rs_ks_regrowAt";
    private const string FastRegrowKey = "rs_ks_fastregrow";
    /// <summary>
    /// Delay before a stamped stump becomes a sapling again. It is also the minimum grow time of
    /// replanted sprouts.
    /// </summary>
    private const float StumpRegrowSeconds = 600f;

    /// <summary>
    /// Builds a stamp key, for example "RS_Ks_Barley" becomes "rs_ks_RS_Ks_Barley".
    /// </summary>
    private static string Key(string id) => "rs_ks_" + id;
    private static bool Stamped(ZDO z, string id) => KeepsakeStatus.Stamped(z, id);

    /// <summary>
    /// Returns null for a null component, a missing ZNetView or an invalid view, so callers can
    /// read null as "not networked or not loaded".
    /// </summary>
    private static ZDO Zdo(Component c)
    {
        ZNetView net = c != null ? c.GetComponent<ZNetView>() : null;
        return net != null && net.IsValid() ? net.GetZDO() : null;
    }

    /// <summary>
    /// True when b contains at least one farm biome bit and is not None.
    /// </summary>
    private static bool FarmBiome(Heightmap.Biome b) => b != Heightmap.Biome.None && (b & AnyFarmBiome) != 0;

    /// <summary>
    /// Compares the prefab name with the clone suffix removed, so both placed instances and ghosts
    /// match.
    /// </summary>
    private static bool IsMagecapPlant(GameObject go)
    {
        string n = Utils.GetPrefabName(go);
        return n == "sapling_magecap" || n == "sapling_jotunpuffs";
    }

    /// <summary>
    /// Finds the loaded player whose network owner id equals the RPC sender, or returns null when
    /// that player is not loaded here.
    /// </summary>
    private static Player PlayerBySender(long sender)
    {
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && p.GetOwner() == sender) return p;
        return null;
    }

    // ------------------------------------------------------------------ lifecycle

    private static void Init()
    {
        // Either delegate stays null if the game lacks the method. Callers check for null before
        // using it.
        haveRoof = MakeFunc("HaveRoof");
        haveGrowSpace = MakeFunc("HaveGrowSpace");
        pickDrop = AccessTools.Method(typeof(Pickable), "Drop");
        // Icon text shows 5 per feast crop, so 3 crops gives "+15". It is empty when no crop
        // counts.
        KeepsakeStatus.SetIconText("RS_Ks_HarvestFeast",
            () => { int f = FeastCount(); return f > 0 ? "+" + (f * 5) : ""; });
        // Detail lists today's crops by localized name. The bonus is capped at 8 crops, so it
        // reads +40 at most.
        KeepsakeStatus.SetDetail("RS_Ks_HarvestFeast", () =>
        {
            var crops = FeastCrops();
            return crops.Count == 0
                ? "No crops harvested yet today."
                : $"Today: {string.Join(", ", crops.Select(LocalName))} (+{Math.Min(8, crops.Count) * 5} health and stamina)";
        });
        KeepsakeStatus.SetIconText("RS_Ks_Onion", () => GoldenHp > 0 ? "+" + GoldenHp : "");
        KeepsakeStatus.SetDetail("RS_Ks_Onion",
            () => $"Golden crops eaten: +{GoldenHp}/25 max health.");
        // Keepsake changes rebuild the known piece lists, so gated pieces appear or vanish at
        // once.
        Keepsakes.Changed += RefreshPieces;
    }

    /// <summary>
    /// Binds the instance method as an open delegate, with the Plant as its argument. Returns null
    /// when the method is absent.
    /// </summary>
    private static Func<Plant, bool> MakeFunc(string name)
    {
        MethodInfo m = AccessTools.Method(typeof(Plant), name);
        return m != null ? AccessTools.MethodDelegate<Func<Plant, bool>>(m) : null;
    }

    /// <summary>
    /// One-shot: registered blocks any second build. Each builder runs inside Safe, so a failure in
    /// one does not stop the others.
    /// </summary>
    private static void OnVanillaPrefabs()
    {
        if (registered) return;
        registered = true;
        Safe(MakeGoldenCrops);
        Safe(MakeSprouts);
        Safe(MakeTreeSaplings);
        Safe(MakePlantingCart);
    }

    /// <summary>
    /// Runs an action and passes any exception to RhSafe.Swallowed instead of letting it propagate.
    /// </summary>
    private static void Safe(Action a)
    {
        try { a(); }
        catch (Exception e) { RhSafe.Swallowed(e); }
    }

    private static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name);

    // ------------------------------------------------------------------ build

    /// <summary>A slightly darker, tinted copy of the icon.</summary>
    private static Sprite Tint(Sprite s, Color c, float amount)
    {
        // Returns the input sprite unchanged when it or its texture is missing.
        if (s == null || s.texture == null) return s;
        Texture2D src = s.texture;
        // Copies the texture on the GPU into a temporary render texture and reads the pixels back
        // from there, which also works when the source texture is not CPU-readable.
        RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        // Only the sprite's own textureRect is read back, so a sprite packed in an atlas yields
        // just its own pixels.
        Rect r = s.textureRect;
        Texture2D copy = new Texture2D(Mathf.Max(1, (int)r.width), Mathf.Max(1, (int)r.height), TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
        // Restores the previously active render texture before releasing the temporary one, so
        // other rendering is not left pointing at it.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Color[] px = copy.GetPixels();
        for (int i = 0; i < px.Length; i++)
        {
            Color o = px[i];
            // Luminance uses 0.3/0.59/0.11 weights. The shade is the tint scaled by 0.35 + lum: a
            // white pixel gives Gold × 1.35, a black one Gold × 0.35. The result is blended with
            // the original by amount, and alpha is kept.
            float lum = o.r * 0.3f + o.g * 0.59f + o.b * 0.11f;
            Color shade = new Color(c.r * (0.35f + lum), c.g * (0.35f + lum), c.b * (0.35f + lum), o.a);
            px[i] = Color.Lerp(o, shade, amount);
        }
        copy.SetPixels(px);
        copy.Apply();
        // Builds a new sprite over the whole copied texture, with a centred pivot and the source's
        // pixels per unit.
        return Sprite.Create(copy, new Rect(0, 0, copy.width, copy.height), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
    }

    /// <summary>
    /// Each material with a _Color property is cloned before its colour is blended toward c. The
    /// clones are assigned back, so the source materials are not changed.
    /// </summary>
    private static void TintModel(GameObject go, Color c, float amount)
    {
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null || !mats[i].HasProperty("_Color")) continue;
                Material m = new Material(mats[i]);
                m.color = Color.Lerp(m.color, c, amount);
                mats[i] = m;
            }
            r.sharedMaterials = mats;
        }
    }

    private static void MakeGoldenCrops()
    {
        // One status effect with a 0.5 s lifetime, set as the consume effect of every golden item.
        SE_KsGoldenCrop gold = ScriptableObject.CreateInstance<SE_KsGoldenCrop>();
        gold.name = "SE_RS_GoldenCrop";
        gold.m_name = "Golden crop";
        gold.m_ttl = 0.5f;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(gold, false));

        // Every harvestable that grows on cultivated ground.
        HashSet<string> crops = new HashSet<string>
        {
            "Barley", "Flax", "Carrot", "Turnip", "Onion", "CarrotSeeds", "TurnipSeeds", "OnionSeeds", "MushroomMagecap", "MushroomJotunPuffs",
        };
        // Adds the product of each top-level Plant prefab that needs cultivated ground, provided
        // it has an ItemDrop. The set removes duplicates of the names listed above.
        foreach (UnityEngine.Object o in PrefabManager.Cache.GetPrefabs(typeof(Plant)).Values)
        {
            Plant plant = o as Plant;
            // Skips plants nested under another object, plants that grow anywhere, and plants with
            // no grown prefabs.
            if (plant == null || plant.transform.parent != null || !plant.m_needCultivatedGround || plant.m_grownPrefabs == null) continue;
            foreach (GameObject grown in plant.m_grownPrefabs)
            {
                GameObject product = grown != null ? grown.GetComponent<Pickable>()?.m_itemPrefab : null;
                if (product != null && product.GetComponent<ItemDrop>() != null) crops.Add(product.name);
            }
        }

        foreach (string item in crops)
        {
            // Each crop is wrapped in its own try, so one bad item does not stop the loop.
            try
            {
                GameObject src = Prefab(item);
                ItemDrop id = src?.GetComponent<ItemDrop>();
                if (id == null) continue;
                // Uses the localized item name when localization is ready, otherwise the prefab
                // name.
                string name = Localization.instance != null ? Localization.instance.Localize(id.m_itemData.m_shared.m_name) : item;
                // Clones the crop item into "RS_Golden_" + item name.
                CustomItem goldenItem = new CustomItem("RS_Golden_" + item, item, new ItemConfig
                {
                    Name = "Golden " + name,
                    Description = "A " + name.ToLowerInvariant() + " grown golden. Eating it raises your max health by 1 for good (up to +25).",
                });
                var shared = goldenItem.ItemDrop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // All food values are zeroed, so eating one gives no food stats. Only the consume
                // status effect applies.
                shared.m_food = 0f; shared.m_foodStamina = 0f; shared.m_foodEitr = 0f; shared.m_foodRegen = 0f;
                shared.m_consumeStatusEffect = gold;
                shared.m_maxStackSize = 50;
                shared.m_value = 0;
                // Icons are tinted at 0.75 and the model at 0.7, so golden items look distinct
                // from the crop they copy.
                if (shared.m_icons != null && shared.m_icons.Length > 0)
                    shared.m_icons = shared.m_icons.Select(i => Tint(i, Gold, 0.75f)).ToArray();
                TintModel(goldenItem.ItemPrefab, Gold, 0.7f);
                ItemManager.Instance.AddItem(goldenItem);
                // Stores the golden prefab only after AddItem, so lookups never return an item
                // that failed to register.
                golden[item] = goldenItem.ItemPrefab;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>One sprout item and one replanting piece per diggable plant.</summary>
    private static void MakeSprouts()
    {
        // Prefers the turnip sapling as the base and falls back to carrot. If neither exists, the
        // check below skips every diggable.
        string sapling = Prefab("sapling_turnip") != null ? "sapling_turnip" : "sapling_carrot";
        foreach (var d in Diggables)
        {
            try
            {
                GameObject plant = Prefab(d.crop);
                GameObject pickable = Prefab(d.item);
                // A diggable is skipped when its pickable, its source item or the base sapling is
                // missing.
                if (plant == null || pickable == null || Prefab(sapling) == null) continue;

                string sproutName = "RS_Sprout_" + d.crop;
                // The sprout is cloned from the berry or mushroom item and then stripped of food
                // and consume effects, so it is only a material.
                CustomItem sprout = new CustomItem(sproutName, d.item, new ItemConfig
                {
                    Name = d.sprout + " Sprout",
                    Description = "A " + d.sprout.ToLowerInvariant() + " dug up with its roots. Plant it with the cultivator.",
                });
                var shared = sprout.ItemDrop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_food = 0f; shared.m_foodStamina = 0f; shared.m_foodEitr = 0f; shared.m_foodRegen = 0f;
                shared.m_consumeStatusEffect = null;
                shared.m_maxStackSize = 10;
                shared.m_weight = 0.5f;
                shared.m_value = 0;
                Sprite icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                ItemManager.Instance.AddItem(sprout);
                // The map entry is set only after the item registers, which is what enables
                // digging that pickable.
                sproutOf[d.crop] = sproutName;

                string key = "RS_Replant_" + d.crop;
                // Clones the crop sapling into a cultivator piece that costs one sprout.
                var rep = new CustomPiece(key, sapling, new PieceConfig
                {
                    Name = d.sprout,
                    Description = "Replant a dug-up " + d.sprout.ToLowerInvariant() + ".",
                    PieceTable = PieceTables.Cultivator,
                    Icon = icon,
                    Requirements = new[] { new RequirementConfig(sproutName, 1, 0, false) },
                });
                Piece piece = rep.Piece;
                // Must sit on ground but not on cultivated soil, with no biome limit on the piece
                // itself.
                piece.m_cultivatedGroundOnly = false;
                piece.m_groundOnly = true;
                piece.m_onlyInBiome = Heightmap.Biome.None;
                Plant p = rep.PiecePrefab.GetComponent<Plant>();
                p.m_name = d.sprout;
                // Grows back into the wild pickable in any farm biome, tolerates cold and is not
                // destroyed when it can't grow. It takes 600–900 s.
                p.m_grownPrefabs = new[] { plant };
                p.m_needCultivatedGround = false;
                p.m_biome = AnyFarmBiome;
                p.m_tolerateCold = true;
                p.m_destroyIfCantGrow = false;
                p.m_growTime = StumpRegrowSeconds;
                p.m_growTimeMax = 900f;
                p.m_minScale = 0.9f;
                p.m_maxScale = 1.1f;
                // Grow radius is at least 0.8.
                p.m_growRadius = Mathf.Max(p.m_growRadius, 0.8f);
                PieceManager.Instance.AddPiece(rep);
                // Shown only to holders of RS_Ks_BlueberryBush, through GateRequirements and
                // GateList.
                gated[key] = "RS_Ks_BlueberryBush";
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>Cultivator saplings that grow into Yggdrasil shoots and ancient trees.</summary>
    private static void MakeTreeSaplings()
    {
        // The first of birch, beech or oak sapling that exists becomes the base for both tree
        // saplings.
        string baseSapling = new[] { "Birch_Sapling", "Beech_Sapling", "Oak_Sapling" }
            .FirstOrDefault(n => Prefab(n) != null);

        // Builds one cultivator sapling from the base sapling with the given grown trees, cost and
        // icon.
        void Make(string id, string name, string desc, GameObject[] grows, RequirementConfig[] cost, string iconItem)
        {
            // Null tree prefabs are removed first. If none remain, it logs a warning and builds
            // nothing.
            grows = grows.Where(g => g != null).ToArray();
            if (grows.Length == 0) { Plugin.Log.LogWarning("Yggdrasil Sapling Keepsake: no tree for " + name + "."); return; }
            GameObject itemPrefab = Prefab(iconItem);
            // The icon is the first icon of iconItem, or null when that item or its icons are
            // missing.
            Sprite icon = itemPrefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons?.FirstOrDefault();
            CustomPiece sapling = new CustomPiece(id, baseSapling, new PieceConfig
            {
                Name = name,
                Description = desc,
                PieceTable = PieceTables.Cultivator,
                Icon = icon,
                Requirements = cost,
            });
            // Clears the piece's biome limit and sets the plant's biome to the farm biomes.
            sapling.Piece.m_onlyInBiome = Heightmap.Biome.None;
            Plant p = sapling.PiecePrefab.GetComponent<Plant>();
            p.m_name = name;
            p.m_grownPrefabs = grows;
            p.m_biome = AnyFarmBiome;
            p.m_minScale = 0.8f;
            p.m_maxScale = 1.1f;
            PieceManager.Instance.AddPiece(sapling);
            gated[id] = "RS_Ks_YggdrasilSapling";
        }

        // Checked before either Make call, because CustomPiece needs a base prefab to clone.
        if (baseSapling == null)
        {
            Plugin.Log.LogWarning("Yggdrasil Sapling Keepsake: no tree sapling to copy.");
            return;
        }
        // Costs 10 Yggdrasil wood and may grow into any of the shoot prefabs that exist.
        Make(YggSaplingPrefab, "Yggdrasil Shoot Sapling", "Grows into a Yggdrasil shoot: Yggdrasil wood at home.",
            new[] { Prefab("YggaShoot1"), Prefab("YggaShoot2"), Prefab("YggaShoot3") },
            new[] { new RequirementConfig("YggdrasilWood", 10, 0, false) }, "YggdrasilWood");
        // Costs one ancient seed and 5 elder bark, and grows into the swamp tree.
        Make(AncientSaplingPrefab, "Ancient Tree Sapling", "Grows into an ancient tree: ancient bark at home.",
            new[] { Prefab("SwampTree1") },
            new[] { new RequirementConfig("AncientSeed", 1, 0, false), new RequirementConfig("ElderBark", 5, 0, false) }, "ElderBark");
    }

    private const string CartPrefab = "RS_PlantingCart";
    private const string YggSaplingPrefab = "RS_Sapling_YggaShoot";
    private const string AncientSaplingPrefab = "RS_Sapling_AncientTree";
    /// <summary>
    /// Set by OnVanillaPrefabs so the builders run once.
    /// </summary>
    private static bool registered;

    /// <summary>A cart that plants the seeds it carries in rows while it is pulled.</summary>
    private static void MakePlantingCart()
    {
        // The cart is cloned from the vanilla Cart. Without that prefab nothing is built.
        if (Prefab("Cart") == null) return;
        CustomPiece plantingCart = new CustomPiece(CartPrefab, "Cart", new PieceConfig
        {
            Name = "Planting Cart",
            Description = "Load it with seeds and pull it over cultivated ground: it plants them in neat rows as it rolls.",
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Misc,
            CraftingStation = "piece_workbench",
            Requirements = new[]
            {
                new RequirementConfig("FineWood", 20, 0, true),
                new RequirementConfig("BronzeNails", 10, 0, true),
            },
        });
        GameObject go = plantingCart.PiecePrefab;
        // Renames the cart and its container, so both show "Planting Cart".
        Vagon vagon = go.GetComponent<Vagon>();
        if (vagon != null)
        {
            vagon.m_name = "Planting Cart";
            if (vagon.m_container != null) vagon.m_container.m_name = "Planting Cart";
        }
        // CartTick reads Vagon, View and LastRow from this component.
        go.AddComponent<KsPlantingCart>();
        PieceManager.Instance.AddPiece(plantingCart);
        // Buildable and visible only with RS_Ks_SeedCart.
        gated[CartPrefab] = "RS_Ks_SeedCart";
    }

    // ------------------------------------------------------------------ recipes and the hoe

    private static bool Gated(Piece piece, out string id)
    {
        // Looks up the piece by prefab name. Returns false for a null piece or an empty map.
        id = null;
        return piece != null && gated.Count > 0 && gated.TryGetValue(Utils.GetPrefabName(piece.gameObject), out id);
    }

    /// <summary>Rebuilds the local player's recipe and piece lists after the keepsakes change.</summary>
    private static void RefreshPieces()
    {
        // Calls the private Player methods by reflection. Does nothing without a local player, and
        // swallows any exception.
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList")?.Invoke(p, null);
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(p, null);
        }
        catch (Exception e) { RhSafe.Swallowed(e); }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    private static class GateRequirements
    {
        // Only turns true into false. A missing keepsake blocks a gated piece, and no other piece
        // is changed.
        private static void Postfix(Piece piece, ref bool __result)
        {
            try
            {
                if (__result && Gated(piece, out string id) && !Keepsakes.Has(id)) __result = false;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    private static class GateList
    {
        /// <summary>
        /// Runs after the vanilla rebuild and removes gated pieces without their keepsake from both
        /// the flat set and every category list.
        /// </summary>
        private static void Postfix(PieceTable __instance)
        {
            bool Hide(Piece p) => Gated(p, out string id) && !Keepsakes.Has(id);

            try
            {
                if (gated.Count == 0) return;
                __instance.m_availablePieces.RemoveWhere(Hide);
                List<List<Piece>> byCat = AvailByCat(__instance);
                if (byCat != null)
                    foreach (List<Piece> list in byCat) list?.RemoveAll(Hide);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    // ------------------------------------------------------------------ plants

    /// <summary>Marks the local player while they place a piece, so only their own plantings get stamped.</summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static class PlaceScope
    {
        /// <summary>
        /// Set only when the placer is the local player. A placement by anyone else clears it.
        /// </summary>
        private static void Prefix(Player __instance) => placing = __instance == Player.m_localPlayer ? __instance : null;
        /// <summary>
        /// The finalizer clears placing even if PlacePiece throws, so a stale value cannot stamp a
        /// later SetCreator call.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { placing = null; return __exception; }
    }

    private static Player placing;

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    private static class PlacedPiece
    {
        /// <summary>
        /// SetCreator runs while PlacePiece is in scope, so placing names the player who placed
        /// this piece.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            try { if (placing != null && __instance != null) OnPlanted(__instance.gameObject, placing); }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>Stamps a fresh planting or beehive with the keepsakes the planter has.</summary>
    internal static void OnPlanted(GameObject go, Player p)
    {
        // Only the local player's plantings are stamped, and only when they hold some keepsake and
        // the object has a valid ZDO.
        if (go == null || p == null || p != Player.m_localPlayer || !Keepsakes.Any) return;
        ZNetView net = go.GetComponent<ZNetView>();
        if (net == null || !net.IsValid()) return;
        ZDO z = net.GetZDO();
        Plant plant = go.GetComponent<Plant>();
        if (plant != null)
        {
            // A crop needs cultivated ground. A tree is any plant with a grown prefab carrying
            // TreeBase.
            bool crop = plant.m_needCultivatedGround;
            bool tree = plant.m_grownPrefabs != null
                && plant.m_grownPrefabs.Any(g => g != null && g.GetComponent<TreeBase>() != null);
            // Cultivator applies to every plant. The next stamps apply only to crops, trees or
            // magecap plants.
            if (Keepsakes.Has("RS_Ks_Cultivator")) z.Set(Key("RS_Ks_Cultivator"), true);
            if (crop)
            {
                foreach (string id in new[] { "RS_Ks_AncientSeed", "RS_Ks_Barley", "RS_Ks_FineWood", "RS_Ks_Barrel" })
                    if (Keepsakes.Has(id)) z.Set(Key(id), true);
                // Golden is a 2% roll per planting, so about 1 in 50 crops.
                if (Keepsakes.Has("RS_Ks_Onion") && UnityEngine.Random.value < 0.02f) z.Set(GoldenKey, true);
            }
            if (IsMagecapPlant(go) && Keepsakes.Has("RS_Ks_Magecap")) z.Set(Key("RS_Ks_Magecap"), true);
            if (tree && Keepsakes.Has("RS_Ks_BirchSeed")) z.Set(Key("RS_Ks_BirchSeed"), true);
            // Applied now because Awake ran before these stamps existed.
            ApplyPlant(plant);
        }
        Beehive hive = go.GetComponent<Beehive>();
        if (hive != null)
        {
            if (Keepsakes.Has("RS_Ks_QueenBee")) z.Set(Key("RS_Ks_QueenBee"), true);
            if (Keepsakes.Has("RS_Ks_Beehive")) z.Set(Key("RS_Ks_Beehive"), true);
            ApplyHive(hive);
        }
    }

    private static void ApplyPlant(Plant plant)
    {
        // Needs the Cultivator stamp. The applied guard keeps the shrink to once per instance.
        ZDO z = Zdo(plant);
        if (z == null || !Stamped(z, "RS_Ks_Cultivator") || !applied.Add(plant.GetInstanceID())) return;
        // Shrinks the grow radius to 70%, for example 0.5 to 0.35, so plants may stand closer
        // together.
        plant.m_growRadius *= 0.7f;
        plant.m_growRadiusVines *= 0.7f;
    }

    private static void ApplyHive(Beehive hive)
    {
        ZDO z = Zdo(hive);
        if (z == null) return;
        bool queen = Stamped(z, "RS_Ks_QueenBee");
        bool big = Stamped(z, "RS_Ks_Beehive");
        // Reads as (!queen && !big) || !applied.Add(...), so the id is added only for a stamped
        // hive.
        if (!queen && !big || !applied.Add(hive.GetInstanceID())) return;
        // Queen: seconds per honey divided by 1.25, so 1200 s becomes 960 s. Big: the honey cap
        // doubles.
        if (queen) hive.m_secPerUnit /= 1.25f;
        if (big) hive.m_maxHoney *= 2;
    }

    private static void TintGolden(Pickable pk)
    {
        ZDO z = Zdo(pk);
        // Needs the golden flag, and the tinted set blends each instance only once. r.materials
        // gives this renderer its own copies, so other crops keep their colour.
        if (z == null || !z.GetBool(GoldenKey, false) || !tinted.Add(pk.GetInstanceID())) return;
        foreach (Renderer r in pk.GetComponentsInChildren<Renderer>(true))
            foreach (Material m in r.materials)
                if (m != null && m.HasProperty("_Color")) m.color = Color.Lerp(m.color, Gold, 0.7f);
    }

    [HarmonyPatch(typeof(Beehive), "Awake")]
    private static class HiveAwake
    {
        private static void Postfix(Beehive __instance)
        {
            try { ApplyHive(__instance); }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>Indexes loaded plants for ripening and growth boosts.</summary>
    [HarmonyPatch(typeof(Plant), "Awake")]
    private static class PlantAwake
    {
        private static void Postfix(Plant __instance)
        {
            try
            {
                // Only networked plants are tracked.
                if (Zdo(__instance) == null) return;
                plants.Add(__instance);
                ApplyPlant(__instance);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    private static class GhostBiome
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Runs for the local player only, after the ghost exists, and changes only that
                // ghost's Piece.
                if (__instance != Player.m_localPlayer || !Keepsakes.Any) return;
                GameObject g = Ghost(__instance);
                Plant p = g != null ? g.GetComponent<Plant>() : null;
                Piece piece = g != null ? g.GetComponent<Piece>() : null;
                // Plants or pieces with no biome limit are left alone.
                if (p == null || piece == null || piece.m_onlyInBiome == Heightmap.Biome.None) return;
                // Barley on crops, or Magecap on magecap plants, adds every farm biome to the
                // ghost's allowed biomes so it can be placed there.
                if (p.m_needCultivatedGround && Keepsakes.Has("RS_Ks_Barley")
                    || IsMagecapPlant(g) && Keepsakes.Has("RS_Ks_Magecap"))
                    piece.m_onlyInBiome |= AnyFarmBiome;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>Lets stamped plants grow where the vanilla biome, cold or sun checks would stop them.</summary>
    [HarmonyPatch(typeof(Plant), "UpdateHealth")]
    private static class PlantHealth
    {
        private static void Postfix(Plant __instance)
        {
            try
            {
                Plant.Status st = __instance.GetStatus();
                // Only WrongBiome, TooCold and NoSun are ever overridden.
                if (st != Plant.Status.WrongBiome && st != Plant.Status.TooCold && st != Plant.Status.NoSun) return;
                ZDO z = Zdo(__instance);
                if (z == null) return;
                // "barley" means a crop with the Barley stamp, or a magecap plant with the Magecap
                // stamp. "sprout" means a crop with the AncientSeed stamp.
                bool barley = __instance.m_needCultivatedGround && Stamped(z, "RS_Ks_Barley")
                           || Stamped(z, "RS_Ks_Magecap") && IsMagecapPlant(__instance.gameObject);
                bool sprout = __instance.m_needCultivatedGround && Stamped(z, "RS_Ks_AncientSeed");
                if (!barley && !sprout) return;
                Vector3 pos = __instance.transform.position;
                Heightmap hmap = Heightmap.FindHeightmap(pos);
                if (hmap == null) return;
                Heightmap.Biome b = hmap.GetBiome(pos, 0.02f, false);
                // Biome and cold failures need barley and a farm biome. Cold is lifted only in
                // Mountain. NoSun is lifted only with sprout.
                if (st == Plant.Status.WrongBiome || st == Plant.Status.TooCold)
                {
                    if (!barley || !FarmBiome(b)) return;
                    if (st == Plant.Status.TooCold && b != Heightmap.Biome.Mountain) return;
                }
                else if (!sprout) return;

                // The remaining checks are rerun in order: cultivation, then roof (skipped for
                // sprout), then grow space. A plant with an attach distance keeps the vanilla
                // status.
                Plant.Status next;
                if (__instance.m_needCultivatedGround && !hmap.IsCultivated(pos))
                    next = Plant.Status.NotCultivated;
                else if (!sprout && haveRoof != null && haveRoof(__instance))
                    next = Plant.Status.NoSun;
                else if (haveGrowSpace != null && !haveGrowSpace(__instance))
                    next = Plant.Status.NotEnoughSpace;
                else if (__instance.m_attachDistance > 0f)
                    return;
                else next = Plant.Status.Healthy;
                // Writes the private status field directly, replacing the vanilla result.
                PlantStatus(__instance) = next;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>Carries the plant's stamps over to whatever it grows into.</summary>
    [HarmonyPatch(typeof(Plant), "Grow")]
    private static class PlantGrow
    {
        /// <summary>
        /// Grow replaces the plant, so its stamps are read before. __state stays null when nothing
        /// is stamped.
        /// </summary>
        private static void Prefix(Plant __instance, out List<string> __state)
        {
            __state = null;
            try
            {
                ZDO parent = Zdo(__instance);
                if (parent == null) return;
                foreach (string id in InheritedStamps)
                    if (Stamped(parent, id)) (__state ?? (__state = new List<string>())).Add(Key(id));
                if (parent.GetBool(GoldenKey, false)) (__state ?? (__state = new List<string>())).Add(GoldenKey);
                // A "sapling:" entry records which sapling grew, for trees only.
                if (__state != null) __state.Add("sapling:" + Utils.GetPrefabName(__instance.gameObject));
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        private static void Postfix(GameObject __result, List<string> __state)
        {
            try
            {
                if (__result == null || __state == null) return;
                ZDO child = Zdo(__result.transform);
                if (child == null) return;
                foreach (string entry in __state)
                {
                    // The sapling name is kept only when the result is a tree. TreeFelled later
                    // reads it.
                    if (entry.StartsWith("sapling:"))
                    {
                        if (__result.GetComponent<TreeBase>() != null)
                            child.Set(SaplingKey, entry.Substring("sapling:".Length));
                    }
                    else child.Set(entry, true);
                }
                // A grown pickable is tinted if golden and joins the barrel set if stamped.
                Pickable pick = __result.GetComponent<Pickable>();
                if (pick != null)
                {
                    TintGolden(pick);
                    if (Stamped(child, "RS_Ks_Barrel")) barrelCrops.Add(pick);
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>Picks up stamped crops again once they are loaded.</summary>
    [HarmonyPatch(typeof(Pickable), "Awake")]
    private static class PickableAwake
    {
        private static void Postfix(Pickable __instance)
        {
            try
            {
                // Restores barrel tracking and golden tint when stamped crops load again.
                ZDO z = Zdo(__instance);
                if (z == null) return;
                if (Stamped(z, "RS_Ks_Barrel")) barrelCrops.Add(__instance);
                TintGolden(__instance);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>
    /// Carries pick data from prefix to postfix: the original item when swapped, the golden flag,
    /// and the stamps and plant prefab for replanting.
    /// </summary>
    private class PickState
    {
        public GameObject item;
        public bool golden;
        public List<string> stamps;
        public GameObject replant;
    }

    /// <summary>Runs on the owner of the pickable, on behalf of whoever sent the pick.</summary>
    [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
    private static class Pick
    {
        private static void Prefix(Pickable __instance, long sender, out PickState __state)
        {
            // Acts only on the owner, and only when the pickable is not yet picked. __state stays
            // null otherwise, so the postfix does nothing.
            __state = null;
            try
            {
                ZNetView net = __instance.GetComponent<ZNetView>();
                if (net == null || !net.IsValid() || !net.IsOwner() || __instance.GetPicked()) return;
                ZDO z = net.GetZDO();
                Player player = PlayerBySender(sender);
                PickState st = new PickState { golden = z.GetBool(GoldenKey, false) };
                if (player != null)
                {
                    // Windmill: for this pick, Barley drops flour and Flax drops thread. The
                    // prefab is restored in the postfix.
                    if (Keepsakes.Worn(player, "RS_Ks_Windmill") && __instance.m_itemPrefab != null)
                    {
                        string convert = __instance.m_itemPrefab.name == "Barley" ? "BarleyFlour"
                            : __instance.m_itemPrefab.name == "Flax" ? "LinenThread" : null;
                        GameObject to = convert != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(convert) : null;
                        if (to != null)
                        {
                            st.item = __instance.m_itemPrefab;
                            __instance.m_itemPrefab = to;
                        }
                    }
                    // Raspberry keepsake marks a regrowing wild pickable for the faster timer used
                    // in FastRegrow.
                    if (Keepsakes.Worn(player, "RS_Ks_RaspberryBush") && WildRegrow(__instance)) z.Set(FastRegrowKey, true);
                    // Yggshoot replants harvested crops that have no respawn timer, carrying over
                    // their inherited stamps.
                    if (Keepsakes.Worn(player, "RS_Ks_Yggshoot") && __instance.m_harvestStat == PlayerStatType.PlantsHarvested
                        && __instance.m_respawnTimeMinutes <= 0f)
                    {
                        st.replant = PlantFor(Utils.GetPrefabName(__instance.gameObject));
                        if (st.replant != null)
                        {
                            st.stamps = new List<string>();
                            foreach (string id in InheritedStamps) if (Stamped(z, id)) st.stamps.Add(Key(id));
                        }
                    }
                }
                __state = st;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        private static void Postfix(Pickable __instance, PickState __state)
        {
            // A null state means the prefix skipped this pick.
            if (__state == null) return;
            try
            {
                // Restored first, so the golden lookup uses the crop's real name.
                if (__state.item != null) __instance.m_itemPrefab = __state.item;
                if (!__instance.GetPicked()) return;
                // Golden crops also drop their golden copy. Drop is called with gold, 4 and 1.
                if (__state.golden && pickDrop != null
                    && golden.TryGetValue(__instance.m_itemPrefab.name, out GameObject gold))
                    pickDrop.Invoke(__instance, new object[] { gold, 4, 1 });
                if (__state.replant != null) Replant(__state.replant, __instance.transform, __state.stamps);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            finally { if (__state.item != null) __instance.m_itemPrefab = __state.item; }
        }
    }

    /// <summary>
    /// Counts only pickables with a respawn timer that count as berries or mushrooms, or that drop
    /// Thistle.
    /// </summary>
    private static bool WildRegrow(Pickable pk)
    {
        if (pk.m_respawnTimeMinutes <= 0f) return false;
        PlayerStatType stat = pk.m_harvestStat;
        return stat == PlayerStatType.BerriesPicked || stat == PlayerStatType.MushroomsPicked
            || pk.m_itemPrefab != null && pk.m_itemPrefab.name == "Thistle";
    }

    private static void Replant(GameObject plantPrefab, Transform at, List<string> stamps)
    {
        // A fresh plant at the pickable's spot with random yaw, given the old stamps and then
        // scaled by ApplyPlant.
        GameObject go = UnityEngine.Object.Instantiate(plantPrefab, at.position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ZDO z = Zdo(go.transform);
        if (z != null && stamps != null)
            foreach (string stamp in stamps) z.Set(stamp, true);
        Plant plant = go.GetComponent<Plant>();
        if (plant != null) ApplyPlant(plant);
    }

    private static void BuildPlantMaps()
    {
        // Built once, and not before ZNetScene exists. Only cultivated-ground crops whose piece is
        // cultivated-only count.
        if (plantByCrop != null || ZNetScene.instance == null) return;
        plantByCrop = new Dictionary<string, GameObject>();
        plantBySeed = new Dictionary<string, GameObject>();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (plant == null || piece == null || !plant.m_needCultivatedGround || !piece.m_cultivatedGroundOnly) continue;
            if (plant.m_grownPrefabs != null)
                foreach (GameObject grown in plant.m_grownPrefabs)
                    if (grown != null && !plantByCrop.ContainsKey(grown.name)) plantByCrop[grown.name] = prefab;
            // Seed lookup uses only pieces with exactly one requirement, which is taken as the
            // seed.
            Piece.Requirement req = piece.m_resources != null && piece.m_resources.Length == 1 ? piece.m_resources[0] : null;
            if (req?.m_resItem != null && !plantBySeed.ContainsKey(req.m_resItem.gameObject.name))
                plantBySeed[req.m_resItem.gameObject.name] = prefab;
        }
    }

    private static GameObject PlantFor(string cropPrefab)
    {
        BuildPlantMaps();
        return plantByCrop != null && plantByCrop.TryGetValue(cropPrefab, out GameObject plant) ? plant : null;
    }

    internal static GameObject PlantForSeed(string item)
    {
        BuildPlantMaps();
        return plantBySeed != null && plantBySeed.TryGetValue(item, out GameObject plant) ? plant : null;
    }

    [HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
    private static class FastRegrow
    {
        /// <summary>
        /// Only turns false into true, for pickables flagged FastRegrow.
        /// </summary>
        private static void Postfix(Pickable __instance, ref bool __result)
        {
            try
            {
                if (__result) return;
                ZDO z = Zdo(__instance);
                if (z == null || !z.GetBool(FastRegrowKey, false) || ZNet.instance == null) return;
                long picked = z.GetLong(ZDOVars.s_pickedTime, 0L);
                // A picked time of 0 or 1 is treated as unset.
                if (picked <= 1L) return;
                // Regrows after 70% of the respawn time, so a 300-minute timer gives 210 minutes.
                // The pickable's own spawn check still applies.
                if ((ZNet.instance.GetTime() - new DateTime(picked)).TotalMinutes <= __instance.m_respawnTimeMinutes * 0.7f) return;
                __result = __instance.m_spawnCheck == null || __instance.m_spawnCheck(__instance);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    private static class Interact
    {
        private static bool Prefix(Pickable __instance, Humanoid character, bool alt, out bool __state, ref bool __result)
        {
            // Records m_pickedLocal before the pick, so the postfix sees only a fresh local pick.
            __state = true;
            try
            {
                __state = PickedLocal(__instance);
                // Alt-use with the Blueberry keepsake digs instead. Returning false skips the
                // vanilla pick.
                if (alt && character == Player.m_localPlayer && Keepsakes.Has("RS_Ks_BlueberryBush") && Dig(__instance, (Player)character))
                { __result = false; return false; }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            return true;
        }

        private static void Postfix(Pickable __instance, Humanoid character, bool __state)
        {
            try
            {
                // Continues only if this interaction changed the pickable from unpicked to picked
                // by the local player.
                if (__state || character != Player.m_localPlayer || !PickedLocal(__instance)) return;
                if (__instance.m_harvestStat != PlayerStatType.PlantsHarvested || __instance.m_itemPrefab == null
                    || !Keepsakes.Has("RS_Ks_HarvestFeast")) return;
                var eaten = FeastCrops();
                if (eaten.Contains(__instance.m_itemPrefab.name)) return;
                eaten.Add(__instance.m_itemPrefab.name);
                // Stored as "day|crop,crop". Each distinct crop counts once per day.
                KeepsakeStatus.SetString("feast", KeepsakeStatus.Day + "|" + string.Join(",", eaten));
                // The message stops after 8 crops, where the bonus caps.
                if (eaten.Count <= 8)
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                        $"Harvest Feast: +{eaten.Count * 5} health and stamina");
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Pickable), "GetHoverText")]
    private static class DigHover
    {
        private static void Postfix(Pickable __instance, ref string __result)
        {
            try
            {
                // Adds the dig prompt only to diggable pickables. With an empty hover text, it
                // starts from the localized hover name.
                if (!Keepsakes.Has("RS_Ks_BlueberryBush") || !Diggable(__instance, out _)) return;
                if (string.IsNullOrEmpty(__result)) __result = Localization.instance.Localize(__instance.GetHoverName());
                __result += Localization.instance.Localize("\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Dig up");
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    private static bool Diggable(Pickable pk, out string sprout)
    {
        sprout = null;
        // Uses the prefab name. Returns false for null or when no sprouts exist.
        return pk != null && sproutOf.Count > 0 && sproutOf.TryGetValue(Utils.GetPrefabName(pk.gameObject), out sprout);
    }

    private static bool Dig(Pickable pk, Player p)
    {
        // Returns true when the dig is handled. That includes a ward refusal, which also blocks
        // the vanilla pick.
        if (!Diggable(pk, out string sprout)) return false;
        ZNetView net = pk.GetComponent<ZNetView>();
        GameObject item = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(sprout) : null;
        if (net == null || !net.IsValid() || item == null) return false;
        if (!PrivateArea.CheckAccess(pk.transform.position, 0f, true, false)) return true;
        Inventory inv = p.GetInventory();
        // The sprout goes to the inventory, or drops above the player when it doesn't fit.
        if (inv.CanAddItem(item, 1)) inv.AddItem(item, 1);
        else UnityEngine.Object.Instantiate(item, p.transform.position + Vector3.up, Quaternion.identity);
        pk.m_pickEffector.Create(pk.transform.position, Quaternion.identity);
        p.Message(MessageHud.MessageType.TopLeft, "Dug up: " + item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // Takes ownership before destroying, so the object can be removed through the network
        // scene.
        net.ClaimOwnership();
        ZNetScene.instance.Destroy(pk.gameObject);
        return true;
    }

    /// <summary>Monsters can't damage plants or crops stamped by the keepsake.</summary>
    [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
    private static class CropGuard
    {
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            try
            {
                Character attacker = hit?.GetAttacker();
                // Attacks with no attacker, and attacks by players, are never blocked.
                if (attacker == null || attacker.IsPlayer()) return true;
                if (__instance.GetComponent<Plant>() == null && __instance.GetComponent<Pickable>() == null) return true;
                // A non-player hit on a plant or pickable stamped FineWood is dropped before
                // vanilla damage runs.
                return !Stamped(Zdo(__instance), "RS_Ks_FineWood");
            }
            catch (Exception e) { RhSafe.Swallowed(e); return true; }
        }
    }

    /// <summary>Widens the local player's harvesting sweep.</summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    private static class ScytheReach
    {
        private static void Prefix(Attack __instance, out bool __state)
        {
            __state = false;
            try
            {
                // Only harvest attacks by the local player with the Scythe keepsake are widened.
                if (!__instance.m_harvest || AttachCharIsNotMe(__instance) || !Keepsakes.Has("RS_Ks_Scythe")) return;
                // Harvest radius ×1.5 for this swing only, for example 2 to 3.
                __instance.m_harvestRadius *= 1.5f;
                __instance.m_harvestRadiusMaxLevel *= 1.5f;
                __state = true;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>
        /// Divides by 1.5 again even when the attack throws, so the radius does not grow with each
        /// swing.
        /// </summary>
        private static Exception Finalizer(Attack __instance, bool __state, Exception __exception)
        {
            if (__state)
            {
                __instance.m_harvestRadius /= 1.5f;
                __instance.m_harvestRadiusMaxLevel /= 1.5f;
            }
            return __exception;
        }

        private static bool AttachCharIsNotMe(Attack a) => AttackChar(a) != Player.m_localPlayer;
    }

    // ------------------------------------------------------------------ trees

    [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
    private static class TreeFelled
    {
        private static void Prefix(TreeBase __instance)
        {
            // Cleared first, so only this tree can set it.
            pendingSapling = null;
            try
            {
                ZDO z = Zdo(__instance);
                if (z == null || !Stamped(z, "RS_Ks_BirchSeed")) return;
                string s = z.GetString(SaplingKey, "");
                // Set only for BirchSeed-stamped trees that know their sapling. StumpAwake reads
                // it.
                if (!string.IsNullOrEmpty(s)) { pendingSapling = s; pendingAt = __instance.transform.position; }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>
        /// Cleared after SpawnLog, so only a Destructible that wakes while SpawnLog runs can take
        /// the sapling.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { pendingSapling = null; return __exception; }
    }

    [HarmonyPatch(typeof(Destructible), "Awake")]
    private static class StumpAwake
    {
        private static void Postfix(Destructible __instance)
        {
            try
            {
                ZDO z = Zdo(__instance);
                if (z == null) return;
                // The stump must wake within 1 m of the tree (squared distance below 1).
                if (pendingSapling != null && (__instance.transform.position - pendingAt).sqrMagnitude < 1f
                    && ZNet.instance != null)
                {
                    z.Set(RegrowKey, pendingSapling);
                    // Due time is now plus 600 s, stored as ticks.
                    z.Set(RegrowAtKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(StumpRegrowSeconds).Ticks);
                    pendingSapling = null;
                }
                // Any stump with a regrow name is tracked, including ones reloaded later.
                if (z.GetString(RegrowKey, "").Length > 0) stumps.Add(__instance);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    private static void TickStumps()
    {
        // Iterates over a copy of the set, so entries can be removed during the loop.
        if (stumps.Count == 0 || ZNet.instance == null || ZNetScene.instance == null) return;
        long now = ZNet.instance.GetTime().Ticks;
        foreach (Destructible stump in stumps.ToArray())
        {
            if (stump == null) { stumps.Remove(stump); continue; }
            ZNetView net = stump.GetComponent<ZNetView>();
            if (net == null || !net.IsValid()) { stumps.Remove(stump); continue; }
            // Only the owner replants. Others keep the stump tracked.
            if (!net.IsOwner()) continue;
            ZDO z = net.GetZDO();
            // A stump with no due time counts as due immediately.
            if (now < z.GetLong(RegrowAtKey, 0L)) continue;
            GameObject sapling = ZNetScene.instance.GetPrefab(z.GetString(RegrowKey, ""));
            stumps.Remove(stump);
            Vector3 pos = stump.transform.position;
            ZNetScene.instance.Destroy(stump.gameObject);
            if (sapling == null) continue;
            // The new sapling gets BirchSeed, so when it grows PlantGrow passes the stamp and
            // sapling name on again.
            ZDO fresh = Zdo(UnityEngine.Object.Instantiate(sapling, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).transform);
            fresh?.Set(Key("RS_Ks_BirchSeed"), true);
        }
    }

    // ------------------------------------------------------------------ chests, barrels, beds

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class ChestAwake
    {
        private static void Postfix(Container __instance)
        {
            try
            {
                // Skips non-pieces, cart storage and tombstones.
                if (__instance.GetComponent<Piece>() == null || __instance.GetComponentInParent<Vagon>() != null
                    || __instance.GetComponent<TombStone>() != null) return;
                if (Zdo(__instance) != null) chests.Add(__instance);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    private static void TickBarrel()
    {
        if (barrelCrops.Count == 0) return;
        // Destroyed chests are removed before the search.
        chests.RemoveWhere(c => c == null);
        foreach (Pickable pk in barrelCrops.ToArray())
        {
            if (pk == null) { barrelCrops.Remove(pk); continue; }
            ZNetView net = pk.GetComponent<ZNetView>();
            if (net == null || !net.IsValid()) { barrelCrops.Remove(pk); continue; }
            // Only the owner harvests, and only ripe, unpicked crops.
            if (!net.IsOwner() || !pk.CanBePicked() || pk.GetPicked() || pk.m_itemPrefab == null) continue;
            Container nearest = null;
            // Starts at 100, a squared distance, so the nearest chest must be within 10 m.
            float best = 100f;
            Vector3 pos = pk.transform.position;
            foreach (Container chest in chests)
            {
                float d = (chest.transform.position - pos).sqrMagnitude;
                if (d < best) { best = d; nearest = chest; }
            }
            // Crops with a respawn timer stay tracked after harvest. Others leave the set.
            if (nearest != null && HarvestInto(pk, net, nearest) && pk.m_respawnTimeMinutes <= 0f)
                barrelCrops.Remove(pk);
        }
    }

    private static bool HarvestInto(Pickable pk, ZNetView nv, Container chest)
    {
        ZNetView chestNet = chest.GetComponent<ZNetView>();
        if (chestNet == null || !chestNet.IsValid()) return false;
        // A chest owned elsewhere is skipped when another player is within 8 m (64 squared). An
        // owned chest is skipped while open.
        if (!chestNet.IsOwner())
        {
            foreach (Player other in Player.GetAllPlayers())
                if (other != null && other != Player.m_localPlayer
                    && (other.transform.position - chest.transform.position).sqrMagnitude < 64f) return false;
        }
        else if (chest.IsInUse()) return false;

        var drops = new List<KeyValuePair<GameObject, int>>();
        // Uses the raw amount when drop scaling is off. Otherwise it takes the larger of the
        // scaled amount and the minimum.
        int amount = pk.m_dontScale ? pk.m_amount : Mathf.Max(pk.m_minAmountScaled, Game.instance.ScaleDrops(pk.m_itemPrefab, pk.m_amount));
        drops.Add(new KeyValuePair<GameObject, int>(pk.m_itemPrefab, amount));
        if (!pk.m_extraDrops.IsEmpty())
            foreach (ItemDrop.ItemData extra in pk.m_extraDrops.GetDropListItems())
                if (extra?.m_dropPrefab != null) drops.Add(new KeyValuePair<GameObject, int>(extra.m_dropPrefab, extra.m_stack));
        // A golden crop adds one golden copy.
        if (nv.GetZDO().GetBool(GoldenKey, false) && golden.TryGetValue(pk.m_itemPrefab.name, out GameObject gold))
            drops.Add(new KeyValuePair<GameObject, int>(gold, 1));

        Inventory inv = chest.GetInventory();
        // Every drop must fit before anything is added. Each drop is checked on its own, not as a
        // combined total.
        if (inv == null || drops.Any(d => !inv.CanAddItem(d.Key, d.Value))) return false;
        // Takes ownership of a chest owned elsewhere before writing to it.
        if (!chestNet.IsOwner()) chestNet.ClaimOwnership();
        foreach (var drop in drops)
        {
            int left = drop.Value;
            // Adds in chunks of the stack size. For example, 120 with a stack of 50 adds 50, 50,
            // 20.
            int stack = Mathf.Max(1, drop.Key.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int n = Mathf.Min(left, stack);
                if (!inv.AddItem(drop.Key, n)) break;
                left -= n;
            }
        }
        pk.m_pickEffector.Create(pk.transform.position, Quaternion.identity);
        // Marks the crop picked for everybody in place of a normal pick.
        nv.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        return true;
    }

    /// <summary>On waking the day's feast resets and, with the keepsake, nearby crops ripen.</summary>
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    private static class Wake
    {
        /// <summary>
        /// Records whether the player was asleep before the call.
        /// </summary>
        private static void Prefix(Player __instance, out bool __state) => __state = __instance.IsSleeping();

        private static void Postfix(Player __instance, bool sleep, bool __state)
        {
            try
            {
                // Uses a non-short-circuit or. It continues only when going from asleep to awake,
                // for the local player.
                if (!__state | sleep || __instance != Player.m_localPlayer || CombatOnly.Active || !SoulsData.Ensure()) return;
                if (KeepsakeStatus.GetString("feast").Length > 0) KeepsakeStatus.SetString("feast", "");
                // Dandelion ripens crops within 30 m.
                if (Keepsakes.Has("RS_Ks_Dandelion")) Ripen(__instance.transform.position, 30f);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    [HarmonyPriority(Priority.Low)]
    private static class Vitals
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina)
        {
            try
            {
                // Adds bonuses only for the local player, and not in combat-only mode.
                if (__instance != Player.m_localPlayer || CombatOnly.Active || !SoulsData.Ensure()) return;
                int crops = FeastCount();
                // Max health gets GoldenHp plus 5 per feast crop, stamina 5 per crop. For example,
                // 10 golden and 3 crops give +25 and +15.
                hp += GoldenHp + crops * 5;
                stamina += crops * 5;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Tick
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Runs every 2 s for the local player. The carrot step runs every 5 s.
                if (__instance != Player.m_localPlayer || Time.time < nextTick) return;
                nextTick = Time.time + 2f;
                plants.RemoveWhere(p => p == null);
                TickBarrel();
                TickStumps();
                if (Time.time >= nextSlow)
                {
                    nextSlow = Time.time + 5f;
                    TickCarrot(__instance);
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    private static void TickCarrot(Player me)
    {
        if (ZNet.instance == null) return;
        double now = ZNet.instance.GetTimeSeconds();
        // Elapsed time is limited to 0–10 s, so a pause cannot give a burst.
        double elapsed = lastCarrot < 0d ? 0d : Math.Min(10d, Math.Max(0d, now - lastCarrot));
        lastCarrot = now;
        if (elapsed <= 0d || !Keepsakes.Has("RS_Ks_CarrotSeeds")) return;
        // Plant time moves back by 20% of elapsed time. For 5 s that is 1 s, so nearby crops grow
        // about 20% faster.
        long boost = TimeSpan.FromSeconds(elapsed * 0.2).Ticks;
        Vector3 pos = me.transform.position;
        foreach (Plant plant in plants)
        {
            // Only crops within 20 m (400 squared) are boosted.
            if (plant == null || !plant.m_needCultivatedGround || (plant.transform.position - pos).sqrMagnitude > 400f) continue;
            ZNetView net = plant.GetComponent<ZNetView>();
            if (net == null || !net.IsValid()) continue;
            // Takes ownership before moving the plant time.
            if (!net.IsOwner()) net.ClaimOwnership();
            ZDO z = net.GetZDO();
            long planted = z.GetLong(ZDOVars.s_plantTime, 0L);
            if (planted > 0L) z.Set(ZDOVars.s_plantTime, planted - boost);
        }
    }

    private static void Ripen(Vector3 at, float range)
    {
        if (ZNet.instance == null) return;
        int ripened = 0;
        plants.RemoveWhere(p => p == null);
        foreach (Plant plant in plants)
        {
            if (!plant.m_needCultivatedGround || plant.GetStatus() != Plant.Status.Healthy) continue;
            if ((plant.transform.position - at).sqrMagnitude > range * range) continue;
            ZNetView net = plant.GetComponent<ZNetView>();
            if (net == null || !net.IsValid()) continue;
            if (!net.IsOwner()) net.ClaimOwnership();
            // Moves plant time back by the maximum grow time plus 60 s, so any grow duration has
            // passed.
            net.GetZDO().Set(ZDOVars.s_plantTime, (ZNet.instance.GetTime() - TimeSpan.FromSeconds(plant.m_growTimeMax + 60f)).Ticks);
            ripened++;
        }
        if (ripened > 0)
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Your crops ripened overnight.");
    }

    private static List<string> FeastCrops()
    {
        // Parses "day|crop,crop". Returns an empty list when the data is missing, malformed or
        // from another day.
        string s = SoulsData.Ensure() ? KeepsakeStatus.GetString("feast") : "";
        int bar = s.IndexOf('|');
        if (bar < 0 || !int.TryParse(s.Substring(0, bar), out int day) || day != KeepsakeStatus.Day)
            return new List<string>();
        return s.Substring(bar + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Zero without the keepsake. The count is capped at 8.
    /// </summary>
    private static int FeastCount() => Keepsakes.Has("RS_Ks_HarvestFeast") ? Math.Min(8, FeastCrops().Count) : 0;

    private static string LocalName(string prefab)
    {
        ItemDrop drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        return drop != null && Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
    }

    /// <summary>
    /// Stored permanently and clamped to 0–25.
    /// </summary>
    internal static int GoldenHp => SoulsData.Ensure() ? Mathf.Clamp(KeepsakeStatus.GetInt("goldenHp"), 0, 25) : 0;

    internal static void AteGolden(Player p)
    {
        // Each golden crop raises the stored bonus by 1, up to 25.
        if (p != Player.m_localPlayer || !SoulsData.Ensure()) return;
        int hp = GoldenHp;
        if (hp >= 25)
        {
            p.Message(MessageHud.MessageType.Center, "Your max health can't rise any further from golden crops.");
            return;
        }
        KeepsakeStatus.SetInt("goldenHp", hp + 1);
        p.Message(MessageHud.MessageType.Center, $"Max health +1 for good ({hp + 1}/25)");
    }

    // ------------------------------------------------------------------ planting cart

    internal static void CartTick(KsPlantingCart cart)
    {
        // Plants only when the local player owns and pulls the cart, which holds items and is not
        // open.
        Player me = Player.m_localPlayer;
        Vagon vagon = cart.Vagon;
        ZNetView net = cart.View;
        if (me == null || vagon == null || net == null || !net.IsValid() || !net.IsOwner() || !vagon.IsAttached(me)
            || vagon.m_container == null) return;
        Inventory inv = vagon.m_container.GetInventory();
        if (inv == null || inv.NrOfItems() == 0 || vagon.m_container.IsInUse()) return;
        Vector3 pos = vagon.transform.position;
        // back points from the hitch toward the cart, flat. The row is 1.3 m behind the cart.
        Vector3 back = pos - vagon.m_attachPoint.position;
        back.y = 0f;
        if (back.sqrMagnitude < 0.01f) return;
        back.Normalize();
        Vector3 row = pos + back * 1.3f;

        ItemDrop.ItemData seed = null;
        GameObject plantPrefab = null;
        // The first item in grid order that is a known seed is used.
        foreach (ItemDrop.ItemData item in inv.GetAllItemsInGridOrder())
        {
            GameObject found = item?.m_dropPrefab != null ? PlantForSeed(item.m_dropPrefab.name) : null;
            if (found != null)
            {
                seed = item;
                plantPrefab = found;
                break;
            }
        }
        if (seed == null) return;

        Plant plant = plantPrefab.GetComponent<Plant>();
        Piece piece = plantPrefab.GetComponent<Piece>();
        // Cost is the piece's first requirement amount, at least 1.
        int cost = Mathf.Max(1, piece.m_resources[0].m_amount);
        // Matches the 0.7 shrink in ApplyPlant when the Cultivator keepsake is held.
        float radius = plant.m_growRadius * (Keepsakes.Has("RS_Ks_Cultivator") ? 0.7f : 1f);
        // Spacing is the radius plus 0.15, at least 0.5. A radius of 0.5 gives 0.65.
        float spacing = Mathf.Max(0.5f, radius + 0.15f);
        // A new row is planted only after moving one spacing from the last row.
        if ((row - cart.LastRow).sqrMagnitude < spacing * spacing) return;
        cart.LastRow = row;
        Vector3 side = Vector3.Cross(Vector3.up, back);
        // half = floor(0.8 / spacing). Spacing is at least 0.5, so half is 1 or 0, giving 3 spots
        // or 1 per row.
        int half = Mathf.FloorToInt(0.8f / spacing);
        for (int i = -half; i <= half; i++)
        {
            // Stops when the stack can't pay the cost.
            if (seed.m_stack < cost) break;
            if (!CanPlant(row + side * (i * spacing), plant, piece, plantPrefab, radius, vagon, out Vector3 ground)) continue;
            inv.RemoveItem(seed, cost);
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            GameObject go = UnityEngine.Object.Instantiate(plantPrefab, ground, rot);
            try
            {
                // OnPlanted is called directly below to stamp the planting.
                go.GetComponent<Piece>()?.SetCreator(me.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            // Runs each placed-callback, as a hand-placed piece would.
            foreach (IPlaced placed in go.GetComponents<IPlaced>()) placed.OnPlaced();
            piece.m_placeEffect.Create(ground, rot, go.transform, 1f, -1);
            OnPlanted(go, me);
        }
    }

    /// <summary>
    /// Needs ground height, cultivated soil, an allowed biome, ward access and free space.
    /// </summary>
    private static bool CanPlant(Vector3 pos, Plant plant, Piece piece, GameObject prefab, float radius, Vagon cart, out Vector3 ground)
    {
        ground = pos;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(pos, out float height)) return false;
        ground = new Vector3(pos.x, height, pos.z);
        Heightmap hmap = Heightmap.FindHeightmap(ground);
        if (hmap == null || !hmap.IsCultivated(ground)) return false;
        Heightmap.Biome b = hmap.GetBiome(ground, 0.02f, false);
        // Vanilla biome rules: plant and piece biomes, cold and heat tolerance.
        bool vanilla = (b & plant.m_biome) != 0
            && (piece.m_onlyInBiome == Heightmap.Biome.None || (b & piece.m_onlyInBiome) != 0)
            && (plant.m_tolerateCold || b != Heightmap.Biome.Mountain && b != Heightmap.Biome.DeepNorth)
            && (plant.m_tolerateHeat || b != Heightmap.Biome.AshLands);
        // Keepsakes allow any farm biome, like GhostBiome.
        bool keepsake = FarmBiome(b) && (Keepsakes.Has("RS_Ks_Barley") || IsMagecapPlant(prefab) && Keepsakes.Has("RS_Ks_Magecap"));
        if (!vanilla && !keepsake) return false;
        if (!PrivateArea.CheckAccess(ground, 0f, false, false)) return false;
        if (spaceMask == 0)
            spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        // Any collider within the radius, other than this cart's own, blocks the spot. At most 32
        // hits are checked.
        int count = Physics.OverlapSphereNonAlloc(ground + Vector3.up * 0.1f, radius, hits, spaceMask);
        for (int i = 0; i < count; i++)
            if (hits[i] != null && hits[i].GetComponentInParent<Vagon>() != cart) return false;
        return true;
    }

    /// <summary>
    /// Shared hit buffer for CanPlant.
    /// </summary>
    private static readonly Collider[] hits = new Collider[32];
}
