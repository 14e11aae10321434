using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // ============================================================
    //  Keepsake effects: luck. Fishing, trade, treasure, spawns, weather, close calls and the
    //  day's blessings. All hooks act for the local player.

    public static class KsEffectsLuck
    {
        // ---------- Fishing Bait, Perch, Pike ----------
        /// <summary>
        /// A fish nibbles once a second and bites by its hook chance, so it bites after 1/chance
        /// nibbles on average: dividing the chance by 0.75 makes that wait 25% shorter.
        /// </summary>
        const float BaitWait = 0.75f;
        /// <summary>Rare fish: those MaterialValue ranks at tier 2 or more (not perch or pike).</summary>
        const int RareFishTier = 2;
        // ---------- Silver Necklace, Haldor's Map ----------
        const float NecklaceRange = 25f, MapRange = 300f;
        const string TreasurePrefab = "TreasureChest_meadows_buried";
        static readonly string[] Gems = { "Amber", "AmberPearl", "Ruby" };
        /// <summary>A rare material of each biome, by MaterialValue's tiers: Meadows to Ashlands.</summary>
        static readonly string[] Rare = { "HardAntler", "SurtlingCore", "WitheredBone", "DragonTear", "BlackMetalScrap", "BlackCore", "MoltenCore" };
        // ---------- Thistle, Greyling ----------
        /// <summary>How near a spawn point a wearer stands for the spawn to be around them.</summary>
        const float Around = 100f;
        // ---------- Seagull Feather ----------
        const double WindCooldown = 600.0;
        static Ship windShip;
        static Vector3 windDir;
        // ---------- Thunderstone ----------
        static readonly string[] Storms = { "ThunderStorm", "Mistlands_thunder", "Misty", "DeepForest Mist" };
        // ---------- the day's blessings ----------
        static readonly string[] Loki = { "+25% damage", "25% less damage taken", "+25% move speed", "double stamina and eitr regen" };
        static readonly string[] Bed = { "+10% carry weight", "+10% move speed", "+10% craft rune gain" };
        static float bedCarry;
        static bool spared;
        static float nextTick;
        static readonly Dictionary<Beacon, Minimap.PinData> treasurePins = new Dictionary<Beacon, Minimap.PinData>();
        static readonly AccessTools.FieldRef<List<Beacon>> Beacons = RhSafe.StaticFieldRef<List<Beacon>>(typeof(Beacon), "m_instances");

        static void Init()
        {
            // Fuling Totem: today's craft skill counts 5 levels higher. The totem's own unlock
            // reads the stored Luck level, so the bonus never unlocks the totem itself.
            Keepsakes.LevelBonus = s => Today(Keepsakes.FulingTotem) == (int)s && !CombatOnly.Active
                && SoulsData.CraftValues[(int)CraftSkill.Luck] >= Keepsakes.Find(Keepsakes.FulingTotem).Level && Slotted(Keepsakes.FulingTotem) ? 5 : 0;
        }

        static bool Slotted(string id)
        {
            for (int s = 0; s < Keepsakes.MaxSlots; s++) if (Keepsakes.InSlot(s) == id) return true;
            return false;
        }

        /// <summary>The blessing a keepsake rolled today, kept as "day|roll"; -1 before its roll.</summary>
        static int Today(string id)
        {
            string s = KeepsakeStatus.GetString(id), day = KeepsakeStatus.Day + "|";
            return s.StartsWith(day) && int.TryParse(s.Substring(day.Length), out int r) ? r : -1;
        }

        /// <summary>Rolls one of the keepsake's blessings for the day, once a day, and says which.</summary>
        static void Roll(string id, string[] blessings, string text)
        {
            if (Today(id) >= 0) return;
            int r = UnityEngine.Random.Range(0, blessings.Length);
            KeepsakeStatus.SetString(id, KeepsakeStatus.Day + "|" + r);
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Keepsakes.Find(id).Name + ": " + string.Format(text, blessings[r]));
        }

        static bool Blessed(string id, int blessing) => Keepsakes.Has(id) && Today(id) == blessing;

        static bool IsLocal(Character c) => c != null && c == Player.m_localPlayer;

        /// <summary>
        /// What the mod pays in runes or craft runes: with the Wooden Bed's craft rune blessing 10%
        /// more (fractions carried over), then Odin's Eye's 5% chance of x5, 1% of x25, 0.1% of x100.
        /// </summary>
        internal static long Pay(long amount, bool craft)
        {
            try
            {
                if (craft && Blessed(Keepsakes.WoodenBed, 2))
                {
                    bedCarry += amount * 0.1f;
                    long extra = (long)bedCarry;
                    bedCarry -= extra;
                    amount += extra;
                }
                if (!Keepsakes.Has(Keepsakes.OdinsEye)) return amount;
                float r = UnityEngine.Random.value;
                int mult = r < 0.001f ? 100 : r < 0.011f ? 25 : r < 0.061f ? 5 : 1;
                if (mult > 1) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Odin's Eye: x" + mult + "!");
                return amount * mult;
            }
            catch (Exception e) { RhSafe.Swallowed(e); return amount; }
        }

        /// <summary>Silver Necklace: pins the buried treasure within 25 m, while it is.</summary>
        static void NecklaceTick(Player p)
        {
            bool on = Keepsakes.Has(Keepsakes.SilverNecklace) && Minimap.instance != null;
            Vector3 me = p.transform.position;
            foreach (Beacon b in Beacons())
                if (on && !treasurePins.ContainsKey(b) && Vector3.Distance(b.transform.position, me) <= NecklaceRange)
                    treasurePins[b] = Minimap.instance.AddPin(b.transform.position, Minimap.PinType.Icon3, "Treasure", false, false);
            foreach (var kv in new List<KeyValuePair<Beacon, Minimap.PinData>>(treasurePins))
                if (!on || kv.Key == null || Vector3.Distance(kv.Key.transform.position, me) > NecklaceRange)
                {
                    Minimap.instance?.RemovePin(kv.Value);
                    treasurePins.Remove(kv.Key);
                }
        }

        /// <summary>
        /// Haldor's Map: the day's buried chest, somewhere within 300 m and pinned on the map. Your
        /// best biome is the highest tier of what you carry (crafted gear counts its materials').
        /// </summary>
        static void BuryTreasure(Player p)
        {
            KeepsakeStatus.UseToday(Keepsakes.HaldorsMap);
            Vector3 at = p.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(0f, MapRange);
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            Inventory chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(TreasurePrefab), at, Quaternion.identity).GetComponent<Container>().GetInventory();
            int tier = 0;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null) tier = Mathf.Max(tier, MaterialValue.Tier(item.m_dropPrefab.name));
            tier = Mathf.Min(tier, Rare.Length - 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), UnityEngine.Random.Range(20, 41) * (tier + 1));
            chest.AddItem(ObjectDB.instance.GetItemPrefab(Gems[UnityEngine.Random.Range(0, Gems.Length)]), UnityEngine.Random.Range(1, 3));
            chest.AddItem(ObjectDB.instance.GetItemPrefab(Rare[tier]), UnityEngine.Random.Range(1, 4));
            Minimap.instance?.AddPin(at, Minimap.PinType.Icon3, "Haldor's treasure", true, false);
            p.Message(MessageHud.MessageType.Center, "Haldor's Map: a treasure lies buried nearby, marked on your map");
        }

        // ---------- the hooks ----------------------------------

        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                try
                {
                    if (__instance != Player.m_localPlayer || CombatOnly.Active || Time.time < nextTick) return;
                    nextTick = Time.time + 1f;
                    if (Keepsakes.Has(Keepsakes.LokisDice)) Roll(Keepsakes.LokisDice, Loki, "{0} today");
                    if (Keepsakes.Has(Keepsakes.FulingTotem)) Roll(Keepsakes.FulingTotem, CraftSkills.Names, "{0} counts as 5 levels higher today");
                    if (Keepsakes.Has(Keepsakes.HaldorsMap) && KeepsakeStatus.ReadyToday(Keepsakes.HaldorsMap)) BuryTreasure(__instance);
                    NecklaceTick(__instance);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Fishing Bait, Perch ------------------------
        [HarmonyPatch(typeof(FishingFloat), "Nibble")]
        static class Bite
        {
            static void Prefix(Fish fish, out float __state)
            {
                __state = fish.m_baseHookChance;
                try
                {
                    if (Keepsakes.Has(Keepsakes.FishingBait)) fish.m_baseHookChance /= BaitWait;
                    if (Keepsakes.Has(Keepsakes.Perch) && MaterialValue.FishTiers.TryGetValue(Utils.GetPrefabName(fish.gameObject), out int tier)
                        && tier >= RareFishTier) fish.m_baseHookChance *= 3f;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            static void Postfix(Fish fish, float __state) => fish.m_baseHookChance = __state;
        }

        // ---------- Pike ---------------------------------------
        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        static class SecondFish
        {
            static void Postfix(Fish fish, Character owner)
            {
                try
                {
                    if (fish == null || !IsLocal(owner) || !Keepsakes.Has(Keepsakes.Pike) || UnityEngine.Random.value >= 0.2f) return;
                    ((Player)owner).GetInventory().AddItem(ZNetScene.instance.GetPrefab(Utils.GetPrefabName(fish.gameObject)), 1);
                    owner.Message(MessageHud.MessageType.TopLeft, "Pike: a second fish");
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Ruby ---------------------------------------
        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        static class Sell
        {
            static void Prefix(out int __state) => __state = Player.m_localPlayer?.GetInventory().CountItems("$item_coins") ?? 0;

            static void Postfix(int __state)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    int paid = p != null && Keepsakes.Has(Keepsakes.Ruby) ? p.GetInventory().CountItems("$item_coins") - __state : 0;
                    // A 20-coin ruby pays 23.
                    if (paid > 0) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), Mathf.RoundToInt(paid * 0.15f));
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Haldor's Coin ------------------------------
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        static class Buy
        {
            static void Prefix(Trader.TradeItem ___m_selectedItem, out int __state)
            {
                __state = ___m_selectedItem?.m_price ?? 0;
                // The price is 10% lower while the purchase runs: 150 coins become 135.
                if (___m_selectedItem != null && Keepsakes.Has(Keepsakes.HaldorsCoin)) ___m_selectedItem.m_price = Mathf.RoundToInt(__state * 0.9f);
            }

            static void Postfix(Trader.TradeItem ___m_selectedItem, int __state)
            {
                if (___m_selectedItem != null) ___m_selectedItem.m_price = __state;
            }
        }

        // ---------- Thistle, Greyling --------------------------
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        static class Spawns
        {
            static bool Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint, out float __state)
            {
                __state = critter.m_overrideLevelupChance;
                try
                {
                    // A quarter of the night's spawns around a Greyling wearer never come.
                    if (EnvMan.instance != null && EnvMan.instance.IsNight() && Keepsakes.AnyPlayerNear(spawnPoint, Around, Keepsakes.Greyling)
                        && UnityEngine.Random.value < 0.25f) return false;
                    // Each level up (a star) is 25% less likely around a Thistle wearer.
                    if (Keepsakes.AnyPlayerNear(spawnPoint, Around, Keepsakes.Thistle))
                        critter.m_overrideLevelupChance = SpawnSystem.GetLevelUpChance(critter) * 0.75f;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
                return true;
            }

            static void Postfix(SpawnSystem.SpawnData critter, float __state) => critter.m_overrideLevelupChance = __state;
        }

        // ---------- Raven Feather, Pukeberries, Loki's Dice ----
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPriority(Priority.Low)]
        static class Hits
        {
            // Low priority: the fall is cut by the fall damage setting and the Feather first.
            static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (hit == null) return;
                    Character from = hit.GetAttacker();
                    if (IsLocal(from) && !IsLocal(__instance) && Blessed(Keepsakes.LokisDice, 0)) hit.m_damage.Modify(1.25f);
                    if (!IsLocal(__instance)) return;
                    Player me = Player.m_localPlayer;
                    if (Blessed(Keepsakes.LokisDice, 1)) hit.m_damage.Modify(0.75f);
                    // The world's own damage has no one behind it; a fall is no danger of the world's.
                    if (from == null && hit.m_hitType != HitData.HitType.Fall && Keepsakes.Has(Keepsakes.Pukeberries) && UnityEngine.Random.value < 0.25f)
                        hit.m_damage.Modify(0f);
                    if (hit.m_hitType == HitData.HitType.Fall && hit.GetTotalDamage() >= me.GetHealth() && Keepsakes.Has(Keepsakes.RavenFeather)
                        && KeepsakeStatus.ReadyToday(Keepsakes.RavenFeather))
                    {
                        KeepsakeStatus.UseToday(Keepsakes.RavenFeather);
                        hit.m_damage.m_damage = Mathf.Max(0f, me.GetHealth() - 1f);
                        me.Message(MessageHud.MessageType.Center, "Raven Feather: the fall leaves you at 1 health");
                    }
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Seagull Feather ----------------------------
        [HarmonyPatch(typeof(Player), "StartShipControl")]
        static class Helm
        {
            static void Postfix(Player __instance, ShipControlls shipControl)
            {
                try
                {
                    if (!IsLocal(__instance) || !Keepsakes.Has(Keepsakes.SeagullFeather) || !KeepsakeStatus.CooldownReady(Keepsakes.SeagullFeather)) return;
                    KeepsakeStatus.StartCooldown(Keepsakes.SeagullFeather, WindCooldown);
                    windShip = shipControl.GetShip();
                    windDir = windShip.transform.forward;
                    __instance.Message(MessageHud.MessageType.TopLeft, "Seagull Feather: the wind turns behind you");
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(EnvMan), "GetWindDir")]
        static class Wind
        {
            // The turned wind holds while you keep that ship's helm.
            static void Postfix(ref Vector3 __result)
            {
                if (windShip != null && Player.m_localPlayer != null && Player.m_localPlayer.GetControlledShip() == windShip) __result = windDir;
            }
        }

        // ---------- Thunderstone -------------------------------
        [HarmonyPatch(typeof(EnvMan), "UpdateEnvironment")]
        static class Weather
        {
            /// <summary>The weather period whose storm or fog was cut short; its time runs as the next period's.</summary>
            static long cutPeriod = -1;

            static void Prefix(EnvMan __instance, ref long sec)
            {
                try
                {
                    if (!Keepsakes.Has(Keepsakes.Thunderstone)) return;
                    long d = __instance.m_environmentDuration, period = sec / d;
                    // Half way through a storm or fog, the next weather comes.
                    if (period != cutPeriod && sec % d * 2 >= d && Array.IndexOf(Storms, __instance.GetCurrentEnvironment()?.m_name) >= 0) cutPeriod = period;
                    if (period == cutPeriod) sec += d;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Silver Ore ---------------------------------
        [HarmonyPatch]
        static class WholeTreeOrRock
        {
            static readonly AccessTools.FieldRef<MineRock, Collider[]> RockAreas = RhSafe.FieldRef<MineRock, Collider[]>("m_hitAreas");
            static readonly FieldInfo Rock5Areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");

            static IEnumerable<MethodBase> TargetMethods() => new[]
            {
                AccessTools.Method(typeof(TreeBase), "Damage"), AccessTools.Method(typeof(MineRock), "Damage"), AccessTools.Method(typeof(MineRock5), "Damage"),
            };

            static void Prefix(HitData hit, out bool __state)
            {
                __state = false;
                try
                {
                    __state = hit != null && IsLocal(hit.GetAttacker()) && (hit.m_skill == Skills.SkillType.Axes || hit.m_skill == Skills.SkillType.Pickaxes)
                        && Keepsakes.Has(Keepsakes.SilverOre) && UnityEngine.Random.value < 0.05f;
                    if (__state) hit.m_damage.m_damage += 1e6f;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            // Every part of the rock that still stands takes the hit too.
            static void Postfix(MonoBehaviour __instance, HitData hit, bool __state)
            {
                if (!__state) return;
                try
                {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    if (__instance is MineRock rock)
                    {
                        Collider[] areas = RockAreas(rock);
                        for (int i = 0; i < areas.Length; i++) if (areas[i] != null && areas[i].gameObject.activeSelf) nv.InvokeRPC("Hit", hit, i);
                    }
                    else if (__instance is MineRock5)
                        for (int i = 0; i < ((IList)Rock5Areas.GetValue(__instance)).Count; i++) nv.InvokeRPC("RPC_Damage", hit, i);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Wishbone Shard -----------------------------
        [HarmonyPatch]
        static class Unbroken
        {
            /// <summary>Where what you have on wears: drained over time, armor hit, a weapon used (its attack triggering).</summary>
            static IEnumerable<MethodBase> TargetMethods() => new[]
            {
                AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability"), AccessTools.Method(typeof(Player), "DamageArmorDurability"), AccessTools.Method(typeof(Attack), "OnAttackTrigger"),
            };

            static void Prefix(out List<ItemDrop.ItemData> __state)
            {
                __state = null;
                try
                {
                    if (Keepsakes.Has(Keepsakes.WishboneShard) && KeepsakeStatus.ReadyToday(Keepsakes.WishboneShard))
                        __state = Player.m_localPlayer.GetInventory().GetEquippedItems().FindAll(i => i.m_shared.m_useDurability && i.m_durability > 0f);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            // Last, after any share of the wear that is given back: broken is what is left at 0.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(List<ItemDrop.ItemData> __state)
            {
                try
                {
                    ItemDrop.ItemData item = __state?.Find(i => i.m_durability <= 0f);
                    if (item == null) return;
                    Player p = Player.m_localPlayer;
                    KeepsakeStatus.UseToday(Keepsakes.WishboneShard);
                    item.m_durability = item.GetMaxDurability();
                    // What the game takes off, or away, when it breaks comes back.
                    if (!p.GetInventory().GetAllItems().Contains(item)) p.GetInventory().AddItem(item);
                    if (!item.m_equipped) p.EquipItem(item);
                    p.Message(MessageHud.MessageType.TopLeft, "Wishbone Shard: " + Localization.instance.Localize(item.m_shared.m_name) + " is fully repaired instead of breaking");
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Wooden Bed ---------------------------------
        [HarmonyPatch(typeof(Player), "SetSleeping")]
        static class Wake
        {
            static void Prefix(Player __instance, out bool __state) => __state = __instance.IsSleeping();

            static void Postfix(Player __instance, bool sleep, bool __state)
            {
                try { if (__state && !sleep && IsLocal(__instance) && Keepsakes.Has(Keepsakes.WoodenBed)) Roll(Keepsakes.WoodenBed, Bed, "{0} today"); }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        static class Carry
        {
            static void Postfix(Player __instance, ref float __result)
            {
                try { if (IsLocal(__instance) && Blessed(Keepsakes.WoodenBed, 0)) __result += __instance.m_maxCarryWeight * 0.1f; }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch]
        static class Speed
        {
            static IEnumerable<MethodBase> TargetMethods() => new[] { AccessTools.Method(typeof(Player), "GetJogSpeedFactor"), AccessTools.Method(typeof(Player), "GetRunSpeedFactor") };

            static void Postfix(Player __instance, ref float __result)
            {
                try
                {
                    if (IsLocal(__instance))
                        __result *= 1f + (Blessed(Keepsakes.LokisDice, 2) ? 0.25f : 0f) + (Blessed(Keepsakes.WoodenBed, 1) ? 0.1f : 0f);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Loki's Dice --------------------------------
        [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
        static class Regen
        {
            static void Prefix(Player __instance, out bool __state)
            {
                __state = false;
                try { __state = IsLocal(__instance) && Blessed(Keepsakes.LokisDice, 3); }
                catch (Exception e) { RhSafe.Swallowed(e); }
                if (__state) { __instance.m_staminaRegen *= 2f; __instance.m_eiterRegen *= 2f; }
            }

            static void Postfix(Player __instance, bool __state)
            {
                if (__state) { __instance.m_staminaRegen /= 2f; __instance.m_eiterRegen /= 2f; }
            }
        }

        // ---------- Valkyrie -----------------------------------
        [HarmonyPatch(typeof(Player), "OnDeath")]
        static class Death
        {
            static void Prefix(Player __instance)
            {
                spared = false;
                try
                {
                    spared = IsLocal(__instance) && Keepsakes.Has(Keepsakes.Valkyrie) && UnityEngine.Random.value < 0.25f;
                    if (spared) __instance.Message(MessageHud.MessageType.Center, "Valkyrie: you lose nothing this time");
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        static class NoTombStone
        {
            static bool Prefix() => !spared;
        }

        [HarmonyPatch(typeof(Skills), "OnDeath")]
        static class NoSkillLoss
        {
            static bool Prefix() => !spared;
        }
    }
}
