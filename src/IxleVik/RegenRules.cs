/*
 * Removes health and eitr regeneration by editing ObjectDB's shared status effect and item data in
 * place, first when Jotunn reports items registered and again when the local player spawns. Apply
 * walks every SE_Stats, clearing regeneration through Strip, then every item, clearing its food
 * regen and eitr regen modifier and stripping the status effects it links to. A dictionary
 * remembers which effects were stripped and which kinds, so an item linking to an already stripped
 * effect still gets its description noted. Note appends each notice only when it is missing, so a
 * repeated pass adds no copies. A prefix also zeroes the local player's eitr regen before every
 * UpdateStats.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    /* In IxleVik there is no health regeneration: healing comes from the
       health flask, and the regeneration the game's status effects and items
       grant is removed.

       Removal is data-level, on the shared ObjectDB status effects and item
       data, so it reaches the player through the usual status effect update
       and needs no per-frame work. A second pass runs at spawn. The tooltips
       and descriptions of what it touches are annotated, per flag. */
    public static class RegenRules
    {
        public static void Init()
        {
            // The handler is never removed, so Apply runs each time the event fires.
            ItemManager.OnItemsRegistered += Apply;
        }

        private const string HealthNote =
            "No health regeneration in IxleVik: heal with your health flask.";
        private const string EitrNote =
            "No eitr regeneration in IxleVik: refill with your eitr flask.";

        private static void Apply()
        {
            var db = ObjectDB.instance;
            // Nothing changes without an ObjectDB, with the flask system off, or in combat-only
            // mode.
            if (db == null || !Plugin.FlaskSystem.Value || CombatOnly.Active) return;
            bool noHealth = Difficulty.NoHealthRegen;
            bool noEitr = Difficulty.NoEitrRegen;
            if (!noHealth && !noEitr) return;

            // Keyed by effect instance; the pair records whether health and eitr regen were
            // removed from it.
            var stripped = new Dictionary<StatusEffect, (bool h, bool e)>();
            int effects = 0, items = 0;
            try
            {
                foreach (var eff in db.m_StatusEffects)
                {
                    // Only SE_Stats carries the regeneration fields Strip edits; other effect
                    // types are skipped.
                    if (eff is not SE_Stats s) continue;
                    var r = Strip(s, noHealth, noEitr);
                    if (!r.h && !r.e) continue;
                    stripped[eff] = r;
                    Note(ref s.m_tooltip, r.h, r.e);
                    effects++;
                }
                foreach (var item in db.m_items)
                {
                    // Entries without an ItemDrop or shared data are skipped rather than throwing.
                    var shared = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared == null) continue;
                    bool altered = false;
                    bool alteredEitr = false;
                    if (noHealth && shared.m_foodRegen > 0f)
                    {
                        shared.m_foodRegen = 0f;
                        altered = true;
                    }
                    if (noEitr && shared.m_eitrRegenModifier > 0f)
                    {
                        shared.m_eitrRegenModifier = 0f;
                        alteredEitr = true;
                    }
                    // Any of these four links may be null; the same effect can also be linked from
                    // several items.
                    foreach (var eff in new StatusEffect[]
                    {
                        shared.m_consumeStatusEffect, shared.m_equipStatusEffect,
                        shared.m_setStatusEffect, shared.m_fullAdrenalineSE
                    })
                    {
                        if (eff == null) continue;
                        // An effect missing from the dictionary is stripped here; one that is not
                        // SE_Stats keeps r at (false, false) and changes nothing.
                        if (!stripped.TryGetValue(eff, out var r) && eff is SE_Stats s)
                        {
                            r = Strip(s, noHealth, noEitr);
                            if (r.h || r.e)
                            {
                                stripped[eff] = r;
                                Note(ref s.m_tooltip, r.h, r.e);
                            }
                        }
                        // Accumulates across the linked effects, so one regenerating effect is
                        // enough to mark the item.
                        altered |= r.h;
                        alteredEitr |= r.e;
                    }
                    // Only items that lost some regeneration are annotated and counted.
                    if (altered || alteredEitr)
                    {
                        Note(ref shared.m_description, altered, alteredEitr);
                        items++;
                    }
                }
                Plugin.Log.LogInfo($"Regeneration removed from {effects} status effects and {items} items.");
            }
            catch (Exception ex)
            {
                // Changes made before the exception stay in place.
                Plugin.Log.LogError("Removing regeneration failed: " + ex);
            }
        }

        /// <summary>
        /// Multipliers are clamped down to 1 only when above 1, so 1.5 becomes 1 while a 0.8
        /// penalty is kept; additive amounts above 0 become 0. Eitr has no per-tick field here.
        /// </summary>
        private static (bool h, bool e) Strip(SE_Stats s, bool health, bool eitr)
        {
            bool h = false, e = false;
            if (health)
            {
                if (s.m_healthRegenMultiplier > 1f) { s.m_healthRegenMultiplier = 1f; h = true; }
                if (s.m_healthOverTime > 0f) { s.m_healthOverTime = 0f; h = true; }
                if (s.m_healthPerTick > 0f) { s.m_healthPerTick = 0f; h = true; }
            }
            if (eitr)
            {
                if (s.m_eitrRegenMultiplier > 1f) { s.m_eitrRegenMultiplier = 1f; e = true; }
                if (s.m_eitrOverTime > 0f) { s.m_eitrOverTime = 0f; e = true; }
            }
            return (h, e);
        }

        /// <summary>
        /// A null text becomes empty first; the health notice is appended in red and the eitr
        /// notice in blue, each after a blank line.
        /// </summary>
        private static void Note(ref string text, bool h, bool e)
        {
            text ??= "";
            if (h && !text.Contains(HealthNote)) text += "\n\n<color=#d08a7c>" + HealthNote + "</color>";
            if (e && !text.Contains(EitrNote)) text += "\n\n<color=#7fa8d0>" + EitrNote + "</color>";
        }

        /* The local player's spawn runs the pass once more. */
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class LatePass
        {
            private static void Postfix(Player __instance)
            {
                // Other players' spawns do not rerun the pass.
                if (__instance == Player.m_localPlayer) Apply();
            }
        }

        /* The prefix clears the player's eitr regeneration before UpdateStats
           runs. */
        [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
        private static class NoEitrRegenPatch
        {
            // Priority.Last orders this after other prefixes, and the zero is written before every
            // UpdateStats call of the local player.
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Player __instance)
            {
                if (Plugin.FlaskSystem.Value && Difficulty.NoEitrRegen && __instance == Player.m_localPlayer)
                    __instance.m_eiterRegen = 0f;
            }
        }
    }
}
