using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // Magic no longer staggers: the damage is unchanged, only the stagger is zeroed, for
    // magic hits the local player deals to others.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class NoMagicStagger
    {
        /// <summary>
        /// Priority.Last runs this after other Damage prefixes, so a stagger multiplier set by them
        /// can't replace the zero.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only hits the local player deals to other characters are touched.
            if (hit == null || ReferenceEquals(__instance, Player.m_localPlayer) ||
                !ReferenceEquals(hit.GetAttacker(), Player.m_localPlayer))
            {
                return;
            }

            if (IsMagic(hit.m_skill))
            {
                hit.m_staggerMultiplier = 0f;
            }
        }

        // ElementalMagic and BloodMagic: the skills the staves and wands gain experience in.
        public static bool IsMagic(Skills.SkillType s)
        {
            return s == Skills.SkillType.ElementalMagic || s == Skills.SkillType.BloodMagic;
        }
    }
}
