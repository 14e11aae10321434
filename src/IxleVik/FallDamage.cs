/*
 * A Harmony prefix on Character.Damage scales the damage of fall hits taken by players, by a
 * configured percentage.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // Scales the fall damage players take.
    public static class FallDamage
    {
        public static ConfigEntry<float> Percent;

        public static void Bind(ConfigFile c)
        {
            // Capped at 0–100, so the setting can only reduce fall damage.
            Percent = c.Bind("Fall damage", "Fall damage %", 50f,
                new ConfigDescription("How much fall damage players take, as a share of the game's (100 = vanilla).", new AcceptableValueRange<float>(0f, 100f)));
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        static class Scale
        {
            static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || hit.m_hitType != HitData.HitType.Fall || !(__instance is Player))
                {
                    return;
                }
                // Example: 50 gives a factor of 0.5, so a 40-point fall does 20. Clamp01 keeps the
                // factor within 0–1.
                hit.m_damage.m_damage *= Mathf.Clamp01(Percent.Value / 100f);
            }
        }
    }
}
