// Stand-in for the game's HitData (one hit: its damage by type, direction, attacker and flags) with its
// DamageTypes, DamageModifiers and enums. Plain: it holds values; armor and modifiers scale the damage.
using System;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16,
        Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512,
    }

    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak,
    }

    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Impact,
    }

    /// <summary>Damage by type. A struct, so a copy is a snapshot.</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone() => this;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        /// <summary>What hurts a character: every type but the tool types chop and pickaxe.</summary>
        public float GetTotalDamage()
            => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;

        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;

        /// <summary>Armor takes off up to half of each type, less as the damage grows past the armor.</summary>
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage();
            if (total <= 0f) return;
            float after = total < ac / 2f ? total / 4f : total - ac / 2f;
            float scale = Mathf.Clamp01(after / total);
            m_blunt *= scale; m_slash *= scale; m_pierce *= scale; m_chop *= scale; m_pickaxe *= scale;
            m_fire *= scale; m_frost *= scale; m_lightning *= scale;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        /// <summary>The factor a modifier puts on damage of its type.</summary>
        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        public void Apply(ref DamageTypes d)
        {
            d.m_blunt *= Factor(m_blunt);
            d.m_slash *= Factor(m_slash);
            d.m_pierce *= Factor(m_pierce);
            d.m_chop *= Factor(m_chop);
            d.m_pickaxe *= Factor(m_pickaxe);
            d.m_fire *= Factor(m_fire);
            d.m_frost *= Factor(m_frost);
            d.m_lightning *= Factor(m_lightning);
            d.m_poison *= Factor(m_poison);
            d.m_spirit *= Factor(m_spirit);
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public Collider m_hitCollider;

    private Character m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker) { m_attacker = attacker; }

    public Character GetAttacker() => m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyArmor(float ac) { m_damage.ApplyArmor(ac); }

    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }

    public void ApplyResistance(DamageModifiers modifiers) { modifiers.Apply(ref m_damage); }
}
