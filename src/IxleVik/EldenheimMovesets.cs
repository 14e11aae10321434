/*
 * Lets each listed weapon choose its own Eldenheim moveset from its type's list, and lets weapons
 * from other mods keep their own attack animations. Init binds an other-mods toggle and, unless
 * EldenheimCompat.Fork, one entry per weapon, then postfixes Eldenheim's Controller.ClassOf. The
 * postfix either nulls the class for weapons judged to have their own animations or swaps in the
 * chosen moveset name. That judgement relies on the vanilla item and animation sets filled by the
 * ObjectDB.Awake prefix and by SnapshotVanilla. Every setting change bumps Eldenheim's
 * MovesetVersion, and Page builds the settings menu from the same tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using RuneheimCore;
using UnityEngine;

namespace IxleVik;

/// <summary>
/// Per-weapon Elden Ring movesets for Eldenheim: every listed weapon gets its own setting,
/// choosing a moveset from its own type's list (Default keeps Eldenheim's choice for the type),
/// applied by patching Eldenheim's ClassOf. Weapons from other mods that have their own attack
/// animations keep them unless the other-mods setting is on.
/// </summary>
internal static class EldenheimMovesets
{
    /// <summary>
    /// Choice meaning leave ClassOf's result unchanged; it is also prepended as the first option of
    /// every weapon's list.
    /// </summary>
    public const string Default = "Default";
    /// <summary>
    /// Config section for all entries, and the menu page title when not Fork.
    /// </summary>
    private const string Section = "Eldenheim movesets";

    // Eldenheim's weapon types: the type key, its menu label and the
    // movesets offered for weapons of that type.
    private static readonly (string key, string label, string[] types)[] Types =
    {
        ("OneHandedSwords", "One-handed swords", new[] { "Longsword", "Warhawk's Talon", "Carian Knight's Sword" }),
        ("TwoHandedSwords", "Two-handed swords", new[] { "Claymore", "Knight's Greatsword" }),
        ("Knives", "Knives", new[] { "Dagger", "Erdsteel Dagger" }),
        ("OneHandedClubs", "Maces", new[] { "Morning Star", "Club", "Stone Club" }),
        ("TwoHandedClubs", "Sledges", new[] { "Great Hammer", "Smithscript Hammer" }),
        ("OneHandedAxes", "One-handed axes", new[] { "Hand Axe", "Battle Axe", "Warped Axe", "Smithscript Axe" }),
        ("TwoHandedAxes", "Battleaxes", new[] { "Greataxe", "Crescent Moon Axe" }),
        ("Polearms", "Atgeirs", new[] { "Halberd", "Banished Knight's Halberd", "Guardian's Swordspear" }),
        ("Spears", "Spears", new[] { "Smithscript Spear", "Short Spear", "Cross-Naginata" }),
        ("Knuckles", "Knuckles and claws", new[] { "Claw", "Raptor Talons" }),
    };

    /// <summary>
    /// Rows of Types key, prefab name (also used as config key), menu label and default choice. The
    /// default must be Default or one of the type's movesets, since AcceptableValueList limits the
    /// entry to those; a type missing from Types makes Types.First throw inside Init and ends
    /// setup.
    /// </summary>
    private static readonly (string type, string key, string label, string def)[] Weapons = new[]
    {
        ("OneHandedSwords", "SwordGold_FrostFire", "Frostfire Sword", "Carian Knight's Sword"),
        ("OneHandedSwords", "SwordGold_BloodLightning", "Thunderblood Sword", "Carian Knight's Sword"),
        ("OneHandedSwords", "SwordGold", "Nord Sword", "Carian Knight's Sword"),
        ("OneHandedSwords", "SwordDyrnwyn", "Dyrnwyn", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordNiedhoggLightning", "Nidhögg the Thundering", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordNiedhoggNature", "Nidhögg the Primal", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordNiedhogg", "Nidhögg", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordNiedhoggBlood", "Nidhögg the Bleeding", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordMistwalker", "Mistwalker", "Default"),
        ("OneHandedSwords", "SwordSilver", "Silver Sword", "Default"),
        ("OneHandedSwords", "SwordBlackmetal", "Black Metal Sword", "Default"),
        ("OneHandedSwords", "SwordIron", "Iron Sword", "Default"),
        ("OneHandedSwords", "SwordBronze", "Bronze Sword", "Default"),
        ("TwoHandedSwords", "THSwordGold_FrostFire", "Frostfire Greatsword", "Knight's Greatsword"),
        ("TwoHandedSwords", "THSwordGold_BloodLightning", "Thunderblood Greatsword", "Knight's Greatsword"),
        ("TwoHandedSwords", "THSwordGold", "Nord Greatsword", "Knight's Greatsword"),
        ("TwoHandedSwords", "THSwordSlayerLightning", "Scourging Slayer", "Default"),
        ("TwoHandedSwords", "THSwordSlayerNature", "Primal Slayer", "Default"),
        ("TwoHandedSwords", "THSwordSlayer", "Slayer", "Default"),
        ("TwoHandedSwords", "THSwordSlayerBlood", "Brutal Slayer", "Default"),
        ("TwoHandedSwords", "THSwordKrom", "Krom", "Default"),
        ("Knives", "KnifeGold_FrostFire", "Frostfire Dagger", "Erdsteel Dagger"),
        ("Knives", "KnifeGold_BloodLightning", "Thunderblood Dagger", "Erdsteel Dagger"),
        ("Knives", "KnifeGold", "Nord Dagger", "Erdsteel Dagger"),
        ("Knives", "KnifeBlackMetal", "Black Metal Knife", "Default"),
        ("Knives", "KnifeSilver", "Silver Knife", "Default"),
        ("Knives", "KnifeChitin", "Abyssal Razor", "Default"),
        ("Knives", "KnifeCopper", "Copper Knife", "Default"),
        ("Knives", "KnifeFlint", "Flint Knife", "Default"),
        ("OneHandedClubs", "MaceGold_FrostFire", "Frostfire Mace", "Stone Club"),
        ("OneHandedClubs", "MaceGold_BloodLightning", "Thunderblood Mace", "Stone Club"),
        ("OneHandedClubs", "MaceGold", "Nord Mace", "Stone Club"),
        ("OneHandedClubs", "MaceEldnerLightning", "Storm Star", "Club"),
        ("OneHandedClubs", "MaceEldnerNature", "Klossen", "Club"),
        ("OneHandedClubs", "MaceEldner", "Flametal Mace", "Club"),
        ("OneHandedClubs", "MaceEldnerBlood", "Bloodgeon", "Club"),
        ("OneHandedClubs", "MaceNeedle", "Porcupine", "Default"),
        ("OneHandedClubs", "MaceSilver", "Frostner", "Default"),
        ("OneHandedClubs", "MaceIron", "Iron Mace", "Default"),
        ("OneHandedClubs", "MaceBronze", "Bronze Mace", "Default"),
        ("TwoHandedClubs", "SledgeGold_FrostFire", "Frostfire Sledge", "Smithscript Hammer"),
        ("TwoHandedClubs", "SledgeGold_BloodLightning", "Thunderblood Sledge", "Smithscript Hammer"),
        ("TwoHandedClubs", "SledgeGold", "Nord Sledge", "Smithscript Hammer"),
        ("TwoHandedClubs", "SledgeDemolisher", "Demolisher", "Default"),
        ("TwoHandedClubs", "SledgeIron", "Iron Sledge", "Default"),
        ("TwoHandedClubs", "SledgeStagbreaker", "Stagbreaker", "Default"),
        ("OneHandedAxes", "AxeGold_FrostFire", "Frostfire Axe", "Warped Axe"),
        ("OneHandedAxes", "AxeGold_BloodLightning", "Thunderblood Axe", "Warped Axe"),
        ("OneHandedAxes", "AxeGold", "Nord Axe", "Warped Axe"),
        ("OneHandedAxes", "AxeJotunBane", "Jotun Bane", "Battle Axe"),
        ("OneHandedAxes", "AxeBlackMetal", "Black Metal Axe", "Default"),
        ("OneHandedAxes", "AxeIron", "Iron Axe", "Default"),
        ("OneHandedAxes", "AxeBronze", "Bronze Axe", "Default"),
        ("OneHandedAxes", "AxeFlint", "Flint Axe", "Default"),
        ("TwoHandedAxes", "BattleaxeGold_FrostFire", "Frostfire Greataxe", "Crescent Moon Axe"),
        ("TwoHandedAxes", "BattleaxeGold_BloodLightning", "Thunderblood Greataxe", "Crescent Moon Axe"),
        ("TwoHandedAxes", "BattleaxeGold", "Nord Greataxe", "Crescent Moon Axe"),
        ("TwoHandedAxes", "BattleaxeSkullSplittur", "Skull Splittur", "Default"),
        ("TwoHandedAxes", "BattleaxeCrystal", "Crystal Battleaxe", "Default"),
        ("TwoHandedAxes", "BattleaxeBlackmetal", "Black Metal Battleaxe", "Default"),
        ("TwoHandedAxes", "Battleaxe", "Battleaxe", "Default"),
        ("TwoHandedAxes", "AxeEarly", "Early Axes", "Default"),
        ("Polearms", "AtgeirGold_FrostFire", "Frostfire Atgeir", "Banished Knight's Halberd"),
        ("Polearms", "AtgeirGold_BloodLightning", "Thunderblood Atgeir", "Banished Knight's Halberd"),
        ("Polearms", "AtgeirGold", "Nord Atgeir", "Banished Knight's Halberd"),
        ("Polearms", "AtgeirHimminAfl", "Himminafl", "Guardian's Swordspear"),
        ("Polearms", "AtgeirBlackmetal", "Black Metal Atgeir", "Default"),
        ("Polearms", "AtgeirIron", "Iron Atgeir", "Default"),
        ("Polearms", "AtgeirBronze", "Bronze Atgeir", "Default"),
        ("Spears", "SpearGold_FrostFire", "Frostfire Spear", "Cross-Naginata"),
        ("Spears", "SpearGold_BloodLightning", "Thunderblood Spear", "Cross-Naginata"),
        ("Spears", "SpearGold", "Nord Spear", "Cross-Naginata"),
        ("Spears", "SpearSplitner_Lightning", "Splitnir the Storming", "Default"),
        ("Spears", "SpearSplitner_Nature", "Splitnir the Primal", "Default"),
        ("Spears", "SpearSplitner", "Splitnir", "Default"),
        ("Spears", "SpearSplitner_Blood", "Splitnir the Bleeding", "Default"),
        ("Spears", "SpearCarapace", "Carapace Spear", "Default"),
        ("Spears", "SpearWolfFang", "Fang Spear", "Default"),
        ("Spears", "SpearElderbark", "Ancient Bark Spear", "Default"),
        ("Spears", "SpearBronze", "Bronze Spear", "Default"),
        ("Spears", "SpearFlint", "Flint Spear", "Default"),
        ("Spears", "SpearChitin", "Abyssal Harpoon", "Default"),
        ("Knuckles", "FistGold_FrostFire", "Frostfire Knucklechains", "Raptor Talons"),
        ("Knuckles", "FistGold_BloodLightning", "Thunderblood Knucklechains", "Raptor Talons"),
        ("Knuckles", "FistGold", "Nord Knucklechains", "Raptor Talons"),
        ("Knuckles", "FistBjornUndeadClaw", "Vilebone Maulclaws", "Default"),
        ("Knuckles", "FistFenrirClaw", "Flesh Rippers", "Default"),
        ("Knuckles", "FistBjornClaw", "Paws of the Bear", "Default"),
    };

    /// <summary>
    /// Static field on Eldenheim's Settings, looked up by name; stays null when absent, and Remap
    /// then does nothing.
    /// </summary>
    private static System.Reflection.FieldInfo movesetVersion;
    public static void Init(Harmony harmony, ConfigFile cfg)
    {
        // Without Eldenheim nothing is bound or patched, so modWeapons stays null and byPrefab
        // empty.
        if (!EldenheimCompat.Installed) return;
        try
        {
            var ctl = EldenheimCompat.Type("Controller");
            var classOf = AccessTools.Method(ctl, "ClassOf");
            // Without ClassOf there is nothing to patch, so setup stops before any config entry is
            // bound.
            if (classOf == null)
            {
                Plugin.Log.LogWarning("Eldenheim movesets: Eldenheim.Controller.ClassOf not found (Eldenheim changed?), per-weapon movesets are off.");
                return;
            }
            movesetVersion = AccessTools.Field(EldenheimCompat.Type("Settings"), "MovesetVersion");
            // Snapshot of the base game's items and attack animations, so
            // weapons from other mods can be told apart by their animations.
            PrefabManager.OnVanillaPrefabsAvailable += SnapshotVanilla;

            // Bound before the patch is applied, because ClassOfPostfix reads modWeapons.Value
            // without a null check.
            modWeapons = cfg.Bind(Section, "Other mods weapons", false,
                "Off: weapons from other mods that have their own attack animations keep them (and Valheim's combat); "
                + "modded weapons using Valheim's animations play Eldenheim like vanilla ones. "
                + "On: Eldenheim plays every weapon by type, as it does by itself.");
            // Flipping the toggle changes what ClassOf returns, so the moveset version is bumped.
            modWeapons.SettingChanged += (s, a) => Remap();

            // With Fork no per-weapon entries exist, so byPrefab stays empty and the postfix only
            // applies the other-mods rule.
            if (!EldenheimCompat.Fork)
                foreach (var w in Weapons)
                {
                    // Offered options are Default followed by this weapon's type movesets, e.g.
                    // Default, Claymore, Knight's Greatsword for two-handed swords.
                    var options = Types.First(t => t.key == w.type).types;
                    var c = cfg.Bind(Section, w.key, w.def,
                        new ConfigDescription($"{w.label}: Eldenheim moveset. Default = Eldenheim's choice for its type.",
                            new AcceptableValueList<string>(new[] { Default }.Concat(options).ToArray())));
                    c.SettingChanged += (s, a) => Remap();
                    // Indexed by prefab name, which is what ClassOfPostfix and OwnAnimations look
                    // up.
                    byPrefab[w.key] = c;
                }

            // Patched last, once byPrefab and modWeapons are ready.
            harmony.Patch(classOf, postfix: new HarmonyMethod(typeof(EldenheimMovesets), nameof(ClassOfPostfix)));
            Page();
            Plugin.Log.LogInfo($"Eldenheim movesets: {byPrefab.Count} weapons.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Eldenheim movesets: " + e.Message); }
    }

    // Records item names and attack animations from the ObjectDB as it
    // wakes, ahead of other patches.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyPriority(Priority.First)]
    private static class VanillaDb
    {
        private static void Prefix(ObjectDB __instance)
        {
            try
            {
                // Same collection as SnapshotVanilla; both write into HashSets, so names seen
                // twice are stored once.
                foreach (var go in __instance.m_items)
                {
                    if (go == null) continue;
                    vanillaItems.Add(go.name);
                    var ia = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (ia == null) continue;
                    if (!string.IsNullOrEmpty(ia.m_attack?.m_attackAnimation)) vanillaAnims.Add(ia.m_attack.m_attackAnimation);
                    if (!string.IsNullOrEmpty(ia.m_secondaryAttack?.m_attackAnimation)) vanillaAnims.Add(ia.m_secondaryAttack.m_attackAnimation);
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    // Base game item names and attack animations, plus a fixed list of
    // known vanilla attack animations.
    private static readonly HashSet<string> vanillaItems = new HashSet<string>();
    private static readonly HashSet<string> vanillaAnims = new HashSet<string>();
    /// <summary>
    /// Added to vanillaAnims by SnapshotVanilla, so that set is non-empty even when no ObjectDB is
    /// available.
    /// </summary>
    private static readonly string[] KnownVanillaAnims = {
        "swing_longsword", "sword_secondary", "swing_axe", "axe_secondary", "swing_sledge",
        "swing_pickaxe", "swing_hammer", "mace_secondary", "atgeir_attack", "atgeir_secondary",
        "spear_poke", "spear_throw", "knife_stab", "knife_secondary", "battleaxe_attack",
        "battleaxe_secondary", "greatsword", "greatsword_secondary", "dual_knives", "dual_knives_secondary",
        "dualaxes", "dualaxes_secondary", "unarmed_attack", "unarmed_kick", "bow_fire",
        "crossbow_fire", "throw_bomb" };

    /// <summary>
    /// Runs from Jotunn's OnVanillaPrefabsAvailable event, subscribed in Init.
    /// </summary>
    private static void SnapshotVanilla()
    {
        try
        {
            foreach (var k in KnownVanillaAnims) vanillaAnims.Add(k);
            // The fixed list is added before this check, so the animation set is filled even
            // without an ObjectDB.
            if (ObjectDB.instance == null) return;
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                vanillaItems.Add(go.name);
                var ia = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (ia == null) continue;
                if (!string.IsNullOrEmpty(ia.m_attack?.m_attackAnimation)) vanillaAnims.Add(ia.m_attack.m_attackAnimation);
                if (!string.IsNullOrEmpty(ia.m_secondaryAttack?.m_attackAnimation)) vanillaAnims.Add(ia.m_secondaryAttack.m_attackAnimation);
            }
            Plugin.Log.LogInfo($"Eldenheim movesets: {vanillaItems.Count} vanilla items, {vanillaAnims.Count} vanilla attack animations.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Eldenheim movesets: vanilla item list: " + e.Message); }
    }

    /// <summary>Prefab names ending in DO after an underscore or a lower-case letter.</summary>
    internal static bool Dreanegade(string prefab)
    {
        // Needs at least three characters so the one before DO exists. Examples: "Blade_DO" and
        // "BladeDO" give true (underscore, lower-case e), "SWORDDO" gives false (upper-case D),
        // "DO" gives false.
        if (string.IsNullOrEmpty(prefab) || prefab.Length < 3 || !prefab.EndsWith("DO", StringComparison.Ordinal)) return false;
        char c = prefab[prefab.Length - 3];
        return c == '_' || char.IsLower(c);
    }

    // Weapons from other mods that fight with their own attack animations
    // keep them unless the other-mods toggle is on.
    internal static bool KeepsOwnMoveset(ItemDrop.ItemData item)
    {
        try
        {
            // A null modWeapons, as when Init did not run, counts as off; any exception yields
            // false, so the item gets no special treatment.
            return item?.m_dropPrefab != null && (modWeapons == null || !modWeapons.Value) && OwnAnimations(item);
        }
        catch { return false; }
    }

    // Menu weapons and PoV weapons never count; DO-suffixed prefabs always do;
    // otherwise a non-vanilla item with an attack animation outside the
    // vanilla set. With no snapshot nothing counts.
    private static bool OwnAnimations(ItemDrop.ItemData item)
    {
        // An attack counts as custom when it names an animation not in the vanilla set; a null
        // attack or empty name does not count.
        bool Custom(Attack c) => !string.IsNullOrEmpty(c?.m_attackAnimation) && !vanillaAnims.Contains(c.m_attackAnimation);
        var prefab = item.m_dropPrefab.name;
        // Weapons listed in the menu are always played by Eldenheim.
        if (byPrefab.ContainsKey(prefab)) return false; // the menu's own weapon
        if (CaldeNia.WeaponMovesets.PovWeapon(prefab)) return false;
        // Checked before the vanilla tests, so such prefabs count even with no snapshot yet.
        if (Dreanegade(prefab)) return true;
        // Vanilla items, and every item while the animation set is still empty, count as not
        // having their own animations.
        if (vanillaItems.Contains(prefab) || vanillaAnims.Count == 0) return false;
        var shared = item.m_shared;
        // Either attack suffices: a modded item with "swing_longsword" as primary and an unknown
        // secondary name counts as having its own animations.
        return Custom(shared.m_attack) || Custom(shared.m_secondaryAttack);
    }

    private static void ClassOfPostfix(ItemDrop.ItemData item, ref string __result)
    {
        try
        {
            // A null result is left alone, as are items without a drop prefab and torches.
            if (__result == null || item?.m_dropPrefab == null || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return;
            // Nulls the class for other mods' weapons while the toggle is off; per the setting
            // text they then keep their own animations.
            if (!modWeapons.Value && OwnAnimations(item)) { __result = null; return; }

            // Weapons without an entry, or set to Default, keep Eldenheim's own result.
            if (!byPrefab.TryGetValue(item.m_dropPrefab.name, out var c) || c.Value == Default) return;
            // Menu names are translated where Eldenheim's data uses another, e.g. Knight's
            // Greatsword becomes Inseparable Sword; others such as Claymore pass through as they
            // are.
            __result = DataName.TryGetValue(c.Value, out var n) ? n : c.Value;
        }
        catch (Exception e) { RhSafe.Swallowed(e); }
    }

    // Menu names whose name in Eldenheim's data differs.
    private static readonly Dictionary<string, string> DataName = new Dictionary<string, string> {
        { "Knight's Greatsword", "Inseparable Sword" },
    };

    /// <summary>
    /// Prefab name to its moveset entry; filled only outside Fork, and also used by OwnAnimations
    /// to spot menu weapons.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>> byPrefab = new Dictionary<string, ConfigEntry<string>>();
    private static ConfigEntry<bool> modWeapons;
    // Bumps Eldenheim's moveset version so a changed choice is picked up.
    private static void Remap()
    {
        // Reads the int, adds one and writes it back, e.g. 3 becomes 4; a non-int value throws in
        // the cast and goes to RhSafe.Swallowed.
        try { if (movesetVersion != null) movesetVersion.SetValue(null, (int)movesetVersion.GetValue(null) + 1); }
        catch (Exception e) { RhSafe.Swallowed(e); }
    }

    // One row per weapon, options are Default plus its type's movesets
    private static void Page()
    {
        // Under Fork the page only carries the other-mods toggle, under a different title.
        var p = RhSettings.AddPage("rs_eldenheim_movesets", EldenheimCompat.Fork ? "Other mods' weapons" : Section, "Mods", 101);
        if (!EldenheimCompat.Fork)
            p.Info("The Elden Ring moveset each weapon plays with Eldenheim, always from its own weapon category. Type default follows Eldenheim's choice for that type (Eldenheim page > Movesets).");
        if (EldenheimCompat.Fork)
        {
            p.Info("Each weapon's Elden Ring moveset is picked on the Weapon movesets page.");
            p.Toggle(modWeapons, "Other mods' weapons",
                "Off: weapons from other mods with their own attack animations keep them; modded weapons using Valheim's animations play Elden Ring movesets like vanilla ones. On: every weapon plays an Elden Ring moveset by its type, custom animations or not.");
            return;
        }
        p.Toggle(modWeapons, "Other mods' weapons",
            "Off: weapons from other mods with their own attack animations keep them; modded weapons using Valheim's animations play Eldenheim like vanilla ones. On: Eldenheim plays every weapon by its type, custom animations or not.");
        // One section per weapon type, in Types order, with its weapons in Weapons order.
        foreach (var t in Types)
        {
            p.Section(t.label);
            foreach (var w in Weapons.Where(x => x.type == t.key))
            {
                // Present for every row, since the non-Fork branch of Init binds an entry for each
                // Weapons row.
                var e = byPrefab[w.key];
                // Same option order as the AcceptableValueList in Init, so an index maps back to a
                // stored value.
                var options = new[] { Default }.Concat(t.types).ToArray();
                p.Add(new RhSettings.Row {
                    Kind = RhSettings.Kind.Choice, Title = w.label, Desc = "Moveset for the " + w.label + " (" + w.key + ").",
                    Options = options.Select(o => o == Default ? "Type default" : o).ToArray(),
                    GetI = () => Math.Max(0, Array.IndexOf(options, e.Value)), SetI = i => e.Value = options[i],
                    IsDefault = () => e.Value == (string)e.DefaultValue, Reset = () => e.Value = (string)e.DefaultValue,
                });
            }
        }
    }
}
