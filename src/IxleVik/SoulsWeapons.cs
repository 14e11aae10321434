using System.Collections.Generic;

namespace IxleVik
{
    /// <summary>
    /// Scaling and requirement overrides for individual weapons, keyed by prefab name.
    /// Stats.ScalingOf and Stats.Requirement read these before falling back to the skill type.
    /// </summary>
    public static class SoulsWeapons
    {
        /// <summary>The Grafted Greatsword: B in Strength, D in Dexterity.</summary>
        public const string GraftedGreatsword = "RS_GraftedGreatsword";

        // An array rather than one scaling and one stat, because this is the same shape as
        // Stats.ScalingOf's return value and keeps RequirementStat agreeing with the hit.
        public static readonly Dictionary<string, Stats.Scale[]> ScalingOverride
            = new Dictionary<string, Stats.Scale[]>
            {
                { GraftedGreatsword, new Stats.Scale[]
                    { new Stats.Scale(Stat.Strength, Stats.Grade.B),
                      new Stats.Scale(Stat.Dexterity, Stats.Grade.D) } },

                { "RS_WoodenCross", new Stats.Scale[]
                    { new Stats.Scale(Stat.Faith, Stats.Grade.D) } },
            };

        /// <summary>
        /// Stats.Requirement returns these values as they stand, skipping the damage formula and
        /// the Base to Max clamp, but only while UseRequirements is on. The stat checked is still
        /// the first entry of the weapon's scaling.
        /// </summary>
        public static readonly Dictionary<string, int> RequirementOverride = new Dictionary<string, int>
        {
            { GraftedGreatsword, 40 },
            { "RS_WoodenCross",  10 },
        };
    }
}
