/*
 * Harmony patches that pay craft runes for the local player's crafting, building, cooking,
 * harvesting, gathering, fishing, treasure, hunting, smelting and map exploring, and apply
 * craft-skill bonuses: material refunds, double cooking, longer food, faster crafting, luck on
 * drop tables and extra harvests. The context classes PickContext and GatherContext record what is
 * being picked, caught or hit in a prefix and clear it in a finalizer, so the IncrementStat
 * postfix that runs inside that call can scale its payout. Every rune payout goes through
 * CraftEarn, which passes it through KsEffectsLuck.Pay before SoulsData.AddCraftRunes. Most
 * patches return early unless SoulsData.Ensure() succeeds.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static RuneheimCore.RhSettings;

namespace IxleVik
{
    // Earn runes on every hand activity
    [HarmonyPatch(typeof(PlayerProfile), "IncrementStat")]
    static class ActivityPatch
    {
        /// <summary>
        /// Runs after every stat increment; the stat type chooses the configured rune rate and the
        /// value used to scale it, and some cases also roll a skill bonus.
        /// </summary>
        static void Postfix(PlayerStatType stat, float amount, bool cheated)
        {
            if (cheated || amount <= 0f) return; // cheat recipe/placement: no free runes
            Player p = Player.m_localPlayer;
            if (p == null || !SoulsData.Ensure()) return;
            try
            {
                // Example: an amount of 0.4 rounds to 0 and is lifted to 1, while 2.6 becomes 3,
                // so every positive increment counts at least once.
                int n = Mathf.Max(1, Mathf.RoundToInt(amount)); // stats accumulate fractionally
                // Skill values handed to CraftSkills, which turns them into chances and
                // multipliers.
                int[] v = SoulsData.CraftValues;
                switch (stat)
                {
                    case PlayerStatType.ItemCraft:
                    case PlayerStatType.BowCraft:
                    case PlayerStatType.SwordsCraft:
                    case PlayerStatType.AxeCraft:
                    case PlayerStatType.BluntCraft:
                    case PlayerStatType.PolearmCraft:
                    case PlayerStatType.SpearCraft:
                    case PlayerStatType.MaceCraft:
                    case PlayerStatType.KnifeCraft:
                        // CurrentRecipe is null when no inventory GUI exists, so the scaling then
                        // gets null resources.
                        CraftEarn.Give(MaterialValue.ScaleByMaterials(Plugin.EarnCraft.Value * n, CurrentRecipe()?.m_resources));
                        // A crafting refund returns each requirement's m_amount, since the upgrade
                        // flag is false.
                        Refund(p, CurrentRecipe(), n, false, CraftSkills.CraftRefund(v));
                        break;
                    case PlayerStatType.Upgrades:
                        // An upgrade refund returns m_amountPerLevel instead of m_amount.
                        CraftEarn.Give(MaterialValue.ScaleByMaterials(Plugin.EarnUpgrade.Value * n, CurrentRecipe()?.m_resources));
                        Refund(p, CurrentRecipe(), n, true, CraftSkills.CraftRefund(v));
                        break;
                    case PlayerStatType.Cooking:
                        Recipe r = CurrentRecipe();
                        CraftEarn.Give(MaterialValue.ScaleByFood(Plugin.EarnCook.Value * n, r?.m_item));
                        // A successful double cook adds recipe amount times n, e.g. a recipe
                        // making 2 with n = 1 gives 2 more.
                        if (r != null && r.m_item != null && UnityEngine.Random.value < CraftSkills.DoubleCook(v))
                        {
                            Give(p, r.m_item.gameObject, r.m_amount * n);
                            p.Message(MessageHud.MessageType.TopLeft, "Cooked double!");
                        }
                        break;
                    case PlayerStatType.Builds:
                        // Builds use the piece selected for placing; its refund is not multiplied
                        // by n.
                        Piece pc = p.GetSelectedPiece();
                        CraftEarn.Give(MaterialValue.ScaleByMaterials(Plugin.EarnBuild.Value * n, pc?.m_resources));
                        if (pc != null) Refund(p, pc.m_resources, CraftSkills.BuildRefund(v));
                        break;
                    case PlayerStatType.BeesHarvested:
                    case PlayerStatType.SapHarvested:
                    case PlayerStatType.BerriesHarvested:
                    case PlayerStatType.TurnipsHarvested:
                    case PlayerStatType.DefaultHarvested:
                    case PlayerStatType.SeedsHarvested:
                        // PickContext.Item is only set while Pickable.Interact runs, and is null
                        // otherwise.
                        CraftEarn.Give(MaterialValue.ScaleByCrop(Plugin.EarnHarvest.Value * n, PickContext.Item, p.transform.position));
                        break;
                    case PlayerStatType.TreeChops:
                    case PlayerStatType.LogChops:
                    case PlayerStatType.MineHits:
                        // Single hits and finished trees, logs or rocks below use separate rates
                        // but the same tier scaling.
                        CraftEarn.Give(GatherContext.Scale(Plugin.EarnGatherHit.Value * n));
                        break;
                    case PlayerStatType.Tree:
                    case PlayerStatType.Logs:
                    case PlayerStatType.Mines:
                        CraftEarn.Give(GatherContext.Scale(Plugin.EarnGatherDone.Value * n));
                        break;
                    case PlayerStatType.Fish:
                        // PickContext.Fish is only set while FishingFloat.Catch runs.
                        CraftEarn.Give(MaterialValue.ScaleByFish(Plugin.EarnFish.Value * n, PickContext.Fish, p.transform.position));
                        break;
                    case PlayerStatType.TreasureFound:
                    case PlayerStatType.GoldFound:
                    case PlayerStatType.SilverFound:
                        CraftEarn.Give(MaterialValue.ScaleByTreasure(Plugin.EarnTreasure.Value * n, p.transform.position));
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Craft rune activity failed: " + e); }
        }

        /// <summary>
        /// Reads the GUI's private selected recipe; returns null when no InventoryGui instance
        /// exists.
        /// </summary>
        static Recipe CurrentRecipe()
        {
            return InventoryGui.instance != null ? CraftRecipe(InventoryGui.instance) : null;
        }

        /// <summary>
        /// Accessor to the private m_craftRecipe field, built once when the class is initialised.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = RhSafe.FieldRef<InventoryGui, Recipe>("m_craftRecipe");

        // item refund: each material may be saved, rolled once per unit made; one notification per activity
        static void Refund(Player p, Recipe recipe, int count, bool upgrade, float chance)
        {
            if (recipe == null || chance <= 0f) return;
            bool any = false;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Each requirement is rolled once; a hit returns its whole amount for all count
                // units.
                if (r.m_resItem == null || UnityEngine.Random.value >= chance) continue;
                // Example: a requirement of 3 with count 2 returns 6; for upgrades the per-level
                // amount is used.
                int back = (upgrade ? r.m_amountPerLevel : r.m_amount) * count;
                if (back > 0) { Give(p, r.m_resItem.gameObject, back); any = true; }
            }
            if (any) p.Message(MessageHud.MessageType.TopLeft, "Materials saved!");
        }

        /// <summary>
        /// Build refund: one roll per requirement, no count multiplier and no message.
        /// </summary>
        static void Refund(Player p, Piece.Requirement[] reqs, float chance)
        {
            if (reqs is null || chance <= 0f) return;
            foreach (Piece.Requirement r in reqs)
                if (r.m_resItem != null && r.m_amount > 0 && UnityEngine.Random.value < chance)
                    Give(p, r.m_resItem.gameObject, r.m_amount);
        }

        /// <summary>
        /// Used for refunds, double cooking and extra harvests.
        /// </summary>
        public static void Give(Player p, GameObject prefab, int amount)
        {
            if (prefab == null || amount <= 0) return;
            if (!p.GetInventory().AddItem(prefab, amount))
            {
                // When AddItem fails, the stack is spawned in the world one unit above the
                // player's position.
                ItemDrop drop = UnityEngine.Object.Instantiate(prefab, p.transform.position + Vector3.up,
                    Quaternion.identity).GetComponent<ItemDrop>();
                if (drop != null) drop.SetStack(amount); // full inventory: drop at the feet
            }
        }
    }

    // hunting runes: killing an animal pays by its health
    [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
    static class HuntingRunesPatch
    {
        /// <summary>
        /// Pays only for names Stats.IsAnimal accepts; e.g. health 200 at 0.05 per health gives 10
        /// runes, and never less than 1.
        /// </summary>
        static void Postfix(string enemyName)
        {
            try
            {
                if (!Stats.IsAnimal(enemyName)) return;
                CraftEarn.Give(Mathf.Max(1, Mathf.RoundToInt(KillLevels.Killed(enemyName).Health * Plugin.EarnHuntPerHealth.Value)));
            }
            catch (Exception e) { Plugin.Log.LogError("Hunting runes failed: " + e); }
        }
    }

    // cooking station runes: earned for every cooked (not overcooked) item, with a chance of a second one
    [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
    static class CookingStationPatch
    {
        /// <summary>
        /// Guards against recursion: the reflective SpawnItem call below re-enters this postfix,
        /// and the flag stops it paying again or rolling another double.
        /// </summary>
        static bool spawningExtra;

        static void Postfix(CookingStation __instance, string name, int slot, Vector3 userPoint, bool cheated)
        {
            if (spawningExtra | cheated || Player.m_localPlayer == null || !SoulsData.Ensure()) return;
            // Overcooked output pays nothing and cannot be doubled.
            if (__instance.m_overCookedItem != null && name == __instance.m_overCookedItem.name) return;
            try
            {
                // The food prefab is looked up by name for food scaling; it is null when ObjectDB
                // is not loaded.
                ItemDrop food = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() : null;
                CraftEarn.Give(MaterialValue.ScaleByFood(Plugin.EarnCook.Value, food));
                if (UnityEngine.Random.value >= CraftSkills.DoubleCook(SoulsData.CraftValues)) return;
                spawningExtra = true;
                // Invoking the patched method runs this postfix again, which returns at once
                // because spawningExtra is set; the finally clause clears the flag even if the
                // call throws.
                AccessTools.Method(typeof(CookingStation), "SpawnItem").Invoke(__instance, new object[] { name, slot, userPoint, cheated });
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Cooked double!");
            }
            catch (Exception e) { Plugin.Log.LogError("Cooking station bonus failed: " + e); }
            finally { spawningExtra = false; }
        }
    }

    // Extra food duration: the food just eaten gets its burn time lengthened by the food duration skill
    [HarmonyPatch(typeof(Player), "EatFood")]
    static class FoodDurationPatch
    {
        /// <summary>
        /// Only for the local player and only when eating succeeded.
        /// </summary>
        static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || item?.m_dropPrefab == null || !SoulsData.Ensure()) return;
            float bonus = CraftSkills.FoodDuration(SoulsData.CraftValues);
            if (bonus <= 0f) return;
            // Time is set from the item's base burn time, so eating again does not compound: e.g.
            // 1800 with a 0.25 bonus gives 2250.
            foreach (Player.Food f in __instance.GetFoods())
                if (f.m_name == item.m_dropPrefab.name) f.m_time = item.m_shared.m_foodBurnTime * (1f + bonus);
        }
    }

    // craft speed skill: shorten the inventory's craft durations from their original values
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    static class CraftSpeedPatch
    {
        /// <summary>
        /// Accessor to the private multi-craft duration.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, float> Multi = RhSafe.FieldRef<InventoryGui, float>("m_multiCraftDuration");
        /// <summary>
        /// -1 marks "not captured yet"; the first Update stores the original durations so later
        /// frames scale from them rather than from already-shortened values.
        /// </summary>
        static float baseSingle = -1f, baseMulti = -1f;
        static void Postfix(InventoryGui __instance)
        {
            if (!SoulsData.Ensure()) return;
            if (baseSingle < 0f) { baseSingle = __instance.m_craftDuration; baseMulti = Multi(__instance); }
            // Example: a craft speed of 0.3 gives a factor of 0.7, so a 2-second craft takes 1.4.
            float f = 1f - CraftSkills.CraftSpeed(SoulsData.CraftValues);
            __instance.m_craftDuration = baseSingle * f;
            Multi(__instance) = baseMulti * f;
        }
    }

    // Earn runes for exploring: every so many map pixels uncovered during an explore pass give a rune
    [HarmonyPatch]
    static class ExplorePatch
    {
        /// <summary>
        /// True only between the prefix and postfix of Explore(Vector3, float), so per-pixel
        /// reveals outside that pass are not counted.
        /// </summary>
        static bool travelling;
        /// <summary>
        /// Counter carries over between passes until it reaches the configured threshold.
        /// </summary>
        static int pixels;

        [HarmonyPatch(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) })]
        [HarmonyPrefix]
        static void Start() { travelling = true; }

        [HarmonyPatch(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) })]
        [HarmonyPostfix]
        static void Stop() => travelling = false;

        [HarmonyPatch(typeof(Minimap), "Explore", new Type[] { typeof(int), typeof(int) })]
        [HarmonyPostfix]
        static void Pixel(bool __result)
        {
            if (!travelling || !__result) return;
            // Only calls returning true count; with a threshold of 100 the 100th such pixel pays
            // and the counter restarts.
            if (++pixels < Plugin.ExplorePixelsPerRune.Value) return;
            pixels = 0;
            CraftEarn.GiveExplore();
        }
    }

    // Luck in drop tables: every drop the table rolled may be doubled (objects) or get one more in its
    // stack (items), each rolled with the luck skill's chance
    [HarmonyPatch]
    static class LuckDropTablePatch
    {
        /// <summary>
        /// Patches the parameterless GetDropList overload.
        /// </summary>
        [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { })]
        [HarmonyPostfix]
        static void Objects(ref List<GameObject> __result)
        {
            float f = LuckNow();
            if (f <= 0f || __result is null) return;
            // The count is captured before adding, so appended copies are not rolled again and
            // each list at most doubles.
            for (int n = __result.Count, i = 0; i < n; i++)
                if (UnityEngine.Random.value < f) __result.Add(__result[i]);
        }

        [HarmonyPatch(typeof(DropTable), "GetDropListItems")]
        [HarmonyPostfix]
        static void Items(List<ItemDrop.ItemData> __result)
        {
            float f = LuckNow();
            if (f <= 0f || __result is null) return;
            foreach (ItemDrop.ItemData d in __result)
                if (d is not null && UnityEngine.Random.value < f) d.m_stack++;
        }

        static float LuckNow()
        {
            // Luck is 0 when there is no local player or the data is unavailable, which turns both
            // patches off.
            return Player.m_localPlayer != null && SoulsData.Ensure() ? CraftSkills.Luck(SoulsData.CraftValues) : 0f;
        }
    }

    // the craft rune earns
    static class CraftEarn
    {
        // fractional explore earnings carried over to the next call
        static float exploreCarry;

        /// <summary>
        /// Any request below one, including zero or negative values, still pays one rune.
        /// </summary>
        public static void Give(long runes)
        {
            SoulsData.AddCraftRunes(KsEffectsLuck.Pay(Math.Max(1, runes), true));
        }

        // one explore step, scaled by the distance mult at the player's position; whole runes are paid
        // out and the remainder is carried
        public static void GiveExplore()
        {
            Player p = Player.m_localPlayer;
            // Example: a multiplier of 0.4 pays nothing for two calls, then on the third the carry
            // reaches 1.2, pays 1 and keeps 0.2.
            exploreCarry += (p != null ? MaterialValue.DistanceMult(p.transform.position) : 1f);
            int whole = Mathf.FloorToInt(exploreCarry);
            if (whole <= 0) return;
            exploreCarry -= whole;
            SoulsData.AddCraftRunes(KsEffectsLuck.Pay(whole, true));
        }
    }

    // what the player just picked or caught, for the item and fish bonuses
    static class PickContext
    {
        /// <summary>
        /// Set by the prefixes below and cleared by the finalizers, which run even when the patched
        /// method throws, so an old name cannot scale a later stat.
        /// </summary>
        public static string Item, Fish;

        [HarmonyPatch(typeof(Pickable), "Interact")]
        static class PickPatch
        {
            static void Prefix(Pickable __instance) { Item = __instance.m_itemPrefab != null ? __instance.m_itemPrefab.name : null; }
            static void Finalizer() => Item = null;
        }

        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        static class FishPatch
        {
            static void Prefix(Fish fish) { Fish = fish != null ? Utils.GetPrefabName(fish.gameObject) : null; }
            static void Finalizer() => Fish = null;
        }
    }

    // smelting runes: earned when something is smelted, scaled by the material it makes
    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    static class SmeltPatch
    {
        /// <summary>
        /// Reflection handle to the game's private FindCookableItem, used when no item is passed.
        /// </summary>
        static readonly System.Reflection.MethodInfo FindCookable =
            AccessTools.Method(typeof(Smelter), "FindCookableItem");

        // the item argument may be null (the game then searches the user's inventory), so the smelted
        // item is looked up the same way
        static void Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            // __state passes the smelted item from prefix to postfix.
            __state = item;
            try
            {
                if (__state is null && user != null)
                    __state = FindCookable.Invoke(__instance, new object[] { user.GetInventory() }) as ItemDrop.ItemData;
            }
            catch { __state = null; } // don't disturb the game's own OnAddOre
        }

        static void Postfix(Smelter __instance, Humanoid user, bool __result, ItemDrop.ItemData __state)
        {
            // Pays only for a successful, non-cheated add by the local player.
            if (!__result || __state is null || __state.m_cheated || user != Player.m_localPlayer || !SoulsData.Ensure()) return;
            try
            {
                string from = __state.m_dropPrefab != null ? __state.m_dropPrefab.name : null;
                string to = null;
                // Finds the conversion whose input matches the added item so the tier comes from
                // the output; without a match, the input's own name is used.
                foreach (Smelter.ItemConversion c in __instance.m_conversion)
                    if (c is not null && c.m_from != null && c.m_from.gameObject.name == from) { to = c.m_to != null ? c.m_to.gameObject.name : null; break; }
                int tier = MaterialValue.Tier(to ?? from);
                // Example: a base of 10, a tier rate of 0.5 and tier 2 give 10 × 2 = 20 runes.
                CraftEarn.Give(Mathf.Max(1, Mathf.RoundToInt(Plugin.EarnSmelt.Value * (1f + Plugin.EarnMaterialTier.Value * tier))));
            }
            catch (Exception e) { Plugin.Log.LogError("Smelting runes failed: " + e); }
        }
    }

    // gathering runes: the tier of what is being hit right now (-1 when nothing is)
    static class GatherContext
    {
        public static int Tier = -1;
        /// <summary>
        /// Example: 4 runes, a tier rate of 0.25 and tier 2 give 4 × 1.5 = 6; with Tier -1 runes
        /// pass through unchanged.
        /// </summary>
        public static long Scale(long runes) { return Tier >= 0 ? Mathf.Max(1, Mathf.RoundToInt(runes * (1f + Plugin.EarnGatherTier.Value * Tier))) : runes; }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        static class TreePatch
        {
            /// <summary>
            /// The tool tier the target needs stands for its tier while its damage RPC runs.
            /// </summary>
            static void Prefix(TreeBase __instance) { Tier = __instance.m_minToolTier; }
            static void Finalizer() => Tier = -1;
        }

        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        static class LogPatch
        {
            static void Prefix(TreeLog __instance) { Tier = __instance.m_minToolTier; }
            static void Finalizer() => Tier = -1;
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        static class RockPatch
        {
            static void Prefix(MineRock __instance) { Tier = __instance.m_minToolTier; }
            static void Finalizer() => Tier = -1;
        }

        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        static class Rock5Patch
        {
            static void Prefix(MineRock5 __instance) { Tier = __instance.m_minToolTier; }
            static void Finalizer() => Tier = -1;
        }
    }

    // the extra harvest skill: a crop the local player just picked may give one more
    [HarmonyPatch(typeof(Pickable), "Interact")]
    static class HarvestPatch
    {
        /// <summary>
        /// Accessor to the private flag that marks a pickable as already picked.
        /// </summary>
        static readonly AccessTools.FieldRef<Pickable, bool> PickedLocal = RhSafe.FieldRef<Pickable, bool>("m_pickedLocal");

        /// <summary>
        /// Remembers whether it was picked before Interact, so the postfix only acts when this call
        /// picked it.
        /// </summary>
        static void Prefix(Pickable __instance, out bool __state) { __state = PickedLocal(__instance); }
        static void Postfix(Pickable __instance, Humanoid character, bool __state)
        {
            if (__state || !PickedLocal(__instance) || character != Player.m_localPlayer || !SoulsData.Ensure()) return;
            PlayerStatType sk = __instance.m_harvestStat;
            // Bee and sap harvests are excluded from the extra harvest.
            if (sk != PlayerStatType.BerriesHarvested && sk != PlayerStatType.TurnipsHarvested
                    && sk != PlayerStatType.DefaultHarvested && sk != PlayerStatType.SeedsHarvested) return;
            if (__instance.m_itemPrefab == null) return;
            if (UnityEngine.Random.value < CraftSkills.ExtraHarvest(SoulsData.CraftValues)) ActivityPatch.Give(Player.m_localPlayer, __instance.m_itemPrefab, 1);
        }
    }
}
