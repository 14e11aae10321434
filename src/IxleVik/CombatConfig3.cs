using BepInEx.Configuration;
using Jotunn.Configs;

namespace IxleVik
{
    public static class CombatConfig3
    {
        public static ConfigEntry<bool> GuardBreak, FlaskLock, Feint, Backstep, DodgeCancel;
        /// <summary>
        /// The chip values are shares of the amount the block absorbed, from 0 to 1. A share of 0
        /// turns chip off, because the guard patch returns on a share of 0 or below. WeaponGuard
        /// values below 1 are clamped to 1 where it is used.
        /// </summary>
        public static ConfigEntry<float> BucklerChip, ShieldChip, TowerChip, WeaponGuard, BackstepStamina,
            DodgeCancelFrom;

        public static void Bind(ConfigFile c)
        {
            GuardBreak = c.Bind("Combat (Elden Ring) 2", "Guard break", true,
                "Blocking a hit with too little stamina breaks your guard: you stagger and the hit gets through.");
            BucklerChip = c.Bind("Combat (Elden Ring) 2", "Chip damage: bucklers", 0.15f,
                "Share of a blocked hit that still gets through a buckler.");
            ShieldChip = c.Bind("Combat (Elden Ring) 2", "Chip damage: shields", 0.05f,
                "Share of a blocked hit that still gets through a normal shield or a weapon.");
            TowerChip = c.Bind("Combat (Elden Ring) 2", "Chip damage: tower shields", 0f,
                "Share of a blocked hit that still gets through a tower shield.");
            // A hidden revision counter, so each default migration runs once per config file.
            var chipRev = c.Bind("Combat (Elden Ring) 2", "Chip defaults revision", 0,
                new ConfigDescription("Internal: don't change.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            if (chipRev.Value < 1) // 0.07 -> 0.05: a saved old default would mask the new one
            {
                // Only a value still exactly at the old default is moved. A user-chosen value is
                // kept.
                if (System.Math.Abs(ShieldChip.Value - 0.07f) < 0.0001f)
                {
                    ShieldChip.Value = 0.05f;
                }

                // Bumped even when nothing was changed, so the check never runs again.
                chipRev.Value = 1;
            }

            WeaponGuard = c.Bind("Combat (Elden Ring) 2", "Weapon guard boost", 1.5f,
                "Blocking with a weapon (no shield) uses this much more block power than vanilla, like Elden Ring weapons that guard decently (user: hits went almost straight through a sword).");
            FlaskLock = c.Bind("Combat (Elden Ring) 2", "Locked flask drinking", true,
                "While drinking a flask you can't attack, block or roll (the walking slow-down is the flask setting).");
            Feint = c.Bind("Combat (Elden Ring) 2", "Charged attack feint", true,
                "Block or roll while charging a heavy attack to cancel it.");
            Backstep = c.Bind("Combat (Elden Ring) 2", "Backstep", true,
                "Rolling with no direction held hops you backwards (cheaper than a roll).");
            BackstepStamina = c.Bind("Combat (Elden Ring) 2", "Backstep stamina", 0.6f,
                "Stamina of a backstep, as a share of a roll.");
            DodgeCancel = c.Bind("Combat (Elden Ring) 2", "Roll out of attacks", true,
                "A roll pressed near the end of an attack cuts the attack's recovery short (user: swings are long).");
            // The acceptable range keeps the cut point between 0.3 and 1 of the swing's learned
            // end.
            DodgeCancelFrom = c.Bind("Combat (Elden Ring) 2", "Roll out of attacks from", 0.65f,
                new ConfigDescription("How far through a swing a roll may cut it, measured to where the swing really ends (0.65: about the last quarter of the swing in time, as the hit pause stretches the start; user, 2026-10-21).",
                    new AcceptableValueRange<float>(0.3f, 1f)));
        }
    }
}
