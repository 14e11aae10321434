using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // Stance breaking: a stance break is an enemy stagger that follows within half a second
    // of one of the local player's hits, so staggers from other sources never count.
    internal static class StanceBreak
    {
        /// <summary>
        /// Maps a Unity instance id to the Time.time of the local player's latest hit on that
        /// character.
        /// </summary>
        private static readonly Dictionary<int, float> lastHitByMe = new Dictionary<int, float>();

        // Recorded at hit time, read when the stagger arrives.
        public static void NoteHit(Character target)
        {
            lastHitByMe[target.GetInstanceID()] = Time.time;
            if (lastHitByMe.Count > 200)
            {
                // Clearing the whole table can drop a hit noted just before, and that stagger then
                // isn't counted.
                lastHitByMe.Clear(); // ids are transient; bound the table
            }
        }

        // Enemy stance resist: stagger damage to non-players is divided by the configured value.
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class ResistPatch
        {
            private static void Prefix(Character __instance, ref float damage)
            {
                if (__instance == null || __instance.IsPlayer())
                {
                    return;
                }

                float r = CombatConfig2.EnemyStaggerResist.Value;
                // A value of zero or below leaves stagger damage unchanged. For example, 2 halves
                // it, turning 30 into 15.
                if (r > 0f)
                {
                    damage = damage / r;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Stagger")]
        private static class StaggerPatch
        {
            private static void Prefix(Character __instance, out bool __state)
            {
                // Records whether the character was already staggering before the RPC, so only a
                // fresh stagger counts.
                __state = __instance.IsStaggering();
            }

            private static void Postfix(Character __instance, bool __state)
            {
                try
                {
                    if (__state || __instance.IsPlayer())
                    {
                        return;
                    }

                    // The stagger must arrive within 0.5 s of the recorded hit.
                    if (!lastHitByMe.TryGetValue(__instance.GetInstanceID(), out float at) ||
                        Time.time - at > 0.5f)
                    {
                        return; // stagger that did not follow one of my hits
                    }

                    TalismanEffects.OnStanceBreak(__instance);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Stance break: " + e.Message);
                }
            }
        }
    }
}
