using System;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // Elden Ring-style formulas for damage the local player takes, used in place of the
    // vanilla armor step while the damage model setting is on:
    // - CURVE: incoming damage scales with attack/defense by a piecewise curve, floored at
    //   the configured minimum.
    // - NEGATION: armor/(armor+K) takes that share off the post-curve damage; elemental
    //   types use the armor scaled by a factor.
    public static class EldenDamage
    {
        /// <summary>
        /// ThreadStatic gives each thread its own flag. Scope's prefix sets it and ArmorPatch uses
        /// it up, so only an ApplyArmor call made inside the local player's RPC_Damage is replaced.
        /// </summary>
        [ThreadStatic]
        private static bool takingDamage; // set while the local player's hit is being applied
        // Player defense for the curve: rises with level.
        public static float Defense()
        {
            // Level counts as 0 when SoulsData isn't ready, and n starts at 1, so level 0 already
            // gets one per-level step. For example, base 10, per-level 2 and level 4 give 10 + 5 *
            // 2 = 20.
            var n = (SoulsData.Ensure() ? SoulsData.Level : 0) + 1;
            return CombatConfig2.DefenseBase.Value + n * CombatConfig2.DefensePerLevel.Value;
        }

        // The piecewise curve, never below the configured minimum damage taken.
        public static float Curve(float attack, float defense)
        {
            // RawCurve never goes below 0.1, so a MinThrough at or below 0.1 has no effect.
            return Mathf.Max(RawCurve(attack, defense), CombatConfig2.MinThrough.Value);
        }

        private static float RawCurve(float attack, float defense)
        {
            // Defense is clamped to 0.01 to avoid dividing by zero. The segments meet at ratios
            // 0.125, 1, 2.5 and 8 (giving 0.1, 0.4, 0.7 and 0.9), so the curve is continuous. For
            // example, ratio 2 gives y = 0.333 and a result of 0.7 - 0.3 * 0.111 = 0.667.
            float ratio = attack / Mathf.Max(0.01f, defense);
            if (ratio > 8f)
            {
                return 0.9f;
            }

            if (ratio > 2.5f)
            {
                float y = (8f - ratio) / 5.5f;
                return 0.9f - 0.2f * y * y;
            }

            if (ratio > 1f)
            {
                float y = (2.5f - ratio) / 1.5f;
                return 0.7f - 0.3f * y * y;
            }

            if (ratio > 0.125f)
            {
                float y = (1f - ratio) / 0.875f;
                return 0.4f - 0.3f * y * y;
            }

            return 0.1f;
        }

        // Negation with diminishing returns: armor/(armor+K).
        public static float PhysicalNegation(float armor)
        {
            // Zero or negative armor gives no negation. With a positive K the result approaches 1
            // but never reaches it. For example, armor 50 and K 100 give 0.333.
            return armor <= 0 ? 0f : armor / (armor + CombatConfig2.PhysicalNegationK.Value);
        }

        public static float ElementalNegation(float armor)
        {
            // A factor below 1 weakens elemental negation. For example, armor 100, factor 0.5 and
            // K 100 give 50/150 = 0.333 instead of 0.5.
            return PhysicalNegation(armor * CombatConfig2.ElementalNegationFactor.Value);
        }

        // Biome enemy-damage multipliers, one config value per biome.
        public static float BiomeMultiplier(Vector3 pos)
        {
            var wg = WorldGenerator.instance;
            // No world generator means no biome to read, so the multiplier stays neutral.
            if (wg == null)
            {
                return 1f;
            }

            var b = wg.GetBiome(pos.x, pos.z, 0.02f, false);
            // Any biome value not listed, such as None or a combination, falls through to 1.
            switch (b)
            {
                case Heightmap.Biome.Meadows: return CombatConfig2.DmgMeadows.Value;
                case Heightmap.Biome.BlackForest: return CombatConfig2.DmgBlackForest.Value;
                case Heightmap.Biome.Swamp: return CombatConfig2.DmgSwamp.Value;
                case Heightmap.Biome.Mountain: return CombatConfig2.DmgMountain.Value;
                case Heightmap.Biome.Plains: return CombatConfig2.DmgPlains.Value;
                case Heightmap.Biome.Mistlands: return CombatConfig2.DmgMistlands.Value;
                case Heightmap.Biome.AshLands: return CombatConfig2.DmgAshLands.Value;
                case Heightmap.Biome.DeepNorth: return CombatConfig2.DmgDeepNorth.Value;
                case Heightmap.Biome.Ocean: return CombatConfig2.DmgOcean.Value;
            }

            return 1f;
        }
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Scope
        {
            private static void Prefix(Character __instance)
            {
                // This is reassigned on every RPC_Damage call, so a stale value from an earlier
                // hit is overwritten.
                takingDamage = ReferenceEquals(__instance, Player.m_localPlayer) &&
                               CombatConfig2.EldenDamageModel.Value;
            }

            private static void Finalizer()
            {
                takingDamage = false; // damage that never reached ApplyArmor (immunity) can't leak
            }
        }

        // Monster damage dealt to the local player, scaled by the biome the attacker stands
        // in. Players and tamed creatures are exempt; bosses unless configured.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class BiomeDamagePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (!CombatConfig2.BiomeDamage.Value || hit == null ||
                        !ReferenceEquals(__instance, Player.m_localPlayer))
                    {
                        return;
                    }

                    var attacker = hit.GetAttacker();
                    if (attacker == null || attacker.IsPlayer() || attacker.IsTamed() ||
                        (attacker.IsBoss() && !CombatConfig2.BiomeDamageBosses.Value))
                    {
                        return;
                    }

                    // The multiplier is read from where the attacker stands, not the player.
                    float mul = BiomeMultiplier(attacker.transform.position);
                    // Exactly 1 would change nothing, so the scaling is skipped.
                    if (Mathf.Approximately(mul, 1f))
                    {
                        return;
                    }

                    // This scales the raw hit before ApplyArmor, so the curve in ArmorPatch sees
                    // the biome-scaled total.
                    hit.m_damage.m_blunt *= mul;
                    hit.m_damage.m_slash *= mul;
                    hit.m_damage.m_pierce *= mul;
                    hit.m_damage.m_fire *= mul;
                    hit.m_damage.m_frost *= mul;
                    hit.m_damage.m_lightning *= mul;
                    hit.m_damage.m_poison *= mul;
                    hit.m_damage.m_spirit *= mul;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Biome damage: " + e.Message);
                }
            }
        }
        [HarmonyPatch(typeof(HitData), "ApplyArmor")]
        private static class ArmorPatch
        {
            // Replaces vanilla's armor step: each damage type is scaled by the curve and
            // (1 - negation); the curve is read from the hit's total damage.
            private static bool Prefix(HitData __instance, float ac)
            {
                // Without the flag, vanilla's armor step runs unchanged.
                if (!takingDamage)
                {
                    return true;
                }

                // The flag is cleared at once, so any further ApplyArmor call during the same hit
                // gets vanilla armor.
                takingDamage = false;
                HitData.DamageTypes d = __instance.m_damage;
                float raw = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost +
                            d.m_lightning + d.m_spirit + d.m_poison;
                // There is nothing to scale. Returning false still skips vanilla.
                if (raw <= 0f)
                {
                    return false;
                }

                // The curve is read once from the total, not per type. For example, raw 60 against
                // defense 30 is ratio 2, giving 0.667.
                float curve = Curve(raw, Defense());
                // For example, curve 0.667 and negation 0.333 give physMul 0.444.
                float physMul = curve * (1f - PhysicalNegation(ac));
                float elemMul = curve * (1f - ElementalNegation(ac));
                d.m_blunt *= physMul;
                d.m_slash *= physMul;
                d.m_pierce *= physMul;
                d.m_fire *= elemMul;
                d.m_frost *= elemMul;
                d.m_lightning *= elemMul;
                d.m_spirit *= elemMul;
                d.m_poison *= curve; // poison: curve only, no armor negation
                // DamageTypes is a struct, so the edits above were made on a copy and must be
                // written back.
                __instance.m_damage = d;
                return false;
            }
        }
    }
}
