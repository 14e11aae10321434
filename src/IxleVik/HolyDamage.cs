using HarmonyLib;

namespace IxleVik
{
    public static class HolyDamage
    {
        public static float Multiplier(Character c)
        {
            // The target's own weakness table decides how much of the converted damage lands.
            switch (c.GetDamageModifiers().GetModifier(HitData.DamageType.Poison))
            {
                // The converted damage is scaled by the target's Poison modifier, e.g. 20 spirit
                // on a Weak target adds 30 damage.
                case HitData.DamageModifier.VeryWeak: return 2.0f;
                case HitData.DamageModifier.Weak: return 1.5f;
                case HitData.DamageModifier.SlightlyWeak: return 1.25f;
                case HitData.DamageModifier.SlightlyResistant: return 0.75f;
                case HitData.DamageModifier.Resistant: return 0.5f;
                case HitData.DamageModifier.VeryResistant: return 0.25f;
                // Immune and Ignore still take half, so spirit damage never drops to zero.
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore: return 0.5f;
            }
            // Normal, and any value not listed, keeps the damage as is.
            return 1.0f;
        }

        // Spirit damage is turned into plain damage scaled by the target's weakness, and feeds the Banish status buildup.
        public static float Convert(Character target, HitData hit)
        {
            float spirit = hit.m_damage.m_spirit;
            // Zero or negative spirit leaves the hit untouched and adds no buildup.
            if (spirit <= 0) return 0;
            // Zeroed so the amount isn't dealt again as spirit on top of the converted damage.
            hit.m_damage.m_spirit = 0;
            float r = spirit * Multiplier(target);
            hit.m_damage.m_damage += r;
            // Buildup follows the scaled amount, e.g. 30 damage adds 30 times ElementPerDamage.
            StatusBuildup.AddBuildup(target, StatusType.Banish, r * StatusBuildup.ElementPerDamage.Value);
            return r;
        }

        public static string Tooltip(ItemDrop.ItemData item, string text) { return text; }
    }
}
