/*
 * Derives every number the attribute system needs from a player's stat array (indexed by the Stat
 * value cast to int): soft-capped effective values, level and level-up cost, pool and flask
 * bonuses, and weapon scaling, damage bonus, requirement and shortfall penalty. ScalingOf is the
 * hub: ScalesWith, DamageBonus, Requirement and RequirementStat all call it, and SoulsWeapons
 * overrides are consulted before the skill-type rules. Tuning values are read from Plugin config
 * on each call, so changes apply without rebuilding anything. A lazily built lookup maps character
 * names to health and to the animal faction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxleVik
{
    public static class Stats
    {
        public const int Count = 8;
        public const int Base = 10;
        public const int Max = 99;

        /// <summary>
        /// Names, Short and Blurbs are parallel arrays of Count entries each, so they must stay the
        /// same length and order.
        /// </summary>
        public static readonly string[] Names = { "Vigor", "Mind", "Endurance", "Strength", "Dexterity", "Intelligence", "Faith", "Arcane" };
        public static readonly string[] Short = { "Vig", "Mnd", "End", "Str", "Dex", "Int", "Fai", "Arc" };
        public static readonly string[] Blurbs =
        {
            "Max health",
            "Max eitr. Resists burn, shock, banish, madness, sleep, blight",
            "Max stamina. Resists bleed, frost, poison, rot",
            "Equip load. Damage with axes, maces, sledges",
            "Damage and attack speed: swords, knives, spears, bows",
            "Elemental magic damage",
            "Blood magic damage and flask healing",
            "Bleed and poison buildup, and extra loot",
        };

        // Damage factor per grade: S, A, B, C, D, E.
        public static readonly float[] GradeFactor = { 1f, .8f, .6f, .45f, .3f, .15f };

        /// <summary>
        /// DamageBonus indexes GradeFactor by (int)Grade, so S must stay 0 through E at 5;
        /// reordering or inserting grades shifts every damage factor.
        /// </summary>
        public enum Grade
        {
            S,
            A,
            B,
            C,
            D,
            E,
        }

        public struct Scale
        {
            public Stat Stat;
            public Grade Grade;
            public Scale(Stat stat, Grade grade) { Stat = stat; Grade = grade; }
        }

        /// <summary>
        /// Shared empty result for every no-scaling case, so callers can loop over the result
        /// without a null check.
        /// </summary>
        private static readonly Scale[] None = new Scale[0];

        /// <summary>Stat value adjusted for soft caps: 1:1 up to the first, 1:2 to the second, then 1:4.</summary>
        public static float Effective(int stat)
        {
            // Stats below Base clamp to 0 extra points. With soft caps 40 and 60, stat 50 gives
            // v=40, a=30, b=50: 30 + 10*.5 = 35; stat 80 gives 30 + 20*.5 + 20*.25 = 45.
            int v = Mathf.Clamp(stat, Base, Max) - Base;
            int a = Plugin.SoftCap1.Value - Base;
            int b = Plugin.SoftCap2.Value - Base;
            float first = Mathf.Min(v, a);
            float second = Mathf.Clamp(v - a, 0, b - a) * .5f;
            float rest = Mathf.Max(0, v - b) * .25f;
            return first + second + rest;
        }

        public static int Level(int[] stats)
        {
            int sum = 0;
            foreach (int v in stats) sum += v;
            // Once a class is chosen, the 80 starting points are removed, so eight stats at 10 are
            // level 0; before that the raw sum is returned.
            return Mathf.Max(0, sum - (Classes.HasChosen ? Base * Count : 0));
        }

        public static int Cost(int level)
        {
            // Level+1 is floored at 1, so level 0 or below costs CostBase. With CostBase 100 and
            // exponent 2, level 4 costs 100 * 5^2 = 2500.
            return Mathf.RoundToInt(Plugin.CostBase.Value * Mathf.Pow(Mathf.Max(1, level + 1), Plugin.CostExponent.Value));
        }

        /// <summary>
        /// Pool bonuses are the soft-capped value times a flat per-point config amount.
        /// </summary>
        public static float BonusHealth(int[] s) { return Effective(s[(int)Stat.Vigor]) * Plugin.HealthPerPoint.Value; }
        public static float BonusEitr(int[] s) { return Effective(s[(int)Stat.Mind]) * Plugin.EitrPerPoint.Value; }
        public static float BonusStamina(int[] s) { return Effective(s[(int)Stat.Endurance]) * Plugin.StaminaPerPoint.Value; }

        /// <summary>
        /// The per-point config is a percentage, so dividing by 100 yields a fraction.
        /// </summary>
        public static float FlaskBonus(int[] s) { return Effective(s[(int)Stat.Faith]) * Plugin.FlaskFaithPerPoint.Value / 100f; }

        /// <summary>Extra loot chance (0-1).</summary>
        public static float LootChance(int[] s) { return Effective(s[(int)Stat.Arcane]) * Plugin.LootPerPoint.Value / 100f; }

        public static float AttackSpeedBonus(int[] s) { return Effective(s[(int)Stat.Dexterity]) * Plugin.AttackSpeedPerPoint.Value / 100f; }

        /// <summary>
        /// Checks run in order: null item, prefab override, torch, non-weapon item types, then
        /// skill type. `ranged` is true only for the two-handed item types and picks their grades.
        /// Array order matters because RequirementStat takes the first entry as the default
        /// requirement stat.
        /// </summary>
        public static Scale[] ScalingOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return None;
            Scale[] o;
            if (item.m_dropPrefab != null && SoulsWeapons.ScalingOverride.TryGetValue(item.m_dropPrefab.name, out o)) return o;
            var t = item.m_shared.m_itemType;
            if (t == ItemDrop.ItemData.ItemType.Torch)
                return None;
            if (t != ItemDrop.ItemData.ItemType.OneHandedWeapon
             && t != ItemDrop.ItemData.ItemType.TwoHandedWeapon
             && t != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
             && t != ItemDrop.ItemData.ItemType.Bow) return None;

            bool ranged = t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            switch (item.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                    return ranged ? new[] { new Scale(Stat.Strength, Grade.C), new Scale(Stat.Dexterity, Grade.D) }
                                  : new[] { new Scale(Stat.Dexterity, Grade.C), new Scale(Stat.Strength, Grade.D) };
                case Skills.SkillType.Knives: return new[] { new Scale(Stat.Dexterity, Grade.B) };
                case Skills.SkillType.Clubs: return new[] { new Scale(Stat.Strength, ranged ? Grade.B : Grade.C) };
                case Skills.SkillType.Axes:
                    return ranged ? new[] { new Scale(Stat.Strength, Grade.B) }
                                  : new[] { new Scale(Stat.Strength, Grade.C), new Scale(Stat.Dexterity, Grade.E) };
                case Skills.SkillType.Polearms:
                    return new[] { new Scale(Stat.Strength, Grade.D), new Scale(Stat.Dexterity, Grade.D) };
                case Skills.SkillType.Spears:
                    return new[] { new Scale(Stat.Dexterity, Grade.C), new Scale(Stat.Strength, Grade.E) };
                case Skills.SkillType.Bows: return new[] { new Scale(Stat.Dexterity, Grade.B) };
                case Skills.SkillType.Crossbows: return new[] { new Scale(Stat.Dexterity, Grade.C) };
                case Skills.SkillType.Unarmed:
                    // Both branches give D/D; only the order differs, which makes Dexterity the
                    // requirement stat for claws.
                    if (IsClaw(item))
                        return new[] { new Scale(Stat.Dexterity, Grade.D), new Scale(Stat.Strength, Grade.D) };
                    return new[] { new Scale(Stat.Strength, Grade.D), new Scale(Stat.Dexterity, Grade.D) };
                case Skills.SkillType.Pickaxes: return new[] { new Scale(Stat.Strength, Grade.E) };
                case Skills.SkillType.ElementalMagic:
                    {
                        var d = item.m_shared.m_damages;
                        // Faith scaling needs lightning strictly above both fire and frost; any
                        // tie falls to Intelligence B.
                        if (d.m_lightning > d.m_fire && d.m_lightning > d.m_frost)
                            return new[] { new Scale(Stat.Faith, Grade.B), new Scale(Stat.Intelligence, Grade.D) };
                        return new[] { new Scale(Stat.Intelligence, Grade.B) };
                    }
                case Skills.SkillType.BloodMagic:
                    return new[] { new Scale(Stat.Faith, Grade.B) };
                default: return None;
            }
        }

        public static bool IsClaw(ItemDrop.ItemData item)
        {
            // Matches in the lowercased prefab name joined with the shared name; item and
            // item.m_shared must be non-null since both are dereferenced.
            var name = ((item.m_dropPrefab != null ? item.m_dropPrefab.name : "") + " " + item.m_shared.m_name).ToLowerInvariant();
            return name.Contains("claw") || name.Contains("ripper") || name.Contains("talon");
        }

        public static bool ScalesWith(ItemDrop.ItemData item, Stat stat)
        {
            var s = ScalingOf(item);
            for (int i = 0; i < s.Length; i++) if (s[i].Stat == stat) return true;
            return false;
        }

        /// <summary>Damage bonus from the stats the weapon scales with.</summary>
        public static float DamageBonus(ItemDrop.ItemData item, int[] stats)
        {
            float bonus = 0;
            // Each scaled stat adds effective value * DamagePerPoint% * grade factor; Strength
            // effective 35 at B with DamagePerPoint 1 adds 0.35 * .6 = 0.21.
            var scale = ScalingOf(item);
            for (int i = 0; i < scale.Length; i++)
                bonus += Effective(stats[(int)scale[i].Stat]) * Plugin.DamagePerPoint.Value / 100f * GradeFactor[(int)scale[i].Grade];
            return bonus;
        }

        public static int Requirement(ItemDrop.ItemData item)
        {
            // A prefab override is returned even when the weapon has no scaling; otherwise weapons
            // without scaling need nothing.
            if (!Plugin.UseRequirements.Value) return 0;
            if (item.m_dropPrefab != null && SoulsWeapons.RequirementOverride.TryGetValue(item.m_dropPrefab.name, out int o)) return o;
            if (ScalingOf(item).Length == 0) return 0;
            float damage = item.m_shared.m_damages.GetTotalDamage();
            // Damage above 20 raises the requirement one point per RequirementDamageStep, clamped
            // to 10..99; damage 65 with step 5 gives 10 + 9 = 19.
            return Mathf.Clamp(Base + Mathf.FloorToInt(Mathf.Max(0f, damage - 20f) / Plugin.RequirementDamageStep.Value), Base, Max);
        }

        public static Stat RequirementStat(ItemDrop.ItemData item)
        {
            var s = ScalingOf(item);
            // Strength is the fallback when the weapon scales with nothing.
            Stat stat = s.Length > 0 ? s[0].Stat : Stat.Strength;
            if (item == null || item.m_shared == null) return stat;
            var t = item.m_shared.m_itemType;
            // Two-handed non-claw weapons keep the first scaling stat; other weapons switch to
            // Dexterity when the first buildup value is positive.
            if ((t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) && !IsClaw(item))
                return stat;
            // If the buildup lookup throws, the exception is reported and the first scaling stat
            // is used.
            try { if (StatusBuildup.WeaponBuildup(item)[0] > 0f) return Stat.Dexterity; } catch (Exception ex) { RhSafe.Swallowed(ex, "IxleVik\\Stats.cs", 158, "RequirementStat"); return stat; }
            return stat;
        }

        public static float RequirementPenalty(ItemDrop.ItemData item, int[] stats)
        {
            int req = Requirement(item);
            // No requirement means no penalty.
            if (req <= 0) return 0f;
            // Stats below Base count as Base. Requirement 19, Dexterity 14, PenaltyPerPoint 5, cap
            // 50 gives min(50, 25) / 100 = 0.25.
            int value = Mathf.Max(stats[(int)RequirementStat(item)], Base);
            return value >= req ? 0f : Mathf.Min(Plugin.PenaltyCap.Value, (req - value) * Plugin.PenaltyPerPoint.Value) / 100f;
        }

        /// <summary>
        /// Both caches stay null until the first lookup made while ZNetScene exists, then are built
        /// once and kept.
        /// </summary>
        static Dictionary<string, float> healthByName;
        static HashSet<string> animals;

        static void BuildLookup()
        {
            // If the scene is not ready the caches remain null, so HealthOf returns 0 and IsAnimal
            // false until a later call builds them.
            if (healthByName != null || ZNetScene.instance == null) return;
            healthByName = new Dictionary<string, float>();
            animals = new HashSet<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // Null prefabs and prefabs without a named Character are skipped.
                var c = prefab ? prefab.GetComponent<Character>() : null;
                if (c == null || string.IsNullOrEmpty(c.m_name)) continue;
                // Several prefabs can share one display name; the highest health among them is
                // kept.
                if (healthByName.TryGetValue(c.m_name, out float h)) healthByName[c.m_name] = Mathf.Max(h, c.m_health);
                else healthByName[c.m_name] = c.m_health;
                if (c.m_faction == Character.Faction.AnimalsVeg) animals.Add(c.m_name);
            }
        }

        public static float HealthOf(string enemyName)
        {
            BuildLookup();
            // Unknown names give 0 rather than throwing.
            return healthByName != null && healthByName.TryGetValue(enemyName, out float h) ? h : 0f;
        }

        public static bool IsAnimal(string name)
        {
            BuildLookup();
            return animals != null && animals.Contains(name);
        }
    }
}
