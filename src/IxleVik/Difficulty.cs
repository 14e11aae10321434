/*
 * Maps a world difficulty tier to a set of combat multipliers and regen and mead flags, and writes
 * the multipliers onto the game's static rates. Of picks a fixed preset for each tier or builds
 * one from the Custom config entries, and Apply copies it onto Game. Bind registers the config
 * entries and re-applies the tier when the tier or, while on Custom or Off, a Custom entry
 * changes. The Harmony patches run Apply again after each world-rate update, make five world keys
 * read false and add a line to the world modifier summary. Everything depends on Bind having run.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;

namespace IxleVik
{
    /// <summary>
    /// IxleVik' difficulty tier. While a tier is on, it sets the enemy and player damage,
    /// enemy speed and size and star chance, and the vanilla death penalty modifiers read as off.
    /// </summary>
    public static class Difficulty
    {
        /// <summary>The Elden world tier. Off leaves the World Modifiers alone; the rest drive the zone multipliers and the grace setting.</summary>
        public enum Tier
        {
            /// <summary>
            /// Off must stay the first value, since On compares against it and Of falls through to
            /// the Custom preset for it.
            /// </summary>
            Off, Story, Easy, Normal, Hard, Nightmare, Custom
        }

        /// <summary>
        /// The selected tier; On reads it as off while it is null, before Bind has run.
        /// </summary>
        public static ConfigEntry<Tier> Setting;
        public static ConfigEntry<float> CustomEnemyHealth;
        public static ConfigEntry<float> CustomEnemyDamage;
        public static ConfigEntry<float> CustomPlayerDamage;
        public static ConfigEntry<float> CustomSpeedSize;
        public static ConfigEntry<float> CustomStars;
        public static ConfigEntry<bool> CustomHealthRegen;
        public static ConfigEntry<bool> CustomEitrRegen;
        public static ConfigEntry<bool> CustomMeads;
        public static ConfigEntry<int> CustomGraces;

        /// <summary>
        /// Multipliers are fractions where 1 is unchanged. Graces uses -1 for unlimited.
        /// </summary>
        class Preset
        {
            /// <summary>
            /// Hp defaults to 1 and the bools to false, so a preset that sets neither gets normal
            /// enemy health with no regen and no meads.
            /// </summary>
            public float Hp = 1f;
            public float Enemy;
            public float Player;
            public float SpeedSize;
            public float Stars;
            public bool Health;
            public bool Eitr;
            public bool Meads;
            public int Graces;
        }

        static Preset Of(Tier t)
        {
            // Off has no case and so gets the Custom preset. This is why the regen, mead and grace
            // flags follow the Custom entries when the tier is off.
            switch (t)
            {
                case Tier.Story: return new Preset { Hp = 0.75f, Enemy = 0.50f, Player = 1.50f, SpeedSize = 1.00f, Stars = 0.50f, Health = true, Eitr = true, Meads = true, Graces = -1 };
                case Tier.Easy: return new Preset { Enemy = 1.00f, Player = 1.00f, SpeedSize = 1.00f, Stars = 1.00f, Eitr = true, Meads = true, Graces = 3 };
                case Tier.Normal: return new Preset { Enemy = 1.00f, Player = 1.00f, SpeedSize = 1.00f, Stars = 1.00f, Graces = 3 };
                case Tier.Hard: return new Preset { Hp = 1.50f, Enemy = 1.40f, Player = 0.85f, SpeedSize = 1.10f, Stars = 1.50f, Graces = 1 };
                case Tier.Nightmare: return new Preset { Hp = 2.00f, Enemy = 1.75f, Player = 0.70f, SpeedSize = 1.20f, Stars = 2.00f, Graces = 0 };
                default: // Custom
                    // Custom entries are percentages divided by 100, so 150 becomes 1.5 and 25
                    // becomes 0.25.
                    return new Preset { Hp = CustomEnemyHealth.Value / 100f, Enemy = CustomEnemyDamage.Value / 100f, Player = CustomPlayerDamage.Value / 100f, SpeedSize = CustomSpeedSize.Value / 100f, Stars = CustomStars.Value / 100f, Health = CustomHealthRegen.Value, Eitr = CustomEitrRegen.Value, Meads = CustomMeads.Value, Graces = CustomGraces.Value };
            }
        }

        /// <summary>
        /// Built anew on each read, so a config change is seen at once with no cache to clear.
        /// </summary>
        static Preset Current => Of(Setting.Value);

        public static void Bind(ConfigFile c)
        {
            // The default tier is Nightmare. AdminOnly marks these entries as admin-only in the
            // configuration manager.
            Setting = c.Bind("Difficulty", "Difficulty", Tier.Nightmare, AdminOnly(
                "Server: Runeheim's difficulty, replacing the world's Combat and Death penalty modifiers. "
                + "Story: enemies have 75% health and deal 50%, you deal 150%, half the star chance; health and eitr regen and the vanilla meads on; unlimited built graces. "
                + "Easy: everything 100%; eitr regen and the vanilla meads on, no health regen; 3 built graces. "
                + "Normal: everything 100%; no regen, no vanilla meads; 3 built graces. "
                + "Hard: enemies have 150% health and deal 140%, you deal 85%, enemies 10% faster and bigger, 1.5x star chance; no regen or meads; 1 built grace. "
                + "Nightmare: enemies have 200% health and deal 175%, you deal 70%, enemies 20% faster and bigger, 2x star chance; no regen or meads; no built graces. "
                + "Custom: every Custom setting below. "
                + "Off: the world's own modifiers apply again (regen, meads and graces follow the Custom settings)."));
            // Ranges limit Custom enemy health to 25–400 %, both damage entries to 25–300 %, speed
            // and size to 80–130 % and star chance to 0–300 %.
            CustomEnemyHealth = c.Bind("Difficulty", "Custom: enemy health %", 100f, AdminOnly("Custom difficulty: how much health enemies have.", new AcceptableValueRange<float>(25f, 400f)));
            CustomEnemyDamage = c.Bind("Difficulty", "Custom: enemy damage %", 100f, AdminOnly("Custom difficulty: how hard enemies hit.", new AcceptableValueRange<float>(25f, 300f)));
            CustomPlayerDamage = c.Bind("Difficulty", "Custom: your damage %", 100f, AdminOnly("Custom difficulty: how hard players hit.", new AcceptableValueRange<float>(25f, 300f)));
            CustomSpeedSize = c.Bind("Difficulty", "Custom: enemy speed and size %", 100f, AdminOnly("Custom difficulty: enemies' movement speed and size.", new AcceptableValueRange<float>(80f, 130f)));
            CustomStars = c.Bind("Difficulty", "Custom: star chance %", 100f, AdminOnly("Custom difficulty: chance for enemies to spawn with stars.", new AcceptableValueRange<float>(0f, 300f)));
            CustomHealthRegen = c.Bind("Difficulty", "Custom: health regen", false, AdminOnly("Custom difficulty: health regenerates (food, meads, items). Off: only the flask heals."));
            CustomEitrRegen = c.Bind("Difficulty", "Custom: eitr regen", false, AdminOnly("Custom difficulty: eitr regenerates. Off: only the eitr flask refills it."));
            CustomMeads = c.Bind("Difficulty", "Custom: vanilla meads", false, AdminOnly("Custom difficulty: the vanilla health and eitr meads can be made and drunk (applies on the next world load)."));
            // Hidden from the configuration manager through Browsable = false, but still bound,
            // and range-limited to −1 through 20.
            CustomGraces = c.Bind("Difficulty", "Custom: built graces per world", -1, new ConfigDescription(
                "Old setting: building Sites of Grace is no longer limited.",
                new AcceptableValueRange<int>(-1, 20),
                new ConfigurationManagerAttributes { Browsable = false }));
            // A change of tier re-applies at once.
            Setting.SettingChanged += (s, e) => Changed();
            // The set lists only Custom entries, so a change to Setting itself does not pass the
            // file-wide handler and Changed runs just once.
            var custom = new System.Collections.Generic.HashSet<ConfigEntryBase> { CustomEnemyHealth, CustomEnemyDamage, CustomPlayerDamage, CustomSpeedSize, CustomStars, CustomHealthRegen, CustomEitrRegen, CustomMeads, CustomGraces };
            c.SettingChanged += (s, a) =>
            {
                // Custom edits matter on Off too, because Off reads its regen and mead flags from
                // the Custom preset.
                if (custom.Contains(a.ChangedSetting) && (Setting.Value == Tier.Custom || Setting.Value == Tier.Off))
                {
                    Changed();
                }
            };
        }

        /// <summary>
        /// Re-applies the rates, then asks SiteOfGrace to update whether graces can be built.
        /// </summary>
        static void Changed()
        {
            Apply();
            SiteOfGrace.UpdateBuildable();
        }

        /// <summary>
        /// Null-safe, so patches that run before Bind see the tier as off.
        /// </summary>
        public static bool On => Setting != null && Setting.Value != Tier.Off;
        /// <summary>Enemy health multiplier for new spawns (1 while the tier is off).</summary>
        public static float EnemyHealth => On ? Current.Hp : 1f;
        /// <summary>
        /// These flags read Current even while Off, which under Off means the Custom entries.
        /// </summary>
        public static bool NoHealthRegen => Setting != null && !Current.Health;
        public static bool NoEitrRegen => Setting != null && !Current.Eitr;
        public static bool NoMeads => Setting != null && !Current.Meads;
        /// <summary>Sites of Grace one player may have built per world; -1 is unlimited (Elden Ring mode off).</summary>
        public static int MaxGraces => Plugin.EldenRingMode != null && Plugin.EldenRingMode.Value && Plugin.GraceBuildLimit != null
            ? Plugin.GraceBuildLimit.Value
            : -1;

        /// <summary>Writes the multipliers the game reads onto Game.</summary>
        public static void Apply()
        {
            // When off, this hands control back to the game's own world rates.
            if (!On)
            {
                // Turning the tier off restores the world's own rates.
                if (ZoneSystem.instance != null)
                {
                    // A failure in UpdateWorldRates is caught and passed to RhSafe.Swallowed, so
                    // Apply does not throw.
                    try
                    {
                        ZoneSystem.instance.UpdateWorldRates();
                    }
                    catch (Exception ex)
                    {
                        RhSafe.Swallowed(ex, "IxleVik\\Difficulty.cs", 109, "Apply");
                    }
                }

                return;
            }

            // Only damage, speed and size, and star rates are written here; enemy health is read
            // through EnemyHealth instead.
            Preset p = Current;
            Game.m_enemyDamageRate = p.Enemy;
            Game.m_playerDamageRate = p.Player;
            Game.m_enemySpeedSize = p.SpeedSize;
            Game.m_enemyLevelUpRate = p.Stars;
        }

        /// <summary>Writes the tier's rates after every UpdateWorldRates.</summary>
        [HarmonyPatch(typeof(Game), "UpdateWorldRates")]
        static class AfterWorldRates
        {
            /// <summary>
            /// Calling Apply only while On avoids a loop. When off, Apply calls UpdateWorldRates,
            /// and this postfix then does nothing.
            /// </summary>
            static void Postfix()
            {
                if (On)
                {
                    Apply();
                }
            }
        }

        /// <summary>The tier owns death, so the vanilla World Modifier keys read as off.</summary>
        [HarmonyPatch(typeof(ZoneSystem), "GetGlobalKey", new[] { typeof(GlobalKeys) })]
        static class IgnoreDeathKeys
        {
            // A Harmony prefix that returns false skips the original method and returns __result.
            // Returning true lets the original method run.
            static bool Prefix(GlobalKeys key, ref bool __result)
            {
                int index = (int)key;
                // Only the five GlobalKeys values from 19 to 23 inclusive are forced to read
                // false, and only while a tier is on.
                if (On && index >= 19 && index <= 23)
                {
                    __result = false;
                    return false;
                }

                return true;
            }
        }

        /// <summary>Adds the tier to the world modifier summary while it overrides the vanilla modifiers.</summary>
        [HarmonyPatch(typeof(ServerOptionsGUI), "GetWorldModifierSummary")]
        static class Summary
        {
            static void Postfix(ref string __result)
            {
                if (!On)
                {
                    return;
                }

                string line = "Combat and death: IxleVik (" + Setting.Value + ")";
                // The line is appended after a newline, or stands alone if the summary was empty.
                __result = string.IsNullOrEmpty(__result) ? line : __result + "\n" + line;
            }
        }

        /// <summary>
        /// Wraps the text and optional range in a ConfigDescription that is marked admin-only for
        /// the configuration manager.
        /// </summary>
        internal static ConfigDescription AdminOnly(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
