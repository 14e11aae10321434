/*
 * Implements the crafting keepsake effects as Harmony patches on the game's crafting panel, items,
 * stations and smelters, and Keepsakes.Has decides which of them act. For a local craft, the
 * DoCrafting prefix takes a snapshot of the recipe, the item being upgraded, material counts and
 * the inventory's item instances. The postfix compares the inventory against that snapshot to find
 * what was spent, then writes that bill and any flags into each new item's m_customData under the
 * four keys below. The weight, damage, armor, block and tooltip postfixes read those keys back
 * from any item that carries them. Black Forge lifts SharedData.m_maxQuality while the crafting
 * GUI methods run and puts it back in their finalizers, and OrigMax reads the saved caps
 * meanwhile. The Alt-click handler and the per-frame tick share the Extractor pick state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // The crafting effects.
    // Crafted pieces carry the upgrades in their own data (rs_cost/rs_echo/rs_light/rs_mw),
    // the item stats read that data, and the tooltip shows it.
    public static class KsEffectsCrafting
    {
        /// <summary>
        /// FormatCost writes this record and ParseCost reads it. An empty string parses to an empty
        /// bill, which is how an Echo, stored with "", salvages for nothing.
        /// </summary>
        public const string CostKey = "rs_cost";   // resources this item has been worth, "Name:min,Name:min"
        /// <summary>
        /// Each of these three flags is written as "1", but every reader only checks whether the
        /// key is present.
        /// </summary>
        public const string EchoKey = "rs_echo";   // free copy, salvages for nothing
        /// <summary>
        /// Set on weapons and armour crafted under RS_Ks_HildirsNeedle, and read by the two weight
        /// postfixes, which multiply by 0.85.
        /// </summary>
        public const string LightKey = "rs_light"; // weighs 15% less
        /// <summary>
        /// Set on weapons and armour crafted under RS_Ks_EitrRefinery. The Damage postfix
        /// multiplies by 1.15, and so does the Armor postfix.
        /// </summary>
        public const string MasterKey = "rs_mw";   // +15% damage, or +15% armor on armour

        // Raised item levels for Black Forge. Restored at the end of the same methods.
        private static int raiseDepth;
        /// <summary>
        /// Maps each raised SharedData to its cap before the raise, and raiseDepth counts how many
        /// patched GUI methods are still running. SharedData is shared by every item of a kind, so
        /// one entry lifts the cap for all copies at once. The ContainsKey check in Raise keeps a
        /// second raise from adding another +2 and from overwriting the true cap saved here.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> raised =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();
        /// <summary>
        /// Reflection handles for the game's m_selectedRecipe field and for the Recipe and ItemData
        /// properties of its type, looked up on the first RaiseContext call. If the field is not
        /// found, the lookup is repeated on each call and that source is skipped.
        /// </summary>
        private static FieldInfo selectedRecipeField; private static PropertyInfo selRecipeProp, selDataProp;

        /// <summary>
        /// Registers status texts for three keepsakes. The lambdas run later, when the status is
        /// shown, so they read the live timer and pick each time. For example, with menderTimer at
        /// 45 the mender icon shows Clock(15), and Max keeps the value from going below zero after
        /// a long frame.
        /// </summary>
        public static void Init()
        {
            KeepsakeStatus.SetIconText("RS_Ks_DvergrMender", () =>
                KeepsakeStatus.Clock(Mathf.Max(0f, MenderPeriod - menderTimer)));
            KeepsakeStatus.SetDetail("RS_Ks_DvergrMender", () =>
                "Next mend in " + KeepsakeStatus.Clock(Mathf.Max(0f, MenderPeriod - menderTimer)) + ".");
            // ExtractSource returns null as soon as the picked item is no longer in the inventory,
            // so the icon empties even before the tick clears the field.
            KeepsakeStatus.SetIconText("RS_Ks_DvergrExtractor", () => ExtractSource() != null ? "Picked" : "");
            KeepsakeStatus.SetDetail("RS_Ks_DvergrExtractor", () =>
            {
                var s = ExtractSource();
                return s == null
                    ? "At a station, Alt + right-click an upgraded item, then the item to receive its upgrades."
                    : "Picked: " + Loc(s.m_shared.m_name) + " (level " + s.m_quality + "). Alt + right-click the item to receive its upgrades.";
            });
            KeepsakeStatus.SetDetail("RS_Ks_GrindingWheel", () =>
                "At a station, Alt + right-click an item it makes to break it down.");
        }

        // ---------------------------------------------------------------- Crafting level (Black Forge, Galdr Table)

        private static bool StationKeepsakes => Keepsakes.Has("RS_Ks_GaldrTable") || Keepsakes.Has("RS_Ks_BlackForge");

        // Black Forge: raises the cap of every item the crafting panel is working with, so the
        // buttons and totals count the extra levels.
        private static void RaiseContext(InventoryGui gui, List<Recipe> list)
        {
            // Gathers every SharedData the panel may be showing: the craft recipe's output, the
            // item being upgraded, the selected entry behind m_selectedRecipe, each recipe in the
            // list being built, and each item in the local inventory. Raise skips anything already
            // raised, so repeated calls before RestoreAll are harmless.
            if (!Keepsakes.Has("RS_Ks_BlackForge")) return;
            // CraftRecipe and CraftUpgradeItem are null when their fields were not found. The
            // ?.Invoke then yields null and that source is simply skipped.
            Recipe selected = CraftRecipe?.Invoke(gui);
            if (selected?.m_item != null) Raise(selected.m_item.m_itemData.m_shared);
            ItemDrop.ItemData up = CraftUpgradeItem?.Invoke(gui);
            if (up != null) Raise(up.m_shared);
            // This reflection block has its own try, so a failure in it still lets the recipe list
            // and the inventory be raised below.
            try
            {
                if (selectedRecipeField == null)
                {
                    selectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
                    selRecipeProp = selectedRecipeField?.FieldType.GetProperty("Recipe");
                    selDataProp = selectedRecipeField?.FieldType.GetProperty("ItemData");
                }
                if (selectedRecipeField != null)
                {
                    object sel = selectedRecipeField.GetValue(gui);
                    // The property values are read with 'as', so a null or differently typed value
                    // is skipped rather than thrown.
                    var er = selRecipeProp?.GetValue(sel) as Recipe;
                    if (er?.m_item != null) Raise(er.m_item.m_itemData.m_shared);
                    var ed = selDataProp?.GetValue(sel) as ItemDrop.ItemData;
                    if (ed != null) Raise(ed.m_shared);
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            // UpdateRecipe and DoCrafting pass null here, so only UpdateRecipeList goes on to
            // raise the whole list and the inventory.
            if (list == null) return;
            foreach (var r in list) if (r?.m_item != null) Raise(r.m_item.m_itemData.m_shared);
            var inv = Player.m_localPlayer?.GetInventory();
            if (inv != null) foreach (var it in inv.GetAllItems()) if (it != null) Raise(it.m_shared);
        }

        private static void Raise(ItemDrop.ItemData.SharedData s)
        {
            // Kinds with a cap of 1 are never raised, so items without levels gain none. For
            // example, a cap of 4 is saved as 4 and becomes 6.
            if (s == null || s.m_maxQuality <= 1 || raised.ContainsKey(s)) return;
            raised[s] = s.m_maxQuality;
            s.m_maxQuality += 2; // two levels above the item's own cap
        }

        private static void RestoreAll()
        {
            // Writes every saved cap back, then empties the map, so the next RaiseContext starts
            // again from the true caps. Only End calls this, once the outermost patched method has
            // finished.
            foreach (var kv in raised) if (kv.Key != null) kv.Key.m_maxQuality = kv.Value;
            raised.Clear();
        }

        // The station level a recipe needs at the given quality. Under Black Forge a quality above
        // the item's own cap counts as the cap; Galdr Table lowers the result by one.
        public static int ReqLevel(Recipe r, int quality)
        {
            // Example: m_minStationLevel 2 and a cap of 4, asked for quality 6 under Black Forge.
            // q is clamped to 4, so req = 2 + 3 = 5, and with Galdr Table it is 4. The two levels
            // above the cap therefore need no better station than the cap itself.
            int q = quality;
            if (Keepsakes.Has("RS_Ks_BlackForge") && r.m_item != null)
            {
                // OrigMax is used because, while a raise is in effect, m_maxQuality already reads
                // two higher than the item's real cap.
                int cap = OrigMax(r.m_item.m_itemData.m_shared);
                if (cap > 1 && q > cap) q = cap;
            }
            // Max(1, …) treats a recipe with station level 0 as level 1. Each quality above 1 then
            // adds one level.
            int req = Mathf.Max(1, r.m_minStationLevel) + (q - 1);
            // The second Max keeps the result at least 1, so a level-1 recipe at quality 1 still
            // asks for level 1 under Galdr Table.
            if (Keepsakes.Has("RS_Ks_GaldrTable")) req = Mathf.Max(1, req - 1);
            return req;
        }

        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static class RecipeLevelPatch
        {
            private static void Postfix(Recipe __instance, int quality, ref int __result)
            {
                // Replaces the game's result only while one of the two station keepsakes is held.
                // Otherwise the original value passes through untouched.
                try { if (Keepsakes.Any && StationKeepsakes) __result = ReqLevel(__instance, quality); }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // The station check for the local player, against the level ReqLevel gives.
        [HarmonyPatch(typeof(Player), "RequiredCraftingStation")]
        private static class RequiredStationPatch
        {
            private static bool Prefix(Player __instance, Recipe recipe, int qualityLevel, bool checkLevel, ref bool __result)
            {
                try
                {
                    // Other players, calls that ask for no level check, a missing recipe, or
                    // holding neither keepsake all fall back to the game's own method by returning
                    // true.
                    if (!checkLevel || __instance != Player.m_localPlayer || !Keepsakes.Any
                        || !StationKeepsakes || recipe == null) return true;
                    var current = __instance.GetCurrentCraftingStation();
                    var required = recipe.GetRequiredStation(qualityLevel);
                    // Upgrader stations always pass. A required station must match the current one
                    // by name and reach ReqLevel. A recipe with no station is allowed either with
                    // no station at all or at one that shows basic recipes.
                    if (current != null && current.m_upgrader) __result = true;
                    else if (required != null)
                        __result = current != null && required.m_name == current.m_name
                            && current.GetLevel(true) >= ReqLevel(recipe, qualityLevel);
                    else __result = current == null || current.m_showBasicRecipies;
                    // Returning false skips the game's method so __result stands. If an exception
                    // occurs, returning true lets the original run instead.
                    return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }
        }

        // Discovery lowers too: with Galdr Table the next level's recipes appear a station level early.
        [HarmonyPatch(typeof(Player), "KnowStationLevel")]
        private static class DiscoverPatch
        {
            private static void Prefix(Player __instance, ref int level)
            {
                try
                {
                    // Only levels above 1 are lowered, so the game is never asked about level 0.
                    // For example, a query for level 3 is answered as if for level 2.
                    if (level > 1 && __instance == Player.m_localPlayer && Keepsakes.Has("RS_Ks_GaldrTable"))
                        level -= 1;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // Every crafting path the game has: list build, selection changes, and the craft itself.
        // The craft raises first and restores last.
        [HarmonyPatch]
        private static class BlackForgeRaisePatch
        {
            /// <summary>
            /// Each prefix raises raiseDepth before raising caps, and each matching finalizer
            /// lowers it again. If these methods run inside one another, the caps therefore stay
            /// raised until the outermost one ends.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")][HarmonyPrefix]
            private static void List(InventoryGui __instance, List<Recipe> recipes)
            { raiseDepth++; try { RaiseContext(__instance, recipes); } catch (Exception e) { RhSafe.Swallowed(e); } }
            [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")][HarmonyPrefix]
            private static void Recipe(InventoryGui __instance)
            { raiseDepth++; try { RaiseContext(__instance, null); } catch (Exception e) { RhSafe.Swallowed(e); } }
            /// <summary>
            /// Priority.First runs this raise ahead of the other DoCrafting prefixes, CraftPatch's
            /// snapshot among them. Priority.Last on the finalizer below restores the caps after
            /// the other DoCrafting finalizers.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")][HarmonyPrefix][HarmonyPriority(Priority.First)]
            private static void Craft(InventoryGui __instance)
            { raiseDepth++; try { RaiseContext(__instance, null); } catch (Exception e) { RhSafe.Swallowed(e); } }
            /// <summary>
            /// Finalizers run even when the game method throws, so a failure inside it cannot leave
            /// the caps raised.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")][HarmonyFinalizer]
            private static void ListEnd() => End();
            [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")][HarmonyFinalizer]
            private static void RecipeEnd() => End();
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")][HarmonyFinalizer][HarmonyPriority(Priority.Last)]
            private static void CraftEnd() => End();
            /// <summary>
            /// Clamping at 0 absorbs a finalizer that had no matching prefix. The restore runs
            /// whenever the depth falls to zero.
            /// </summary>
            private static void End()
            { raiseDepth--; if (raiseDepth <= 0) { raiseDepth = 0; try { RestoreAll(); } catch (Exception e) { RhSafe.Swallowed(e); } } }
        }

        // ------------------------------------------------------------ crafting: costs

        // Live only while the local player crafts outside the combat-only rule.
        private static bool inCraft;
        /// <summary>
        /// Snapshot built by CraftPatch.Prefix and handed to its Postfix through Harmony's __state.
        /// </summary>
        private class CraftState
        {
            public Recipe Recipe;
            public ItemDrop.ItemData Upgrade;
            /// <summary>
            /// The carried keys copied from the old item, so the upgraded piece can inherit its
            /// flags.
            /// </summary>
            public Dictionary<string, string> UpgradeData;
            /// <summary>
            /// The upgraded item's bill before this craft. It comes from the item's record or, if
            /// there is none, from its recipe at its current level.
            /// </summary>
            public Dictionary<string, int> UpgradeCost;
            /// <summary>
            /// Maps each resource's prefab name to the inventory count of that kind at the start.
            /// SharedNames keeps the display name used for the count, because CountItems works by
            /// m_shared.m_name while the bill is keyed by prefab name.
            /// </summary>
            public readonly Dictionary<string, int> Before = new Dictionary<string, int>();
            public readonly Dictionary<string, string> SharedNames = new Dictionary<string, string>();
            /// <summary>
            /// Every item instance present before the craft. New pieces are found as instances that
            /// are not in this set.
            /// </summary>
            public HashSet<ItemDrop.ItemData> Items;
            /// <summary>
            /// Inventory count of the output kind before crafting. Iron Nail uses it to tell how
            /// many the stack grew by in this craft.
            /// </summary>
            public int OutBefore;
        }

        /// <summary>
        /// The keys an upgrade copies from the old item onto the new one.
        /// </summary>
        static readonly string[] CarriedKeys = { CostKey, EchoKey, LightKey, MasterKey };

        // Material that does not fit goes back as drops, and is counted out of the
        // bill below. Set only for the duration of a local craft.
        private static bool crafted;
        /// <summary>
        /// Per prefab name, the amount handed back through ActivityPatch.Give that would not fit in
        /// the inventory. Those items leave as drops and lower the after-count, so the Postfix
        /// subtracts them to avoid billing them as used.
        /// </summary>
        private static readonly Dictionary<string, int> droppedRefund = new Dictionary<string, int>();
        [HarmonyPatch(typeof(ActivityPatch), "Give")]
        private static class RefundDropPatch
        {
            private static void Prefix(Player p, GameObject prefab, int amount)
            {
                try
                {
                    // Counts only during a local craft. CanAddItem is checked before Give itself
                    // runs, so it sees the inventory as Give will find it.
                    if (!inCraft || p == null || prefab == null || amount <= 0) return;
                    if (!p.GetInventory().CanAddItem(prefab, amount))
                        Add(droppedRefund, prefab.name, amount);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // Marks that the craft actually happened.
        [HarmonyPatch(typeof(PlayerProfile), "IncrementStat")]
        private static class CraftDonePatch
        {
            private static void Postfix(PlayerStatType stat)
            {
                // If DoCrafting returns without crafting, crafted stays false and the Postfix
                // writes nothing.
                if (inCraft && stat == PlayerStatType.CraftsOrUpgrades) crafted = true;
            }
        }

        // The full materials of a recipe up to the given level, upgrade-only resources left out.
        static Dictionary<string, int> FullCost(Recipe recipe, int quality)
        {
            // Sums each non-upgrader resource over levels 1 to quality. For example, if GetAmount
            // gives 5, 3 and 3 for levels 1 to 3, quality 3 records 11. Quality 0 or below counts
            // as 1, and a prefab listed twice is added together.
            var c = new Dictionary<string, int>();
            if (recipe == null) return c;
            foreach (var req in recipe.m_resources)
                if (req?.m_resItem != null && !req.m_upgraderResource)
                {
                    int n = 0;
                    for (int q = 1; q <= Mathf.Max(1, quality); q++) n += req.GetAmount(q);
                    if (n > 0) Add(c, req.m_resItem.gameObject.name, n);
                }
            return c;
        }

        // What this item has been worth, if it carries a record; otherwise what it would cost
        // from its own recipe.
        public static Dictionary<string, int> CostOf(ItemDrop.ItemData item)
        {
            if (item == null) return new Dictionary<string, int>();
            // A record that is present always wins, even when it is empty. An Echo's "" therefore
            // yields an empty bill instead of falling back to the recipe.
            if (item.m_customData.TryGetValue(CostKey, out var c)) return ParseCost(c);
            // Items without a record are valued by their recipe at their current level. Without
            // ObjectDB or a recipe, the result is an empty bill.
            return FullCost(ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null,
                item.m_quality);
        }

        // ------------------------------------------------------------ crafting

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CraftPatch
        {
            private static void Prefix(InventoryGui __instance, Player player, out CraftState __state)
            {
                // Resets the craft flags first, so leftovers from a previous craft cannot leak in.
                // The snapshot is taken only for the local player outside CombatOnly.
                __state = null;
                inCraft = false;
                crafted = false;
                droppedRefund.Clear();
                try
                {
                    if (player == null || player != Player.m_localPlayer) return;
                    if (CombatOnly.Active) return;
                    // CraftRecipe is null if the field was not found, and then no craft is
                    // tracked.
                    var recipe = CraftRecipe != null ? CraftRecipe.Invoke(__instance) : null;
                    if (recipe?.m_item == null) return;
                    var st = new CraftState { Recipe = recipe };
                    var inv = player.GetInventory();
                    // The item being upgraded, with the record it carries.
                    st.Upgrade = CraftUpgradeItem != null ? CraftUpgradeItem.Invoke(__instance) : null;
                    // The upgraded item's flags and bill are read now, because the Postfix only
                    // sees the inventory after the game has changed it.
                    if (st.Upgrade != null)
                    {
                        st.UpgradeData = new Dictionary<string, string>();
                        foreach (var k in CarriedKeys)
                            if (st.Upgrade.m_customData.TryGetValue(k, out var v))
                                st.UpgradeData[k] = v;
                        st.UpgradeCost = CostOf(st.Upgrade);
                    }
                    // Before is taken for every resource, upgrader ones included. A prefab listed
                    // twice is counted only once.
                    foreach (var req in recipe.m_resources)
                        if (req?.m_resItem != null)
                        {
                            string go = req.m_resItem.gameObject.name,
                                   shared = req.m_resItem.m_itemData.m_shared.m_name;
                            if (!st.SharedNames.ContainsKey(go))
                            {
                                st.SharedNames[go] = shared;
                                // CountItems by display name counts every stack of that kind in
                                // the inventory, not just one slot.
                                st.Before[go] = inv.CountItems(shared);
                            }
                        }
                    st.Items = new HashSet<ItemDrop.ItemData>(inv.GetAllItems());
                    st.OutBefore = inv.CountItems(recipe.m_item.m_itemData.m_shared.m_name);
                    __state = st;
                    // inCraft is set last, after the snapshot is complete. If the snapshot threw,
                    // the refund and stat hooks count nothing.
                    inCraft = true;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            /// <summary>
            /// Works only when the snapshot exists and the game counted a craft. Used is the count
            /// before, minus the count after, minus any refund that was dropped. For example, 20
            /// wood before, 10 after and 2 dropped gives 8 used.
            /// </summary>
            private static void Postfix(Player player, CraftState __state)
            {
                try
                {
                    if (__state == null || !crafted) return;
                    var recipe = __state.Recipe;
                    var inv = player.GetInventory();
                    var shared = recipe.m_item.m_itemData.m_shared;
                    var cost = new Dictionary<string, int>();
                    foreach (var kv in __state.Before)
                    if (kv.Value > 0 && __state.SharedNames[kv.Key] != shared.m_name)
                    {
                        // Material that came back as drops was not used.
                        int dropped; droppedRefund.TryGetValue(kv.Key, out dropped);
                        int used = kv.Value - inv.CountItems(__state.SharedNames[kv.Key]) - dropped;
                        if (used > 0) cost[kv.Key] = used;
                    }
                    var ext = player.GetCurrentCraftingStation();
                    // A cooking station counts as cooking by its skill. Cooked results get neither
                    // Iron Nail extras nor Echo copies.
                    var cooking = ext != null && ext.m_craftingSkill == Skills.SkillType.Cooking;
                    // Every stackable output returns below whatever keepsakes are held, so stacks
                    // never get a cost record or flags.
                    if (shared.m_maxStackSize > 1)
                    {
                        // Stacked items carry no record. Iron Nail adds half as many again to a crafted
                        // stack that is not food or a consumable.
                        bool single = shared.m_food > 0f || shared.m_foodStamina > 0f
                            || shared.m_foodEitr > 0f || shared.m_consumeStatusEffect != null;
                        if (__state.Upgrade == null && !cooking && !single && Keepsakes.Has("RS_Ks_IronNail"))
                        {
                            // Example: 5 crafted gives exact 2.5, so extra is 2 with a 50% chance
                            // of a third. OutBefore makes added measure only this craft's output.
                            int added = inv.CountItems(shared.m_name) - __state.OutBefore;
                            if (added > 0)
                            {
                                float exact = added * 0.5f;
                                int extra = Mathf.FloorToInt(exact);
                                if (UnityEngine.Random.value < exact - extra) extra++;
                                if (extra > 0) GiveOrDrop(player, recipe.m_item.gameObject, extra);
                            }
                        }
                        return;
                    }
                    // Find what this craft just added.
                    var made = new List<ItemDrop.ItemData>();
                    // Checking identity against the pre-craft set finds new instances even when
                    // the player already held items of the same kind.
                    foreach (var it in inv.GetAllItems())
                        if (it != null && !__state.Items.Contains(it) && it.m_shared.m_name == shared.m_name)
                            made.Add(it);
                    if (made.Count == 0) return;

                    // With an upgrade, the first new instance takes the old item's flags, and this
                    // upgrade's materials are added to the old bill. For example, an old bill of
                    // Wood:10 plus an upgrade using Wood:4 and Iron:2 gives Wood:14,Iron:2.
                    if (__state.Upgrade != null)
                    {
                        // An upgraded piece keeps the upgraded item's record, and adds what this
                        // upgrade used to its cost.
                        var item = made[0];
                        foreach (var kv in __state.UpgradeData) item.m_customData[kv.Key] = kv.Value;
                        var built = new Dictionary<string, int>(__state.UpgradeCost);
                        foreach (var kv in cost) Add(built, kv.Key, kv.Value);
                        item.m_customData[KsEffectsCrafting.CostKey] = FormatCost(built);
                        return;
                    }

                    int pieces = made.Count;
                    // Light and Masterwork apply only to weapons (shields included) and armour.
                    // Ymir Flesh and the Echo copy apply to any single crafted item, except that
                    // Echo is skipped at cooking stations.
                    bool weapons = Keepsakes.Has("RS_Ks_HildirsNeedle")
                        && (IsWeapon(shared) || IsArmor(shared)),
                         eitr = Keepsakes.Has("RS_Ks_EitrRefinery")
                        && (IsWeapon(shared) || IsArmor(shared)),
                         goblin = Keepsakes.Has("RS_Ks_YmirFlesh"),
                         echo = Keepsakes.Has("RS_Ks_Flametal") && !cooking;
                    for (int i = 0; i < pieces; i++)
                    {
                        var piece = made[i];
                        // Each piece gets its share of the cost, the remainder going to the first ones.
                        var share = new Dictionary<string, int>();
                        foreach (var kv in cost)
                        {
                            // Example: Wood:7 over 3 pieces gives 3, 2 and 2. A material with
                            // fewer units than pieces is left off the later pieces entirely.
                            int amount = kv.Value / pieces + (i < kv.Value % pieces ? 1 : 0);
                            if (amount > 0) share[kv.Key] = amount;
                        }
                        piece.m_customData[CostKey] = FormatCost(share);
                        if (weapons) piece.m_customData[LightKey] = "1";
                        if (eitr) piece.m_customData[MasterKey] = "1";
                        if (goblin)
                        {
                            // One level up, capped at the item's own (un-raised) cap.
                            int max = OrigMax(piece.m_shared);
                            if (piece.m_quality < max)
                            {
                                piece.m_quality = Mathf.Min(max, piece.m_quality + 1);
                                piece.m_durability = piece.GetMaxDurability();
                            }
                        }
                        if (echo)
                        {
                            // The copy keeps the piece's other flags but gets the Echo flag and an
                            // empty record, so Salvage returns nothing for it. It is unequipped,
                            // and if the inventory is full it is dropped in front of the player.
                            var extra = piece.Clone();
                            extra.m_equipped = false;
                            extra.m_customData[EchoKey] = "1";
                            extra.m_customData[CostKey] = "";
                            if (!inv.AddItem(extra) && extra.m_dropPrefab != null)
                                ItemDrop.DropItem(extra, 1,
                                    player.transform.position + player.transform.forward + Vector3.up,
                                    Quaternion.identity);
                        }
                    }
                    // The level message is shown only for kinds that have levels, and it reports
                    // the first piece.
                    if (goblin && made[0].m_shared.m_maxQuality > 1)
                        player.Message(MessageHud.MessageType.TopLeft,
                            $"Came out at level {made[0].m_quality}");
                    if (echo)
                        player.Message(MessageHud.MessageType.TopLeft, "An Echo was made with it");
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            /// <summary>
            /// Clears the craft state even if DoCrafting or the Postfix threw, so inCraft cannot
            /// stay on and make later Give calls count as refunds.
            /// </summary>
            private static void Finalizer() { inCraft = false; crafted = false; droppedRefund.Clear(); }
        }

        // ------------------------------------------------------------ statistics

        [HarmonyPatch]
        private static class ItemStatPatches
        {
            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
            [HarmonyPostfix]
            private static void Weight(ItemDrop.ItemData __instance, ref float __result)
            {
                // Count > 0 is a cheap early exit before the key lookup. For example, a weight of
                // 10 becomes 8.5.
                if (__instance.m_customData.Count > 0 && __instance.m_customData.ContainsKey(LightKey))
                    __result *= 0.85f;
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetNonStackedWeight")]
            [HarmonyPostfix]
            private static void Weight1(ItemDrop.ItemData __instance, ref float __result)
            {
                // Same factor for the single-item weight, so stack and per-item weights agree.
                if (__instance.m_customData.Count > 0 && __instance.m_customData.ContainsKey(LightKey))
                    __result *= 0.85f;
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
            [HarmonyPostfix]
            private static void Damage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                try
                {
                    // Masterwork and broken multiply together, so a broken masterwork weapon deals
                    // 1.15 × 0.5 = 0.575 of its damage.
                    if (__instance.m_customData.Count > 0 && __instance.m_customData.ContainsKey(MasterKey))
                        __result.Modify(1.15f);
                    // Broken: half.
                    if (KsEffectsCrafting.IsBroken(__instance)) __result.Modify(0.5f);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new Type[] { typeof(int), typeof(float) })]
            [HarmonyPostfix]
            private static void Armor(ItemDrop.ItemData __instance, ref float __result)
            {
                // Example: armor of 20 becomes 23 with Masterwork, and 11.5 if the piece is also
                // broken.
                if (__instance.m_customData.Count > 0 && __instance.m_customData.ContainsKey(MasterKey))
                    __result *= 1.15f;
                if (KsEffectsCrafting.IsBroken(__instance)) __result *= 0.5f;
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new Type[] { typeof(int) })]
            [HarmonyPostfix]
            private static void Block(ItemDrop.ItemData __instance, ref float __result)
            {
                // Only the broken halving applies to block power. Masterwork does not change it.
                if (KsEffectsCrafting.IsBroken(__instance)) __result *= 0.5f;
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
                new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
            [HarmonyPostfix]
            private static void Tooltip(ItemDrop.ItemData item, bool crafting, ref string __result)
            {
                try
                {
                    // Skipped on the crafting panel, so recipe previews show no flags. The lines
                    // are appended after the game's own text.
                    if (item == null || crafting) return;
                    var sb = new StringBuilder();
                    if (item.m_customData.Count > 0)
                    {
                        if (item.m_customData.ContainsKey(EchoKey))
                            sb.Append("\n<color=#9fd8ff>Echo</color>: a free copy, it salvages for nothing");
                        if (item.m_customData.ContainsKey(MasterKey))
                            sb.Append(IsArmor(item.m_shared) ? "\n<color=orange>Masterwork</color>: +15% armor"
                                                             : "\n<color=orange>Masterwork</color>: +15% damage");
                        if (item.m_customData.ContainsKey(LightKey))
                            sb.Append("\n<color=orange>Light</color>: weighs 15% less");
                    }
                    if (KsEffectsCrafting.IsBroken(item))
                        sb.Append("\n<color=#ff8080>Broken</color>: half strength until repaired");
                    if (sb.Length > 0) __result += sb.ToString();
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // Leather Scraps: equipped items wear down to zero and stay on, broken, at half strength
        // until repaired.
        [HarmonyPatch(typeof(Humanoid), "DrainEquipedItemDurability")]
        private static class BrokenStaysOnPatch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, float dt)
            {
                try
                {
                    // Only repairable items that are not destroyed on break qualify, and only for
                    // a wearer with RS_Ks_LeatherScraps. Anything else runs the game's drain.
                    if (item == null || !item.m_shared.m_canBeReparied || item.m_shared.m_destroyBroken)
                        return true;
                    if (!Keepsakes.Has(__instance, "RS_Ks_LeatherScraps")) return true;
                    bool was = item.m_durability > 0f;
                    // Drains by drain × dt × world rate and stops at 0. The game's method is then
                    // skipped.
                    item.m_durability = Mathf.Max(0f, item.m_durability
                        - item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate);
                    // 'was' makes the message fire once, on the frame durability crosses to zero.
                    if (was && item.m_durability <= 0f)
                        __instance.Message(MessageHud.MessageType.TopLeft,
                            Loc(item.m_shared.m_name) + " broke: half strength until repaired", 0, item.GetIcon());
                    return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }
        }

        // Putting on a broken item under Leather Scraps: durability reads as a tiny positive value
        // while the game's equip runs, and is put back afterwards.
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class EquipBrokenPatch
        {
            /// <summary>
            /// NaN in __state tells the Postfix there is nothing to put back.
            /// </summary>
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out float __state)
            {
                // NaN means durability was left as it was.
                __state = float.NaN;
                try
                {
                    if (KsEffectsCrafting.IsBroken(item)
                        && Keepsakes.Has(__instance, "RS_Ks_LeatherScraps"))
                    {
                        // The real value is saved before 0.001 is set, so the equip sees a
                        // non-broken item.
                        __state = item.m_durability;
                        item.m_durability = 0.001f;
                    }
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
            private static void Postfix(ItemDrop.ItemData item, float __state)
            {
                if (float.IsNaN(__state) || item == null) return;
                // Durability is put back only if it still reads 0.001, so a change made during
                // equip is kept. Max turns a saved negative value into 0.
                if (Mathf.Approximately(item.m_durability, 0.001f))
                    item.m_durability = Mathf.Max(0f, __state);
            }
        }

        /// <summary>
        /// Items that do not use durability, cannot be repaired, or are destroyed on break never
        /// count as broken, so the half-strength multipliers leave them alone.
        /// </summary>
        private static bool IsBroken(ItemDrop.ItemData it)
            => it != null && it.m_shared.m_useDurability && it.m_durability <= 0f
                && it.m_shared.m_canBeReparied && !it.m_shared.m_destroyBroken;

        // ------------------------------------------------------------ held tools

        static ItemDrop.ItemData trackR, trackL;
        /// <summary>
        /// Durability of the tracked right and left items as seen on the previous frame. Track
        /// compares against these to measure wear.
        /// </summary>
        static float lastR, lastL;
        /// <summary>
        /// Last seen Iron Scrap state, so a change triggers exactly one weight recount.
        /// </summary>
        static bool ironScrapWas;
        // Dvergr Mender: equipped items get back 1% of their durability every minute.
        const float MenderPeriod = 60f;
        /// <summary>
        /// Seconds since the last mend. It is reset to 0 when the keepsake is gone, so picking it
        /// up again starts a full period.
        /// </summary>
        static float menderTimer;
        /// <summary>
        /// Cache for Metals(). It is null or empty until the game's databases are loaded.
        /// </summary>
        static HashSet<string> metals;

        /// <summary>
        /// Axes, pickaxes, and any item with a build-piece table count as tools, but only if they
        /// use durability.
        /// </summary>
        static bool IsTool(ItemDrop.ItemData it) => it != null && it.m_shared.m_useDurability
            && (it.m_shared.m_skillType == Skills.SkillType.Axes
                || it.m_shared.m_skillType == Skills.SkillType.Pickaxes
                || it.m_shared.m_buildPieces != null);

        [HarmonyPatch(typeof(Player), "Update")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    // Runs once per frame for the local player, and does nothing at all while
                    // CombatOnly is active.
                    if (__instance != Player.m_localPlayer || CombatOnly.Active) return;

                    // Iron Scrap: recount the weight when the keepsake comes or goes.
                    bool ironScrap = Keepsakes.Any && Keepsakes.Has("RS_Ks_IronScrap");
                    if (ironScrap != ironScrapWas)
                    {
                        ironScrapWas = ironScrap;
                        // UpdateTotalWeight is invoked by reflection so IronScrapWeightPatch runs
                        // again and applies or removes the halving.
                        InventoryUpdateWeight?.Invoke(__instance.GetInventory(), null);
                    }

                    // With no keepsakes the tracked tools are forgotten. A later Track then starts
                    // fresh instead of comparing against an old reading.
                    if (!Keepsakes.Any) { trackL = null; trackR = null; return; }

                    // Antler Pickaxe
                    if (Keepsakes.Has("RS_Ks_AntlerPickaxe") && RightItem != null && LeftItem != null)
                    {
                        // Each hand is tracked separately, with its own baseline.
                        Track(RightItem(__instance), ref trackR, ref lastR);
                        Track(LeftItem(__instance), ref trackL, ref lastL);
                    }
                    else { trackL = null; trackR = null; }
                    // Dvergr Mender
                    if (Keepsakes.Has("RS_Ks_DvergrMender"))
                    {
                        // Example: a maximum of 200 and durability 150 gives 152 after a period. A
                        // negative reading is first clamped to 0.
                        menderTimer += Time.deltaTime;
                        if (menderTimer >= MenderPeriod)
                        {
                            menderTimer = 0f;
                            foreach (var it in __instance.GetInventory().GetAllItems())
                                if (it != null && it.m_equipped && it.m_shared.m_useDurability
                                    && it.m_shared.m_canBeReparied)
                                {
                                    float max = it.GetMaxDurability();
                                    if (it.m_durability < max)
                                        it.m_durability = Mathf.Min(max, Mathf.Max(0f, it.m_durability) + max * 0.01f);
                                }
                            // Do not read a gain as tool wear on the next frame.
                            if (trackR != null) lastR = trackR.m_durability;
                            if (trackL != null) lastL = trackL.m_durability;
                        }
                    }
                    else menderTimer = 0f;
                    // Dvergr Extractor: the pick expires by itself.
                    if (extractSource != null
                        && (Time.time > extractUntil || !InventoryGui.IsVisible()
                            || __instance.GetCurrentCraftingStation() == null))
                        extractSource = null;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            // Held tools get back 15% of the durability they lose.
            private static void Track(ItemDrop.ItemData it, ref ItemDrop.ItemData tracked, ref float last)
            {
                // A different item restarts tracking without a refund, so switching tools is not
                // read as wear. Example: last 100, now 90 gives d = 10, and durability becomes
                // 91.5. The new baseline is 91.5, so the refund itself is not seen as a change.
                if (!IsTool(it)) { tracked = null; return; }
                if (!ReferenceEquals(it, tracked)) { tracked = it; last = it.m_durability; return; }
                if (it.m_durability < last)
                {
                    float d = last - it.m_durability;
                    it.m_durability = Mathf.Min(it.GetMaxDurability(), it.m_durability + d * 0.15f);
                }
                last = it.m_durability;
            }
        }

        // Iron Scrap: ores, scraps and metals weigh half in the local player's inventory.
        // The total is written back through the field the game just summed.
        [HarmonyPatch(typeof(Inventory), "UpdateTotalWeight")]
        private static class IronScrapWeightPatch
        {
            /// <summary>
            /// FieldRef to the game's private m_totalWeight. When it is null, the patch does
            /// nothing.
            /// </summary>
            private static readonly AccessTools.FieldRef<Inventory, float> Total =
                RhSafe.FieldRef<Inventory, float>("m_totalWeight");
            private static void Postfix(Inventory __instance)
            {
                try
                {
                    var p = Player.m_localPlayer;
                    if (p == null || Total == null || __instance != p.GetInventory()
                        || !Keepsakes.Any || !Keepsakes.Has("RS_Ks_IronScrap")) return;
                    // Only the local player's own inventory is changed. Other inventories keep the
                    // game's total.
                    var set = KsEffectsCrafting.Metals();
                    float half = 0f;
                    foreach (var it in __instance.GetAllItems())
                        if (it != null && set.Contains(it.m_shared.m_name))
                            half += it.GetWeight(-1) * 0.5f;
                    // Half of each metal stack's weight comes off the total the game just summed.
                    // For example, 30 weight of ore plus 20 of other items becomes 35. Max keeps
                    // the total from going negative.
                    if (half > 0f) Total(__instance) = Mathf.Max(0f, Total(__instance) - half);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // Workbench Chisel: stations can be used from 4 m further away.
        [HarmonyPatch]
        private static class ChiselPatches
        {
            [HarmonyPatch(typeof(CraftingStation), "InUseDistance")]
            [HarmonyPostfix]
            private static void Use(CraftingStation __instance, Humanoid human, ref bool __result)
            {
                try
                {
                    // Only turns a false into true, within the use distance plus 4. For example, a
                    // use distance of 3 accepts a player 6.9 m away.
                    if (__result || human == null || !Keepsakes.Has(human, "RS_Ks_WorkbenchChisel")) return;
                    __result = Vector3.Distance(human.transform.position, __instance.transform.position)
                        < __instance.m_useDistance + 4f;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            [HarmonyPatch(typeof(CraftingStation), "GetHoverOffset")]
            [HarmonyPostfix]
            private static void Hover(ref float __result)
            {
                // Adds the same 4 to the hover offset the station reports, while the keepsake is
                // held.
                if (Keepsakes.Any && Keepsakes.Has("RS_Ks_WorkbenchChisel")) __result += 4f;
            }
        }

        // Smith's Anvil: a station can also repair items it makes, or items from an earlier world
        // level, counting one level above its own.
        [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
        private static class AnvilPatch
        {
            private static void Postfix(ItemDrop.ItemData item, ref bool __result)
            {
                try
                {
                    // Only turns a false into true, for repairable items and only while
                    // RS_Ks_SmithsAnvil is held.
                    if (__result || item == null || !item.m_shared.m_canBeReparied
                        || !Keepsakes.Has("RS_Ks_SmithsAnvil")) return;
                    var ext = Player.m_localPlayer?.GetCurrentCraftingStation();
                    var recipe = ObjectDB.instance?.GetRecipe(item);
                    if (ext == null || recipe == null) return;
                    // The station must make or repair the recipe, or the item must come from a
                    // lower world level and have some craft or repair station. In both cases the
                    // station level, capped at 4, plus one must reach the recipe's minimum. For
                    // example, a level 2 station repairs a recipe needing level 3.
                    bool repair = (StationMakes(ext, recipe)
                            || (recipe.m_craftingStation != null || recipe.m_repairStation != null)
                                && item.m_worldLevel < Game.m_worldLevel)
                        && Mathf.Min(ext.GetLevel(), 4) + 1 >= recipe.m_minStationLevel;
                    if (repair) __result = true;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // Forge Bellows: one press repairs every worn item the station can repair.
        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
        private static class BellowsPatch
        {
            /// <summary>
            /// Replaces the game's single repair with a pass over every worn item. The game's
            /// method runs only without a player, without the CanRepair handle, or without the
            /// keepsake.
            /// </summary>
            private static bool Prefix(InventoryGui __instance)
            {
                try
                {
                    var p = Player.m_localPlayer;
                    if (p == null || CanRepairMethod == null || !Keepsakes.Has("RS_Ks_ForgeBellows")) return true;
                    var st = p.GetCurrentCraftingStation();
                    // Without a station only the no-cost cheat passes, and a station must be
                    // usable by the player. Both failing cases return false, which skips the
                    // game's repair too.
                    if (st == null && !p.NoCostCheat()
                        || st != null && !st.CheckUsable(p, false)) return false;
                    var items = new List<ItemDrop.ItemData>();
                    p.GetInventory().GetWornItems(items);
                    int n = 0;
                    ItemDrop.ItemData repaired = null;
                    foreach (var it in items)
                        if ((bool)CanRepairMethod.Invoke(__instance, new object[] { it }))
                        {
                            float max = it.GetMaxDurability();
                            // Crafting skill rises by the fraction that was missing. For example,
                            // durability 60 of 200 raises it by 0.7. Nothing is raised when the
                            // maximum is 0.
                            if (max > 0f) p.RaiseSkill(Skills.SkillType.Crafting, 1f - it.m_durability / max);
                            it.m_durability = max;
                            n++;
                            repaired = it;
                        }
                    if (n == 0)
                    {
                        p.Message(MessageHud.MessageType.Center, "No more item to repair");
                        return false;
                    }
                    if (st != null)
                        st.m_repairItemDoneEffects.Create(st.transform.position, Quaternion.identity);
                    // With exactly one repair the game's own localized message is used, naming
                    // that item. Otherwise a count is shown.
                    p.Message(MessageHud.MessageType.Center,
                        n == 1 ? Localization.instance.Localize("$msg_repaired", repaired.m_shared.m_name)
                               : $"Repaired {n} items");
                    return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }
        }

        // Tanning Rack: station extensions reach their station from at least 30 m.
        [HarmonyPatch]
        private static class TanningRackPatches
        {
            /// <summary>
            /// The game's static list of every StationExtension, plus each extension's piece, read
            /// through FieldRefs. With either handle missing, the game's methods run unchanged.
            /// </summary>
            private static readonly AccessTools.FieldRef<List<StationExtension>> All =
                RhSafe.StaticFieldRef<List<StationExtension>>(typeof(StationExtension), "m_allExtensions");
            private static readonly AccessTools.FieldRef<StationExtension, Piece> ExtPiece =
                RhSafe.FieldRef<StationExtension, Piece>("m_piece");

            [HarmonyPatch(typeof(StationExtension), "FindExtensions")]
            [HarmonyPrefix]
            private static bool Find(CraftingStation station, Vector3 pos, List<StationExtension> extensions)
            {
                try
                {
                    if (All == null || ExtPiece == null || station == null || !Keepsakes.Any
                        || !Keepsakes.Has("RS_Ks_TanningRack")) return true;
                    // Rebuilds the game's search. The station name must match, and the distance
                    // must be under the larger of 30 m and the extension's own limit. For example,
                    // an extension with a 5 m limit is found at 25 m.
                    foreach (var se in All())
                    {
                        if (se == null || se.m_craftingStation == null
                            || se.m_craftingStation.m_name != station.m_name) continue;
                        if (Vector3.Distance(se.transform.position, pos)
                            >= Mathf.Max(30f, se.m_maxStationDistance)) continue;
                        // Extensions that do not stack count once per kind.
                        if (!se.m_stack)
                        {
                            // A non-stacking extension is skipped when one with the same piece
                            // name is already in the list.
                            var prefab = ExtPiece(se)?.m_name;
                            bool doubled = false;
                            foreach (var e in extensions)
                                if (e != null && ExtPiece(e)?.m_name == prefab) { doubled = true; break; }
                            if (doubled) continue;
                        }
                        extensions.Add(se);
                    }
                    return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }

            [HarmonyPatch(typeof(StationExtension), "FindClosestStationInRange")]
            [HarmonyPrefix]
            private static bool Closest(StationExtension __instance, Vector3 center, ref CraftingStation __result)
            {
                try
                {
                    if (__instance.m_craftingStation == null || !Keepsakes.Any
                        || !Keepsakes.Has("RS_Ks_TanningRack")) return true;
                    // The same reach rule is applied when an extension looks for its station.
                    __result = CraftingStation.FindClosestStationInRange(
                        __instance.m_craftingStation.m_name, center,
                        Mathf.Max(30f, __instance.m_maxStationDistance));
                    return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }

            [HarmonyPatch(typeof(StationExtension), "FindStationsInRange")]
            [HarmonyPrefix]
            private static bool InRange(StationExtension __instance, Vector3 center, ref List<CraftingStation> __result)
            {
                try
                {
                    if (__instance.m_craftingStation == null || !Keepsakes.Any
                        || !Keepsakes.Has("RS_Ks_TanningRack")) return true;
                    // A fresh list is returned as the result, filled by the game's static search
                    // with the widened range.
                    __result = new List<CraftingStation>();
                    CraftingStation.FindStationsInRange(__instance.m_craftingStation.m_name, center,
                        Mathf.Max(30f, __instance.m_maxStationDistance), __result);
                    return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }
        }

        // Surtling Core: smelters, blast furnaces, charcoal kilns, spinning wheels and windmills
        // with a carrier within 20 m work 15% faster (at most 5 seconds of a step count).
        [HarmonyPatch(typeof(Smelter), "GetDeltaTime")]
        private static class SurtlingPatch
        {
            private static void Postfix(Smelter __instance, ref double __result)
            {
                try
                {
                    // Steps of zero or less are left as they are.
                    if (__result <= 0 || CombatOnly.Active) return;
                    // Stations are recognised by the prefab hash on their ZDO, compared with the
                    // stable hashes declared further down.
                    int h = KsEffectsCrafting.PrefabOf(__instance);
                    if (h != KsEffectsCrafting.HSmelter && h != KsEffectsCrafting.HBlast
                        && h != KsEffectsCrafting.HKiln && h != KsEffectsCrafting.HSpin
                        && h != KsEffectsCrafting.HMill) return;
                    if (!Keepsakes.AnyPlayerNear(__instance.transform.position, 20f,
                        "RS_Ks_SurtlingCore")) return;
                    // Only the first 5 s of a step are boosted. A 2 s step becomes 2.3 s, and a
                    // 100 s step becomes 100.75 s.
                    __result += Math.Min(__result, 5.0) * 0.15;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // Blast Furnace: the smelter, the blast furnace and the charcoal kiln take 50% more ore
        // and fuel. The base is remembered per instance so it changes back once the keepsake is gone.
        [HarmonyPatch]
        private static class BlastFurnacePatches
        {
            /// <summary>
            /// Keyed by Unity instance ID, with x holding m_maxOre and y holding m_maxFuel as first
            /// seen. Later calls start from these values, so the 50% is never applied twice.
            /// </summary>
            private static readonly Dictionary<int, Vector2Int> bases = new Dictionary<int, Vector2Int>();
            private static void Apply(Smelter s)
            {
                try
                {
                    int h = KsEffectsCrafting.PrefabOf(s);
                    if (h != KsEffectsCrafting.HSmelter && h != KsEffectsCrafting.HBlast
                        && h != KsEffectsCrafting.HKiln) return;
                    int id = s.GetInstanceID();
                    if (!bases.TryGetValue(id, out var o))
                    {
                        o = new Vector2Int(s.m_maxOre, s.m_maxFuel);
                        bases[id] = o;
                    }
                    bool big = Keepsakes.Has("RS_Ks_BlastFurnace");
                    // Integer halving rounds down, so a base of 25 becomes 37 and a base of 10
                    // becomes 15.
                    s.m_maxOre = big ? o.x + o.x / 2 : o.x;
                    s.m_maxFuel = big ? o.y + o.y / 2 : o.y;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
            /// <summary>
            /// Applied before every add, every hover check and CanUseItems, so the limits match the
            /// keepsake state at the moment of use.
            /// </summary>
            [HarmonyPatch(typeof(Smelter), "OnAddOre")][HarmonyPrefix]
            private static void A(Smelter __instance) => Apply(__instance);
            [HarmonyPatch(typeof(Smelter), "OnAddFuel")][HarmonyPrefix]
            private static void B(Smelter __instance) => Apply(__instance);
            [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")][HarmonyPrefix]
            private static void C(Smelter __instance) => Apply(__instance);
            [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")][HarmonyPrefix]
            private static void D(Smelter __instance) => Apply(__instance);
            [HarmonyPatch(typeof(Smelter), "CanUseItems")][HarmonyPrefix]
            private static void E(Smelter __instance) => Apply(__instance);
        }

        // Black Metal: every tenth ore a carrier adds to a smelter or blast furnace is owed once
        // more; when that ore is processed, an extra one is spawned. The counts live on the
        // smelter's ZDO. The prefix takes the queue length before the addition, the postfix
        // checks that the ore was actually queued.
        [HarmonyPatch]
        private static class BlackMetalPatches
        {
            /// <summary>
            /// Three values on the smelter's ZDO: the count toward the next ten, how many extra
            /// ores are owed, and the ore name stored with the latest owed one.
            /// </summary>
            private const string CountKey = "rs_ks_bm";
            private const string PendingKey = "rs_ks_bmx";
            private const string OreKey = "rs_ks_bmo";
            private static bool SenderWears(long sender)
            {
                // The sender is a session ID. The local one reads the local keepsakes, and any
                // other is matched to the player whose ZDO it owns. No match gives false.
                if (sender == ZDOMan.GetSessionID()) return Keepsakes.Has("RS_Ks_BlackMetal");
                // Another player: read the keepsake from that player's own ZDO.
                foreach (var pl in Player.GetAllPlayers())
                {
                    var v = pl != null ? pl.GetComponent<ZNetView>() : null;
                    var z = v != null && v.IsValid() ? v.GetZDO() : null;
                    if (z != null && z.GetOwner() == sender) return Keepsakes.ZdoHas(z, "RS_Ks_BlackMetal");
                }
                return false;
            }

            private static readonly AccessTools.FieldRef<Smelter, ZNetView> View = KsEffectsCrafting.SmelterView;

            [HarmonyPatch(typeof(Smelter), "RPC_AddOre")][HarmonyPrefix]
            private static void AddPre(Smelter __instance, out int __state)
            {
                // -1 tells the postfix to do nothing. It stays there when this peer does not own
                // the smelter, when the view is invalid, or while CombatOnly is active.
                __state = -1;
                try
                {
                    var z = View != null ? View(__instance) : null;
                    if (z == null || !z.IsValid() || !z.IsOwner() || CombatOnly.Active) return;
                    __state = z.GetZDO().GetInt(ZDOVars.s_queued, 0);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            [HarmonyPatch(typeof(Smelter), "RPC_AddOre")][HarmonyPostfix]
            private static void AddPost(Smelter __instance, long sender, string name, int __state)
            {
                try
                {
                    if (__state < 0) return;
                    int h = KsEffectsCrafting.PrefabOf(__instance);
                    if (h != KsEffectsCrafting.HSmelter && h != KsEffectsCrafting.HBlast) return;
                    var z = View(__instance).GetZDO();
                    // Only what the smelter actually received, and only while the sender carries the keepsake.
                    if (z.GetInt(ZDOVars.s_queued, 0) <= __state || !SenderWears(sender)) return;
                    // Example: a count of 9 plus one queued ore makes n 10, so one extra is owed
                    // and the count starts again at 0.
                    int n = z.GetInt(CountKey, 0) + 1;
                    if (n >= 10)
                    {
                        n -= 10;
                        z.Set(PendingKey, z.GetInt(PendingKey, 0) + 1);
                        // Only one name is kept. All pending extras are paid out on ores of the
                        // name stored last.
                        z.Set(OreKey, name);
                    }
                    z.Set(CountKey, n);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            [HarmonyPatch(typeof(Smelter), "QueueProcessed")][HarmonyPostfix]
            private static void Processed(Smelter __instance, string ore)
            {
                try
                {
                    var z = View != null ? View(__instance) : null;
                    // Only the owner pays out, and only when the game's Spawn method was found.
                    if (z == null || !z.IsValid() || !z.IsOwner() || KsEffectsCrafting.SmelterSpawn == null) return;
                    var zd = z.GetZDO();
                    int pending = zd.GetInt(PendingKey, 0);
                    // Pays one owed extra per processed ore whose name matches, passing that name
                    // and a stack of 1 to the game's Spawn.
                    if (pending <= 0 || zd.GetString(OreKey, "") != ore) return;
                    zd.Set(PendingKey, pending - 1);
                    KsEffectsCrafting.SmelterSpawn.Invoke(__instance, new object[] { ore, 1 });
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ------------------------------------------------------------ grinding wheel and extractor

        // The item picked for Extractor, and when the pick stops counting.
        private static ItemDrop.ItemData extractSource;
        /// <summary>
        /// Time.time after which the tick drops the pick. It is set MenderPeriod seconds (60) after
        /// picking.
        /// </summary>
        private static float extractUntil;

        // Alt + right-click at a station: Grinding Wheel breaks an item down for three quarters of
        // its cost, rounded down.
        // Extractor: first Alt + right-click an upgraded item; the next Alt + right-click on an item
        // of the same kind moves its upgrade levels onto that one. Alt + right-clicking the picked
        // item again clears the pick, or breaks it down under Grinding Wheel.
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class AltClickPatch
        {
            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
            {
                try
                {
                    var p = Player.m_localPlayer;
                    // Acts only with Alt held and Ctrl and Shift released, on the local player's
                    // own grid, at a station, with one of the two keepsakes. Any case that returns
                    // true leaves the game's right-click to run.
                    if (p == null || item == null || grid == null || !Keepsakes.Any) return true;
                    if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) return true;
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                        || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return true;
                    if (grid.GetInventory() != p.GetInventory()) return true;
                    bool can = Keepsakes.Has("RS_Ks_GrindingWheel");
                    bool ext = Keepsakes.Has("RS_Ks_DvergrExtractor");
                    if (!can && !ext) return true;
                    var st = p.GetCurrentCraftingStation();
                    if (st == null) return true;
                    // Stackable items are refused here, because only single crafted items carry a
                    // cost record.
                    if (item.m_shared.m_maxStackSize > 1)
                    {
                        KsEffectsCrafting.Msg("Only single crafted items can be used here");
                        return false;
                    }
                    var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
                    var src = KsEffectsCrafting.ExtractSource();
                    // With a live pick, clicking the same instance clears it, and breaks it down
                    // when Grinding Wheel is also held. Any other item becomes the target of the
                    // move.
                    if (ext && src != null)
                    {
                        if (ReferenceEquals(item, src))
                        {
                            extractSource = null;
                            if (can) KsEffectsCrafting.Salvage(p, st, item, recipe);
                            else KsEffectsCrafting.Msg("Upgrade pick cleared");
                            return false;
                        }
                        KsEffectsCrafting.Move(p, st, src, item);
                        return false;
                    }
                    // An item can be picked only above level 1 and only if its kind has levels.
                    // The station must also make or repair its recipe.
                    if (ext && item.m_quality > 1 && item.m_shared.m_maxQuality > 1)
                    {
                        if (!KsEffectsCrafting.StationMakes(st, recipe))
                        {
                            KsEffectsCrafting.Msg("This station can't work on that item");
                            return false;
                        }
                        extractSource = item;
                        extractUntil = Time.time + KsEffectsCrafting.MenderPeriod;
                        KsEffectsCrafting.Msg(can
                            ? "Pick the item to receive its upgrades (Alt + right-click this one again to break it down)"
                            : "Pick the item to receive its upgrades");
                        return false;
                    }
                    // Everything else is broken down under Grinding Wheel. Without Grinding Wheel
                    // a message explains why nothing happened.
                    if (can) KsEffectsCrafting.Salvage(p, st, item, recipe);
                    else KsEffectsCrafting.Msg(item.m_quality > 1
                        ? "This station can't work on that item"
                        : "That item has no upgrade levels to move");
                    return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }
        }

        // The salvage itself: removes the item and gives back three quarters of its cost.
        private static void Salvage(Player p, CraftingStation st, ItemDrop.ItemData item,
            Recipe recipe)
        {
            // The station must make or repair the item's recipe, so items without a recipe cannot
            // be broken down.
            if (recipe == null || !StationMakes(st, recipe))
            { Msg("This station can't break that down"); return; }
            var cost = CostOf(item);
            var back = new Dictionary<string, int>();
            var sb = new StringBuilder();
            foreach (var kv in cost)
            {
                // Example: a bill of Wood:7,Iron:3 returns 5 Wood and 2 Iron. A count of 1 rounds
                // to 0 and returns nothing.
                int n = Mathf.FloorToInt(kv.Value * 0.75f);
                if (n > 0) back[kv.Key] = n;
            }
            var inv = p.GetInventory();
            // The item is unequipped and removed before the materials are given, so its slot is
            // free for them.
            if (item.m_equipped) p.UnequipItem(item, false);
            inv.RemoveItem(item);
            foreach (var kv in back)
            {
                // Bill keys are prefab names, so unknown ones are skipped. The message names the
                // rest by their localized display name.
                var prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                if (prefab == null) continue;
                GiveOrDrop(p, prefab, kv.Value);
                var d = prefab.GetComponent<ItemDrop>();
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(kv.Value).Append(' ').Append(d != null ? Loc(d.m_itemData.m_shared.m_name) : kv.Key);
            }
            st.m_repairItemDoneEffects.Create(st.transform.position, Quaternion.identity);
            Msg(sb.Length > 0 ? $"Broke down {Loc(item.m_shared.m_name)}: {sb}"
                              : $"Broke down {Loc(item.m_shared.m_name)}: nothing came back");
        }

        // Same kind: the same item type, and for weapons and tools also the same skill.
        private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // An item never matches itself. Other items must share a type, and weapons and tools
            // must also share a skill, so two one-handed weapons with different skills do not
            // match.
            if (a == null || b == null || ReferenceEquals(a, b)) return false;
            if (a.m_shared.m_itemType != b.m_shared.m_itemType) return false;
            return (!IsWeapon(a.m_shared) && a.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool)
                || a.m_shared.m_skillType == b.m_shared.m_skillType;
        }

        // The move: as many of the source's upgrade levels as fit go to the target. Both keep
        // their durability percentage, and both get a cost record if they had none.
        private static void Move(Player p, CraftingStation st, ItemDrop.ItemData src,
            ItemDrop.ItemData dst)
        {
            if (!SameKind(src, dst))
            { Msg("Pick an item of the same kind"); return; }
            // The target's recipe decides whether this station may work on it.
            if (!StationMakes(st, ObjectDB.instance.GetRecipe(dst)))
            { Msg("This station can't work on that item"); return; }
            // Example: source at level 4, target at 2 with a cap of 4. Want is 3 and room is 2, so
            // 2 levels move: the source ends at 2 and the target at 4.
            int want = src.m_quality - 1;
            int room = OrigMax(dst.m_shared) - dst.m_quality;
            int n = Mathf.Min(want, room);
            if (n <= 0) { Msg(Loc(dst.m_shared.m_name) + " is already at its highest level"); return; }
            // Records are written before the levels change, so CostOf values an item without a
            // record at its old level.
            if (!src.m_customData.ContainsKey(CostKey)) src.m_customData[CostKey] = FormatCost(CostOf(src));
            if (!dst.m_customData.ContainsKey(CostKey)) dst.m_customData[CostKey] = FormatCost(CostOf(dst));
            // Percentages are read before the change and reapplied after, since the maximum
            // durability depends on level.
            float exact = src.GetDurabilityPercentage();
            float keep = dst.GetDurabilityPercentage();
            src.m_quality -= n;
            dst.m_quality += n;
            src.m_durability = src.GetMaxDurability() * exact;
            dst.m_durability = dst.GetMaxDurability() * keep;
            extractSource = null;
            st.m_craftItemDoneEffects.Create(p.transform.position, Quaternion.identity);
            Msg($"Moved {n} upgrade level{(n == 1 ? "" : "s")} onto {Loc(dst.m_shared.m_name)}");
            // The weight is recounted because an item's weight can depend on its level.
            if (InventoryUpdateWeight != null)
                InventoryUpdateWeight.Invoke(p.GetInventory(), null);
        }

        // ------------------------------------------------------------ helpers

        private static string Loc(string s) => Localization.instance != null ? Localization.instance.Localize(s) : s;
        /// <summary>
        /// Every message goes to the centre of the local player's screen, and nothing is shown
        /// without a local player.
        /// </summary>
        private static void Msg(string text) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);

        // Recording the cost on the items. "First:3,Second:1" both ways.
        public static Dictionary<string, int> ParseCost(string s)
        {
            // Splits on commas and on the last colon, so a name that contains ':' still parses.
            // Parts with no name, a non-number, or a count of 0 or less are dropped, and repeated
            // names add up. For example, "Wood:3,Iron:x,Wood:2" gives Wood 5.
            var d = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (var part in s.Split(','))
            {
                int c = part.LastIndexOf(':');
                if (c > 0 && int.TryParse(part.Substring(c + 1),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0)
                    Add(d, part.Substring(0, c), n);
            }
            return d;
        }
        public static string FormatCost(Dictionary<string, int> d)
        {
            // Zero and negative counts are left out, and numbers use the invariant culture so
            // ParseCost reads them back. An empty dictionary gives "", the same value an Echo
            // stores.
            var sb = new StringBuilder();
            foreach (var kv in d)
                if (kv.Value > 0)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(kv.Key).Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
                }
            return sb.ToString();
        }
        private static void Add(Dictionary<string, int> d, string k, int n)
        {
            // A missing key reads as 0, so the first Add simply sets the value.
            d.TryGetValue(k, out int c);
            d[k] = c + n;
        }

        // Weapons, shields included.
        private static bool IsWeapon(ItemDrop.ItemData.SharedData s)
        {
            var t = s.m_itemType;
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || t == ItemDrop.ItemData.ItemType.Bow
                || t == ItemDrop.ItemData.ItemType.Shield
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        private static bool IsArmor(ItemDrop.ItemData.SharedData s)
        {
            var t = s.m_itemType;
            // Shield is not armour.
            return t == ItemDrop.ItemData.ItemType.Helmet
                || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs
                || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Matches by station name against either the recipe's crafting station or its repair
        /// station. A null station or recipe never matches.
        /// </summary>
        private static bool StationMakes(CraftingStation st, Recipe r)
            => st != null && r != null
                && ((r.m_craftingStation != null && r.m_craftingStation.m_name == st.m_name)
                    || (r.m_repairStation != null && r.m_repairStation.m_name == st.m_name));

        // The item's own cap before a Black Forge raise.
        public static int OrigMax(ItemDrop.ItemData.SharedData s)
            => s == null ? 1 : raised.TryGetValue(s, out var b) ? b : s.m_maxQuality;

        // Metals for Iron Scrap: ores, scraps and metals by name, plus what the smelter and
        // blast furnace convert from and to. Cached once ObjectDB and ZNetScene are there.
        private static HashSet<string> Metals()
        {
            // Only a non-empty set counts as cached, and the set is stored only once both
            // databases exist, so a call made before loading is tried again later. The entries are
            // display names, matching the weight patch's lookup.
            if (metals != null && metals.Count > 0) return metals;
            var set = new HashSet<string>();
            foreach (var n in new[] {
                    "CopperOre", "TinOre", "IronOre", "IronScrap", "SilverOre", "BlackMetalScrap",
                    "FlametalOre", "FlametalOreNew", "CopperScrap", "BronzeScrap",
                    "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew" })
            {
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(n) : null;
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null) set.Add(drop.m_itemData.m_shared.m_name);
            }
            // Adds every input and output of the two smelter prefabs' conversions, so metals that
            // are not in the fixed name list are still caught.
            foreach (var n in new[] { "smelter", "blastfurnace" })
            {
                var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(n) : null;
                var s = go != null ? go.GetComponent<Smelter>() : null;
                if (s == null) continue;
                foreach (var c in s.m_conversion)
                {
                    if (c?.m_from != null) set.Add(c.m_from.m_itemData.m_shared.m_name);
                    if (c?.m_to != null) set.Add(c.m_to.m_itemData.m_shared.m_name);
                }
            }
            if (ObjectDB.instance != null && ZNetScene.instance != null) metals = set;
            return set;
        }

        /// <summary>
        /// Stable hashes of prefab names, compared against the ZDO prefab hash that PrefabOf
        /// returns.
        /// </summary>
        private static readonly int HSmelter = "smelter".GetStableHashCode();
        private static readonly int HBlast = "blastfurnace".GetStableHashCode();
        private static readonly int HKiln = "charcoal_kiln".GetStableHashCode();
        private static readonly int HSpin = "piece_spinningwheel".GetStableHashCode();
        private static readonly int HMill = "windmill".GetStableHashCode();

        // Give, or drop at the player's feet what does not fit, a stack at a time.
        private static void GiveOrDrop(Player p, GameObject prefab, int amount)
        {
            // Splits the amount into stacks no larger than the prefab's maximum stack size. For
            // example, 120 with a stack size of 50 is handled as 50, 50 and 20. Each stack that
            // AddItem refuses is spawned whole just above the player.
            if (p == null || prefab == null || amount <= 0) return;
            var drop = prefab.GetComponent<ItemDrop>();
            int max = drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
            while (amount > 0)
            {
                int n = Mathf.Min(amount, max);
                amount -= n;
                if (!p.GetInventory().AddItem(prefab, n))
                {
                    var d = UnityEngine.Object.Instantiate(prefab, p.transform.position + Vector3.up,
                        Quaternion.identity).GetComponent<ItemDrop>();
                    if (d != null) d.SetStack(n);
                }
            }
        }

        /// <summary>
        /// Reflection handles to private game fields and methods, resolved once when the class
        /// loads. The uses above test them for null before calling them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView =
            RhSafe.FieldRef<Smelter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            RhSafe.FieldRef<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem =
            RhSafe.FieldRef<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        private static readonly MethodInfo CanRepairMethod =
            AccessTools.Method(typeof(InventoryGui), "CanRepair");
        private static readonly MethodInfo SmelterSpawn =
            AccessTools.Method(typeof(Smelter), "Spawn");
        private static readonly MethodInfo InventoryUpdateWeight =
            AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");
        /// <summary>
        /// Returns the prefab hash from the smelter's ZDO, or 0 when there is no valid view.
        /// </summary>
        private static int PrefabOf(Smelter s)
        {
            var z = SmelterView != null ? SmelterView(s) : null;
            var zd = z != null && z.IsValid() ? z.GetZDO() : null;
            return zd != null ? zd.GetPrefab() : 0;
        }
        // Extractor's pick, while it is still in the local player's inventory.
        private static ItemDrop.ItemData ExtractSource()
        {
            // A pick that has left the inventory reads as no pick, although the field itself is
            // cleared only by the tick or by a click.
            var p = Player.m_localPlayer;
            return extractSource != null && p != null
                && p.GetInventory().ContainsItem(extractSource)
                    ? extractSource : null;
        }
    }
}
