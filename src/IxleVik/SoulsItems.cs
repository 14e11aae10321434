/*
 * Creates usable items by cloning vanilla prefabs and keeps them in two lookup tables by id.
 * Harmony patches then route using, trading for and looting these items through this code.
 * Register builds each item with Make, and Dress optionally swaps in a bundled model, once vanilla
 * prefabs exist. BindConfig fills the stock list that the trader patches read, and purchases are
 * counted per character in SoulsData. When the local player uses an item whose consume effect is
 * an SE_ItemUse, UsePatch checks BlockReason, removes one and hands the item's kind to
 * SE_ItemUse.Apply, which changes the flasks, the blessing or talisman slots, or reads a scroll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Usable items cloned from vanilla ones: flask upgrades, the Rune Arc,
    /// the Talisman Pouch and talisman scrolls. Traders sell them, bosses
    /// and dungeon chests drop them. The Seed and the Tear need Elden Ring mode.
    /// </summary>
    public static class SoulsItems
    {
        /// <summary>
        /// Item ids double as prefab names: BoughtPatch matches a bought prefab's name against
        /// these ids, so the two must stay equal.
        /// </summary>
        public const string Seed = "RS_GoldenSeed";
        public const string Tear = "RS_SacredTear";
        public const string RuneArc = "RS_RuneArc";
        public const string Pouch = "RS_TalismanPouch";
        public const string ScrollModel = "RS_TalismanScroll";

        /// <summary>
        /// Filled only by Make after an item is fully added, so an item whose creation threw has no
        /// entry here.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> drops =
            new Dictionary<string, ItemDrop>();
        /// <summary>
        /// Display names by id, written together with drops.
        /// </summary>
        private static readonly Dictionary<string, string> names =
            new Dictionary<string, string>();

        /// <summary>
        /// Returns null for a null id, an unknown id or an item that failed to build, so each
        /// caller checks the result.
        /// </summary>
        public static ItemDrop Get(string id) =>
            id != null && drops.TryGetValue(id, out var d) ? d : null;

        /// <summary>
        /// Falls back to the id itself, so log lines still name something when the display name is
        /// missing.
        /// </summary>
        public static string NameOf(string id) =>
            id != null && names.TryGetValue(id, out var n) ? n : id;

        /// <summary>
        /// Order matters here: each scroll must exist before Dress can reshape it, and the Rune
        /// Arc's icon is read last, after Make and Dress have run.
        /// </summary>
        public static void Register()
        {
            // Runs once, when the vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Make(Seed, "AncientSeed", "Golden Seed",
                 "A seed that glows faintly gold. Use it to add one charge to your flasks.", "seed");
            Make(Tear, "DragonTear", "Sacred Tear",
                 "A tear shed in reverence. Use it to make every flask drink restore more.", "tear");
            Make(RuneArc, "AmberPearl", "Rune Arc",
                 "Use to gain Rune Blessing until you die: +10% max health and +25% runes from kills.", "arc");
            Make(Pouch, "SilverNecklace", "Talisman Pouch",
                 "Use to open another talisman slot (up to 4). Talismans are equipped at a Site of Grace.", "pouch");
            // One scroll per biome in TalismanScrolls.Order. Its kind is "scroll:" plus the
            // biome's enum name, which Apply parses back with Enum.TryParse.
            foreach (var b in TalismanScrolls.Order)
            {
                var biome = TalismanScrolls.BiomeName(b);
                Make(TalismanScrolls.IdFor(b), "LinenThread", $"Talisman Scroll ({biome})",
                     $"A sealed scroll from the {biome}. Read it to learn one talisman of the {biome} you haven't found yet.", "scroll:" + b);
                Dress(Get(TalismanScrolls.IdFor(b)), ScrollModel);
            }
            foreach (var de in Talismans.All)
            {
                // Talismans without a pool biome get no named scroll.
                if (de.Pool == Heightmap.Biome.None) continue;
                Make(TalismanScrolls.IdFor(de), "LinenThread",
                     Talismans.Colored(de.Tier, TalismanScrolls.NameFor(de)),
                     Talismans.Colored(de.Tier, de.TierName) + " talisman scroll. Read it to learn the " + de.Name + ".\n\n" + de.Full,
                     "talisman:" + de.Id);
                var sd = Get(TalismanScrolls.IdFor(de));
                Dress(sd, ScrollModel);
                // Assigned after Dress, so the tier icon wins over any icon from the bundle; if
                // either is null, the earlier icon stays.
                var si = Talismans.TierScrollIcon(de.Tier);
                if (sd != null && si != null) sd.m_itemData.m_shared.m_icons = new[] { si };
            }
            // the blessing's status icon is the Rune Arc's
            var arc = Get(RuneArc);
            // If the Rune Arc failed to build or has no icons, the blessing keeps whatever icon it
            // had.
            if (arc != null && arc.m_itemData.m_shared.m_icons.Length > 0)
                RuneBlessing.SetIcon(arc.m_itemData.m_shared.m_icons[0]);
        }

        /// <summary>
        /// A null useKind makes a plain Misc item with no SE_ItemUse, which the use and consume
        /// patches pass over. In combat-only mode every item is made this way, with a grey note
        /// added to its description.
        /// </summary>
        private static void Make(string id, string baseItem, string name, string desc, string useKind)
        {
            if (CombatOnly.Active) { useKind = null; desc += "\n\n<color=#8a8478>Inactive (Souls Combat Only).</color>"; }
            try
            {
                var custom = new CustomItem(id, baseItem, new ItemConfig { Name = name, Description = desc });
                var shared = custom.ItemDrop.m_itemData.m_shared;
                shared.m_itemType = useKind != null
                    ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Misc;
                // Usable items stack to 20; inert ones stay single.
                shared.m_maxStackSize = useKind != null ? 20 : 1;
                shared.m_weight = 0.2f;
                shared.m_value = 0;
                shared.m_teleportable = true;
                // The base item's food values and effects are cleared so that using a clone
                // neither feeds the player nor applies the base item's effect.
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                shared.m_equipStatusEffect = null;
                shared.m_consumeStatusEffect = null;
                if (useKind != null)
                {
                    // The consume effect carries the item's kind. UsePatch finds it by type, and
                    // Setup or Apply reads Kind from it.
                    var use = ScriptableObject.CreateInstance<SE_ItemUse>();
                    // The "SE_" prefix plus the item id gives each item's effect its own name.
                    use.name = "SE_" + id;
                    use.m_name = name;
                    use.m_ttl = 0.5f;
                    use.Kind = useKind;
                    shared.m_consumeStatusEffect = use;
                    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(use, false));
                }
                // The tables are only written after AddItem returns, so a throw anywhere above
                // leaves this id out of drops and names.
                ItemManager.Instance.AddItem(custom);
                drops[id] = custom.ItemDrop;
                names[id] = name;
            }
            catch (Exception ex) { Plugin.Log.LogError($"Could not create {name}: {ex}"); }
        }

        /// <summary>
        /// Puts a bundled model on the item's ground and inventory icon.
        /// The clone is parented under the prefab's own transform, the
        /// prefab's renderers, colliders and LODs come off, and a box
        /// collider is fitted to the model's mesh bounds.
        /// </summary>
        internal static void Dress(ItemDrop drop, string modelId)
        {
            // Nothing to dress when the item was never built.
            if (drop == null)
            {
                return;
            }

            var source = SoulsBundle.Model(modelId);
            // Without a model in the bundle, the item keeps its base prefab's look.
            if (source == null)
            {
                Plugin.Log.LogInfo($"{modelId} is not in the bundle yet; the stand-in model stays.");
                return;
            }

            try
            {
                var root = drop.transform;
                // LOD groups come off before the renderers they list.
                foreach (var lod in root.GetComponentsInChildren<LODGroup>(true))
                {
                    UnityEngine.Object.DestroyImmediate(lod);
                }
                // The list is a snapshot because destroying objects changes the hierarchy
                // mid-loop. A renderer can already be gone (compare equal to null) if its parent
                // game object was destroyed earlier in the loop.
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true).ToList())
                {
                    if (renderer == null)
                    {
                        continue;
                    }
                    // On the root only the components are removed; destroying the root's game
                    // object would destroy the item prefab itself.
                    if (renderer.transform == root)
                    {
                        var filter = renderer.GetComponent<MeshFilter>();
                        UnityEngine.Object.DestroyImmediate(renderer);
                        if (filter)
                        {
                            UnityEngine.Object.DestroyImmediate(filter);
                        }
                    }
                    else
                    {
                        UnityEngine.Object.DestroyImmediate(renderer.gameObject);
                    }
                }
                // Every collider goes, the root's included, and one box collider replaces them
                // below.
                foreach (var collider in root.GetComponentsInChildren<Collider>(true).ToList())
                {
                    if (collider != null)
                    {
                        UnityEngine.Object.DestroyImmediate(collider);
                    }
                }

                // With worldPositionStays false, the clone keeps the bundle model's local
                // position, rotation and scale under the item.
                var clone = UnityEngine.Object.Instantiate(source, root, false);
                clone.name = modelId + "_model";
                // The model's own colliders go too, so the fitted box is the item's only collider.
                foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }

                // bounds of every mesh corner, in the item's own space
                var found = false;
                var bounds = default(Bounds);
                foreach (var meshFilter in clone.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (meshFilter.sharedMesh == null)
                    {
                        continue;
                    }
                    var meshBounds = meshFilter.sharedMesh.bounds;
                    // Each of the 8 corners takes its sign from one bit of i. For example, i = 5
                    // (binary 101) gives x +1, y −1, z +1.
                    for (var i = 0; i < 8; i++)
                    {
                        var corner = meshBounds.center + Vector3.Scale(meshBounds.extents, new Vector3(
                            (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        // The corner goes from the mesh's local space to world space and back into
                        // the item root's space, so rotated or scaled child meshes still fit.
                        var local = root.InverseTransformPoint(meshFilter.transform.TransformPoint(corner));
                        if (!found)
                        {
                            bounds = new Bounds(local, Vector3.zero);
                            found = true;
                        }
                        else
                        {
                            bounds.Encapsulate(local);
                        }
                    }
                }
                // The box is always added. If no mesh was found it keeps Unity's default unit size
                // at the origin.
                var box = drop.gameObject.AddComponent<BoxCollider>();
                if (found)
                {
                    box.center = bounds.center;
                    // Each axis is at least 0.03, so a flat mesh still gets a box: a size of (0.4,
                    // 0, 0.2) becomes (0.4, 0.03, 0.2).
                    box.size = Vector3.Max(bounds.size, Vector3.one * 0.03f);
                }

                // A bundled icon, when present, replaces the inventory icon.
                var icon = SoulsBundle.Icon(modelId);
                if (icon != null)
                {
                    drop.m_itemData.m_shared.m_icons = new[] { icon };
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. Anything already destroyed before the
                // throw stays destroyed.
                Plugin.Log.LogWarning($"Could not dress {drop.name} with {modelId}: {ex.Message}");
            }
        }

        /// <summary>Grants the item to the player.</summary>
        public static void Give(Player p, string id, int amount = 1)
        {
            // An unknown or failed id gives nothing, and no message is shown.
            var d = Get(id);
            if (d != null)
            {
                ActivityPatch.Give(p, d.gameObject, amount);
            }
        }

        /// <summary>
        /// Whether the item should be refused now: no charge to take up, no
        /// potency left to find, a second blessing, or no slot left to open.
        /// </summary>
        public static string BlockReason(string kind)
        {
            // Returns the refusal text, or null to allow use. Scroll and talisman kinds fall to
            // default and are never refused here.
            switch (kind)
            {
                case "seed":
                    // The seed cap compares the current total of charges with the configured
                    // maximum. If the maximum is 5 and the flasks hold 5, the seed is refused.
                    return !Flask.Enabled ? "Golden Seeds need Elden Ring mode"
                        : Flask.TotalCharges >= Plugin.FlaskMaxCharges.Value ? "Your flasks already hold the most charges" : null;
                case "tear":
                    return !Flask.Enabled ? "Sacred Tears need Elden Ring mode"
                        : SoulsData.FlaskPotencyUps >= Plugin.FlaskPotencyMax.Value ? "Your flasks are already as potent as they can be" : null;
                case "arc":
                    return RuneBlessing.Active ? "You already have Rune Blessing" : null;
                case "pouch":
                    // The cap of four slots is written here; Apply itself raises Slots without
                    // checking it.
                    return Talismans.Slots >= 4 ? "You already have every talisman slot" : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// One trader offer. Key is the lowercase text looked for in the trader's names, Trader is
        /// the display name used in config sections and logs, and Count and Price are live config
        /// values.
        /// </summary>
        private sealed class StockEntry
        {
            public string Trader;
            public string Key;
            public string Item;
            public ConfigEntry<int> Count;
            public ConfigEntry<int> Price;
        }

        /// <summary>
        /// Read by StockPatch and BoughtPatch; it holds only what BindConfig has added.
        /// </summary>
        private static readonly List<StockEntry> stock = new List<StockEntry>();

        /// <summary>
        /// Each call adds one entry per line, so this must run before traders are opened for their
        /// stock to appear. The Rune Arc is sold only by the trader keyed "haldor".
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Sell(cfg, "Haldor", "haldor", Seed, "Golden Seed", 3, 200);
            Sell(cfg, "Haldor", "haldor", Tear, "Sacred Tear", 3, 300);
            Sell(cfg, "Haldor", "haldor", RuneArc, "Rune Arc", 2, 150);
            Sell(cfg, "Haldor", "haldor", Pouch, "Talisman Pouch", 1, 1500);
            Sell(cfg, "Hildir", "hildir", Seed, "Golden Seed", 3, 350);
            Sell(cfg, "Hildir", "hildir", Tear, "Sacred Tear", 4, 450);
            Sell(cfg, "Hildir", "hildir", Pouch, "Talisman Pouch", 1, 1500);
            Sell(cfg, "Bog Witch", "witch", Seed, "Golden Seed", 4, 500);
            Sell(cfg, "Bog Witch", "witch", Tear, "Sacred Tear", 5, 650);
            Sell(cfg, "Bog Witch", "witch", Pouch, "Talisman Pouch", 1, 1500);
        }

        /// <summary>Binds how many a trader sells per character and the price in coins.</summary>
        private static void Sell(ConfigFile cfg, string trader, string key, string item,
                                 string itemName, int count, int price)
        {
            // Each trader gets its own section, such as "Trader: Bog Witch", with keys like
            // "Golden Seed for sale" and "Golden Seed price".
            var section = "Trader: " + trader;
            // Apostrophes are stripped from the item name before it is used as a config key.
            var what = itemName.Replace("'", "");
            stock.Add(new StockEntry
            {
                Trader = trader,
                Key = key,
                Item = item,
                Count = cfg.Bind(section, what + " for sale", count,
                    "How many one character can buy from " + trader + "."),
                Price = cfg.Bind(section, what + " price", price,
                    "Price in coins (runes will replace coins later).")
            });
        }

        /// <summary>
        /// Matches when the key appears anywhere in the lowercased display name joined with the
        /// game object name, so "witch" matches any name containing it. A null m_name counts as
        /// empty.
        /// </summary>
        private static bool IsTrader(Trader t, string key) =>
            t != null && (((t.m_name ?? "") + " " + t.gameObject.name).ToLowerInvariant().Contains(key));

        /// <summary>
        /// Counts are kept per trader and item, for example "Bought.hildir.RS_GoldenSeed", so each
        /// trader's limit runs separately.
        /// </summary>
        private static string BoughtKey(StockEntry e) => "Bought." + e.Key + "." + e.Item;

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        internal static class UsePatch
        {
            /// <summary>
            /// Returning true lets vanilla UseItem run; every other path returns false and skips
            /// it, even on failure, so vanilla code never consumes these items.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer ||
                    item?.m_shared.m_consumeStatusEffect is not SE_ItemUse use)
                {
                    return true; // vanilla
                }
                var p = (Player)__instance;
                try
                {
                    // When the save data isn't ready, or the player is attacking, dead or in a
                    // cutscene, nothing happens and the item is kept.
                    if (!SoulsData.Ensure())
                    {
                        return false;
                    }
                    if (p.InAttack() || p.IsDead() || p.InCutscene())
                    {
                        return false;
                    }
                    // A refused item is neither removed nor played nor applied.
                    var block = SoulsItems.BlockReason(use.Kind);
                    if (block != null)
                    {
                        p.Message(MessageHud.MessageType.Center, block);
                        return false; // nothing consumed, animation, status effect or sound
                    }
                    (inventory ?? p.GetInventory()).RemoveItem(item, 1);
                    // Only the part before the colon picks the effects, so "scroll:Swamp" plays as
                    // "scroll"; Apply still gets the full kind.
                    Play(p, use.Kind.Split(':')[0]);
                    SE_ItemUse.Apply(use.Kind, p, use.m_name);
                }
                catch (Exception ex)
                {
                    // item is non-null here, since the pattern match above passed.
                    Plugin.Log.LogError($"Using {item.m_shared.m_name} failed: {ex}");
                }
                return false;
            }

            // animation, effects and sounds per item kind
            private static readonly HarmonyLib.AccessTools.FieldRef<Character, ZSyncAnimation> Anim =
                RhSafe.FieldRef<Character, ZSyncAnimation>("m_zanim");

            /// <summary>
            /// A kind with no case here plays nothing.
            /// </summary>
            private static void Play(Player p, string kind)
            {
                switch (kind)
                {
                    case "pouch":
                        Anim(p)?.SetTrigger("gpower");
                        Fx(p, "fx_GP_Activation");
                        Fx(p, "fx_invupgrade");
                        return;
                    case "arc":
                        Anim(p)?.SetTrigger("gpower");
                        Fx(p, "fx_GP_Activation");
                        Fx(p, "fx_GP_Player");
                        Fx(p, "sfx_levelup");
                        return;
                    case "scroll":
                    case "talisman":
                        Anim(p)?.SetTrigger("gpower");
                        Fx(p, "fx_GP_Activation");
                        Fx(p, "sfx_offering");
                        return;
                    case "seed":
                        p.StartEmote("kneel", true);
                        Fx(p, "vfx_skilllevelup");
                        Fx(p, "sfx_offering");
                        return;
                    case "tear":
                        p.StartEmote("kneel", true);
                        Fx(p, "vfx_offering");
                        Fx(p, "sfx_offering");
                        return;
                }
            }

            private static void Fx(Player p, string prefab)
            {
                EffectCatalog.Play(prefab, p, true);
            }
        }

        /// <summary>Refuses the item in the consume check too, with the same message.</summary>
        [HarmonyPatch(typeof(Player), "CanConsumeItem")]
        internal static class CanUsePatch
        {
            /// <summary>
            /// This only narrows vanilla's answer: if the item is already refused, or the user is
            /// not the local player or the data isn't ready, the result is left alone.
            /// </summary>
            private static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer || !SoulsData.Ensure() ||
                    item?.m_shared.m_consumeStatusEffect is not SE_ItemUse use)
                {
                    return;
                }
                var block = SoulsItems.BlockReason(use.Kind);
                if (block == null)
                {
                    return;
                }
                __instance.Message(MessageHud.MessageType.Center, block);
                // The refusal shows the same text that UsePatch would.
                __result = false;
            }
        }

        /// <summary>Adds what each trader still has for sale to this character.</summary>
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        internal static class StockPatch
        {
            /// <summary>
            /// Appends to the list vanilla built. The list is rebuilt on each call, so a purchase
            /// limit reached a moment ago already applies the next time it is built.
            /// </summary>
            private static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
            {
                try
                {
                    if (__result == null || !SoulsData.Ensure())
                    {
                        return;
                    }
                    foreach (var e in SoulsItems.stock)
                    {
                        var drop = SoulsItems.Get(e.Item);
                        if (drop == null || !SoulsItems.IsTrader(__instance, e.Key))
                        {
                            continue;
                        }
                        // Sold out for this character: the count from BoughtPatch has reached the
                        // configured limit.
                        if (SoulsData.GetInt(SoulsItems.BoughtKey(e)) >= e.Count.Value)
                        {
                            continue;
                        }
                        if (!Flask.Enabled && (e.Item == Seed || e.Item == Tear))
                        {
                            continue; // flask items need Elden Ring mode
                        }
                        // Each offer sells a stack of one at the configured coin price.
                        __result.Add(new Trader.TradeItem { m_prefab = drop, m_stack = 1, m_price = e.Price.Value });
                    }
                }
                catch (Exception ex) { Plugin.Log.LogError($"Trader stock failed: {ex}"); }
            }
        }

        /// <summary>
        /// Counts purchases per character. GetAvailableItems hands out fresh
        /// TradeItem copies, so the running count lives on the character.
        /// </summary>
        [HarmonyPatch(typeof(Trader), "OnBought")]
        internal static class BoughtPatch
        {
            /// <summary>
            /// Only the first stock entry matching both the prefab and the trader is counted. For
            /// example, a third Golden Seed bought from Haldor raises "Bought.haldor.RS_GoldenSeed"
            /// to 3, which meets the default limit of 3, so StockPatch leaves it out next time.
            /// </summary>
            private static void Postfix(Trader __instance, Trader.TradeItem item)
            {
                if (item?.m_prefab == null || !SoulsData.Ensure())
                {
                    return;
                }
                foreach (var e in SoulsItems.stock)
                {
                    if (e.Item != item.m_prefab.name || !SoulsItems.IsTrader(__instance, e.Key))
                    {
                        continue;
                    }
                    var key = SoulsItems.BoughtKey(e);
                    SoulsData.SetInt(key, SoulsData.GetInt(key) + 1);
                    Plugin.Log.LogInfo($"Bought {SoulsItems.NameOf(e.Item)} from {e.Trader}: " +
                        $"{SoulsData.GetInt(key)} of {e.Count.Value}");
                    return;
                }
            }
        }

        /// <summary>
        /// Bosses drop Rune Arcs and, where one is listed for them, a
        /// talisman scroll.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        internal static class BossDropPatch
        {
            /// <summary>
            /// CharacterDrop's m_character field, read through a field reference.
            /// </summary>
            private static readonly HarmonyLib.AccessTools.FieldRef<CharacterDrop, Character> Owner =
                RhSafe.FieldRef<CharacterDrop, Character>("m_character");

            private static void Postfix(CharacterDrop __instance,
                ref List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    var c = Owner(__instance);
                    if (c == null || __result == null || !c.IsBoss())
                    {
                        return;
                    }
                    // UnityEngine.Random.Range with ints excludes its maximum, so the +1 makes the
                    // configured maximum reachable: a minimum of 1 and a maximum of 3 gives 1, 2
                    // or 3.
                    Add(__result, RuneArc, UnityEngine.Random.Range(
                        Plugin.BossRuneArcsMin.Value, Plugin.BossRuneArcsMax.Value + 1));
                    // The lookup key is the boss's prefab name as Utils.GetPrefabName returns it.
                    var bossId = Utils.GetPrefabName(c.gameObject);
                    if (SoulsItems.BossTalismans.TryGetValue(bossId, out var pool) && pool.Length > 0)
                    {
                        // One scroll id is picked uniformly from the boss's pool.
                        Add(__result, pool[UnityEngine.Random.Range(0, pool.Length)], 1);
                    }
                }
                catch (Exception ex) { Plugin.Log.LogError($"Boss drops failed: {ex}"); }
            }

            /// <summary>
            /// An item that failed to build, or an amount of zero or less, adds nothing.
            /// </summary>
            private static void Add(List<KeyValuePair<GameObject, int>> list, string id, int amount)
            {
                var d = SoulsItems.Get(id);
                if (d != null && amount > 0)
                {
                    list.Add(new KeyValuePair<GameObject, int>(d.gameObject, amount));
                }
            }
        }

        /// <summary>
        /// Maps a boss prefab name to scroll item ids, read by BossDropPatch.
        /// </summary>
        private static readonly Dictionary<string, string[]> BossTalismans = new Dictionary<string, string[]>();

        /// <summary>
        /// Dungeon chests may also hold a Rune Arc and one or two talisman
        /// scrolls of the biome they stand in.
        /// </summary>
        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        internal static class DungeonChestPatch
        {
            private static void Postfix(Container __instance)
            {
                try
                {
                    // Only chests at a height of 3000 or more get this loot.
                    if (__instance.transform.position.y < 3000f || __instance.GetInventory() == null)
                    {
                        return;
                    }
                    var inv = __instance.GetInventory();
                    // Chances are configured in percent, so 25 becomes 0.25 against Random.value.
                    if (UnityEngine.Random.value < Plugin.ChestRuneArcChance.Value / 100f &&
                        SoulsItems.Get(RuneArc) != null)
                    {
                        inv.AddItem(SoulsItems.Get(RuneArc).gameObject, 1);
                    }
                    // The chest's position, passed to TalismanScrolls.PickAt for each scroll.
                    var biome = __instance.transform.position;
                    var b = SoulsItems.Get(TalismanScrolls.PickAt(biome));
                    if (b != null && UnityEngine.Random.value < Plugin.ChestTalismanChance.Value / 100f)
                    {
                        inv.AddItem(b.gameObject, 1);
                        // A second scroll is rolled only after a first one was added. It is picked
                        // independently, so it can be the same scroll again.
                        var second = SoulsItems.Get(TalismanScrolls.PickAt(biome));
                        if (second != null && UnityEngine.Random.value < Plugin.ChestSecondScrollChance.Value / 100f)
                        {
                            inv.AddItem(second.gameObject, 1);
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log.LogError($"Dungeon chest loot failed: {ex}"); }
            }
        }
    }

    /// <summary>
    /// The status effect of the usable items: setting it up on the local
    /// player carries out the item's use.
    /// </summary>
    public class SE_ItemUse : StatusEffect
    {
        /// <summary>
        /// The scroll and talisman forms carry a biome name or talisman id after the colon.
        /// </summary>
        public string Kind; // seed / tear / arc / pouch / scroll:biome / talisman:id

        /// <summary>
        /// Setting the effect up on the local player applies the item as well; UsePatch calls Apply
        /// directly.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            if (character == Player.m_localPlayer)
            {
                Apply(Kind, character, m_name);
            }
        }

        public static void Apply(string kind, Character character, string itemName)
        {
            // With no save data ready, nothing changes and nothing is logged.
            if (!SoulsData.Ensure())
            {
                return;
            }
            // Substring(7) drops "scroll:", so "scroll:Swamp" parses as Swamp. If the name doesn't
            // parse, the kind reaches the switch below, which has no case for it and only logs.
            if (kind != null && kind.StartsWith("scroll:") &&
                character is Player sp && System.Enum.TryParse<Heightmap.Biome>(kind.Substring(7), out var biome))
            {
                var msg = TalismanScrolls.Read(sp, biome, out var caption, out var title, out var detail);
                // the popup shows the result; without it, a message does
                if (!TalismanPopup.Show(caption, title, detail))
                {
                    sp.Message(MessageHud.MessageType.Center, msg);
                }
                Plugin.Log.LogInfo($"Used {itemName}");
                return;
            }
            if (kind != null && kind.StartsWith("talisman:") && character is Player tp)
            {
                // Substring(9) drops "talisman:", leaving the talisman id, which is also passed to
                // the popup.
                var msg = TalismanScrolls.ReadNamed(tp, kind.Substring(9), out var caption, out var title, out var detail);
                if (!TalismanPopup.Show(caption, title, detail, kind.Substring(9)))
                {
                    tp.Message(MessageHud.MessageType.Center, msg);
                }
                Plugin.Log.LogInfo($"Used {itemName}");
                return;
            }
            switch (kind)
            {
                case "seed":
                    // Adds one charge upgrade, keeps potency as it is, and refills the flasks so
                    // the new charge can be used at once.
                    SoulsData.SetFlaskUpgrades(SoulsData.FlaskChargeUps + 1, SoulsData.FlaskPotencyUps);
                    Flask.Refill();
                    character.Message(MessageHud.MessageType.Center,
                        $"Flask charges: {Flask.TotalCharges}");
                    break;
                case "tear":
                    SoulsData.SetFlaskUpgrades(SoulsData.FlaskChargeUps, SoulsData.FlaskPotencyUps + 1);
                    // The heal fraction is shown as a whole percent, so 0.45 reads "45%".
                    character.Message(MessageHud.MessageType.Center,
                        $"Flask potency: heals {Flask.HealFraction(SoulsData.FlaskPotencyUps, SoulsData.EffStats) * 100f:0}%");
                    break;
                case "arc":
                    RuneBlessing.Set(true);
                    character.Message(MessageHud.MessageType.Center,
                        "Rune Blessing: +10% max health, +25% runes until you die");
                    break;
                case "pouch":
                    // Apply adds the slot without a cap; the limit of four is checked in
                    // BlockReason before use.
                    Talismans.Slots += 1;
                    character.Message(MessageHud.MessageType.Center,
                        $"Talisman slots: {Talismans.Slots}");
                    break;
            }
            Plugin.Log.LogInfo($"Used {itemName}");
        }
    }
}
