/*
 * Keeps a saved config switch and a live Active flag for a combat-only mode; Active is set from
 * the config in Bind and later only through SetActive, so a config change made in a world shows as
 * a pending restart. The settings rows stage a choice in pending, show a warning, and only Confirm
 * hands it to Plugin.SwitchMode, falling back to saving the config. While the plugin named by
 * PovGuid is loaded the mode is forced on and the toggle is replaced by a note. CombatOnlyPurge
 * removes this mod's custom items from the local player when they spawn while Active is true.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RuneheimCore;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static RuneheimCore.RhSettings;

namespace IxleVik
{
    // Souls Combat Only: an opt-in mode that leaves only the combat animations, power stance (a weapon in
    // each hand) and the Y weapon toggle running and turns every other IxleVik system off.
    //
    // On the main menu the toggle switches it at once; in a world the change waits for the next game start.
    //
    // With Path of Valheiman installed the mode is always on and its option is replaced by a note.
    public static class CombatOnly
    {
        /// <summary>
        /// Looked up among the plugins BepInEx's Chainloader has loaded.
        /// </summary>
        public const string PovGuid = "treextr.pathofvalheiman";
        public static ConfigEntry<bool> Setting;
        /// <summary>
        /// Hidden from the configuration manager by Browsable = false; Bind sets it true whenever
        /// that plugin is loaded.
        /// </summary>
        static ConfigEntry<bool> povApplied;
        /// <summary>
        /// Null means nothing is staged; true or false is a choice waiting for Confirm or Cancel.
        /// </summary>
        static bool? pending;
        const string OnWarning = "Souls Combat Only turns OFF everything in IxleVik except the combat animations, power stance (a weapon in each hand) and the Y weapon toggle: runes, levels and stats, Sites of Grace, flasks, talismans and scrolls, Rune Arcs, the Runeheim damage and defense rules, criticals, status buildup, difficulty and enemy scaling, the HUD, death rules, respawning dungeons, the portal ban and the title logo. Your character's runes, levels and talismans are kept, just unused. " +
            "On the main menu it switches at once; in a world, when you restart the game. Press Confirm to turn it on.";
        const string OffWarning = "Turning Souls Combat Only off brings back every IxleVik system (runes, levels, graces, flasks, talismans, the damage rules, difficulty and the rest). " +
            "On the main menu it switches at once; in a world, when you restart the game. Press Confirm to turn it off.";

        public static bool PovInstalled => Chainloader.PluginInfos.ContainsKey(PovGuid);
        public static bool Active { get; private set; }

        // main menu toggle: set the live flag at once
        internal static void SetActive(bool on)
        {
            // That plugin forces the mode on whatever is asked.
            if (PovInstalled) on = true;
            Active = on;
            // Keeps the saved setting in step with the live flag; skipped before Bind has created
            // Setting.
            if (Setting is not null && Setting.Value != on) Setting.Value = on;
        }

        // what the option shows: a pending switch wins over the saved value
        public static bool On => pending ?? (Setting is not null && Setting.Value);

        /// <summary>
        /// Must run before Rows or Restart, which dereference Setting.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            Setting = c.Bind("Systems", "Souls Combat Only", false,
                "Off by default. On: every IxleVik feature is off except the combat animations (Elden Ring moves, rolls, charged attacks), " +
                "power stance (a weapon in each hand) and the Y weapon toggle. Applies on the next game start. Always on while Path of Valheiman is installed.");
            povApplied = c.Bind("Systems", "Combat Only set for Path of Valheiman", false,
                new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (PovInstalled)
            {
                if (!Setting.Value) Setting.Value = true;
                povApplied.Value = true;
                Plugin.Log.LogInfo("Path of Valheiman installed: Souls Combat Only is always on (only the combat animations, power stance (a weapon in each hand) and the Y toggle run).");
            }
            // The live flag is fixed here for the session.
            Active = Setting.Value;
            if (Active)
                Plugin.Log.LogInfo("Souls Combat Only: only the combat animations, power stance (a weapon in each hand) and the Y weapon toggle run.");
        }

        /// <summary>
        /// True when the saved value differs from the live flag, e.g. after Confirm in a world
        /// saved a change without switching.
        /// </summary>
        static bool Restart => Setting.Value != Active;

        // the panel's rows for this mode
        public static void Rows(RuneheimCore.RhSettings.Page p)
        {
            p.Section("Souls Combat Only");
            if (PovInstalled)
            {
                p.Info("Always on while Path of Valheiman is installed: only the combat animations (Elden Ring moves, rolls, charged attacks), power stance and the Y weapon toggle run. " +
                    "The rest of IxleVik is meant to be played without Path of Valheiman.");
                return;
            }
            p.Add(new RuneheimCore.RhSettings.Row
            {
                Kind = RuneheimCore.RhSettings.Kind.Toggle, Title = "Souls Combat Only",
                Desc = "Off by default. On: only the combat animations (Elden Ring moves, rolls, charged attacks), power stance (a weapon in each hand) and the Y weapon toggle; every other IxleVik feature is off. On the main menu it switches at once; in a world, on the next game start. Always on while Path of Valheiman is installed.",
                Get = () => pending ?? Setting.Value,
                Set = v =>
                {
                    // Picking the saved value again clears any staged change.
                    if (v == Setting.Value) { pending = null; return; }
                    pending = v;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Souls Combat Only: read the warning, then press Confirm");
                },
                IsDefault = () => !Setting.Value && pending is null,
                Reset = () => { if (Setting.Value) pending = false; },
            });
            p.Add(new RuneheimCore.RhSettings.Row
            {
                Kind = RuneheimCore.RhSettings.Kind.Info, Title = "", Indent = true,
                DynamicTitle = () =>
                {
                    // Staged on shows the on warning, staged off the off warning; with nothing
                    // staged it shows a restart note when one is needed, otherwise nothing.
                    if (pending != true)
                        return pending == false ? "<color=#e05a4a>" + OffWarning + "</color>"
                            : Restart ? "<color=#e0b04a>Restart the game to " + (Setting.Value ? "turn Souls Combat Only on." : "bring every IxleVik system back.") + "</color>" : "";
                    return "<color=#e05a4a>" + OnWarning + "</color>";
                },
            });
            var ok = p.Button("Confirm", "Applies the change above (on the next game start). Read the warning first.", "Confirm", () =>
            {
                if (pending is null) return;
                bool want = pending.Value;
                pending = null;
                // When SwitchMode returns true nothing more is done; otherwise only the config is
                // written, Active stays, and Restart becomes true.
                if (Plugin.SwitchMode(want)) return;
                Setting.Value = want;
                Plugin.Log.LogWarning("Souls Combat Only turned " + (Setting.Value ? "ON" : "OFF") + " (applies on the next game start).");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Restart the game to apply Souls Combat Only (or switch it on the main menu)");
            });
            ok.Indent = true;
            // Both buttons only work while a change is staged.
            ok.Active = () => pending is not null;
            var no = p.Button("Cancel", "Leaves Souls Combat Only as it was.", "Cancel", () => pending = null);
            no.Indent = true;
            no.Active = () => pending is not null;
        }
    }

    // Souls Combat Only item removal: the local player's IxleVik custom items leave the inventory
    // when they spawn in; equipped ones are unequipped first.
    public static class CombatOnlyPurge
    {
        // is this one of this mod's custom items (prefab name plus this mod's GUID)
        public static bool IsSoulsItem(ItemDrop.ItemData item)
        {
            // Identifies the item by its prefab name, then asks Jotunn's ItemManager which mod
            // registered it.
            string pre = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(pre)) return false;
            var ci = ItemManager.Instance?.GetItem(pre);
            return ci is not null && ci.SourceMod is not null && ci.SourceMod.GUID == "welnelix.ixlevik";
        }

        public static void Purge(Player p)
        {
            var inv = p?.GetInventory();
            if (inv is null) return;
            // Matches are copied to a list first, so removing items does not change the collection
            // being looped over.
            List<ItemDrop.ItemData> items = inv.GetAllItems().Where(IsSoulsItem).ToList();
            if (items.Count == 0) return;
            int stacks = 0;
            foreach (var i in items)
            {
                // Equipped items are unequipped before removal.
                if (p.IsItemEquiped(i)) p.UnequipItem(i, false);
                stacks += i.m_stack;
                inv.RemoveItem(i);
            }
            Plugin.Log.LogInfo($"Souls Combat Only: removed {items.Count} IxleVik item stack(s) ({stacks} items) from {p.GetPlayerName()}: {string.Join(", ", items.Select(i => i.m_dropPrefab.name).Distinct())}");
            p.Message(MessageHud.MessageType.Center, "IxleVik items removed (Souls Combat Only)");
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class SpawnPatch
        {
            // only the local player's inventory is purged, and only while Souls Combat Only is on
            static void Postfix(Player __instance)
            {
                // Only the local player is purged, and only while the mode is active; a failure is
                // logged as a warning instead of being thrown.
                if (__instance != Player.m_localPlayer || !CombatOnly.Active) return;
                try { Purge(__instance); } catch (Exception e) { Plugin.Log.LogWarning("Souls Combat Only item removal: " + e.Message); }
            }
        }
    }
}
