/*
 * Adjusts two game difficulty factors through Harmony postfixes: GetDifficultyDamageScaleEnemy,
 * handled as the inverse of enemy health, and GetDifficultyDamageScalePlayer, enemy damage. Both
 * pass the fight position to Bonuses, which adds up fractional bonuses from three sources: the
 * player count within the game's difficulty range, the highest level among those players, and the
 * boss global keys set. Each source is switched by its own config entry. With player scaling on,
 * the game's factor is replaced by 1 plus the bonuses; with it off, the game's factor is kept and
 * the bonuses are added on top. If Bind has not run, the entries are null and the postfixes' catch
 * leaves the game's value untouched.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Replaces the game's player-count enemy scaling with its own, counting the players within the game's scaling range, and can add more for the Runeheim level of players nearby and for bosses defeated.</summary>
    public static class EnemyScaling
    {
        public static ConfigEntry<bool> Players, Level, Bosses;
        public static ConfigEntry<float> PlayerHealth, PlayerDamage;
        public static ConfigEntry<float> LevelHealth, LevelDamage, LevelCap;
        public static ConfigEntry<float> BossHealth, BossDamage;
        public static ConfigEntry<int> MaxPlayers;

        /// <summary>
        /// Every entry except the hidden revision goes through AdminOnly, so all of them are admin-only.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            Players = c.Bind("Difficulty scaling", "Scale with players nearby", true,
                AdminOnly("Each extra player within 100 m of a fight makes enemies tougher (replaces the game's own player-count scaling; off = the game's own)."));
            PlayerHealth = c.Bind("Difficulty scaling", "Health per extra player %", 30f,
                AdminOnly("Extra enemy health for each player after the first (the game's own: 30).",
                    new AcceptableValueRange<float>(0f, 200f)));
            PlayerDamage = c.Bind("Difficulty scaling", "Damage per extra player %", 10f,
                AdminOnly("Extra enemy damage for each player after the first (the game's own: 4).",
                    new AcceptableValueRange<float>(0f, 100f)));
            MaxPlayers = c.Bind("Difficulty scaling", "Players counted at most", 5,
                AdminOnly("Players beyond this many don't add more.",
                    new AcceptableValueRange<int>(2, 10)));

            Level = c.Bind("Difficulty scaling", "Scale with player level", false,
                AdminOnly("Enemies get tougher as the Runeheim level of the strongest player nearby rises."));
            LevelHealth = c.Bind("Difficulty scaling", "Health per level %", 1f,
                AdminOnly("Extra enemy health per level above 1.",
                    new AcceptableValueRange<float>(0f, 10f)));
            LevelDamage = c.Bind("Difficulty scaling", "Damage per level %", 0.5f,
                AdminOnly("Extra enemy damage per level above 1.",
                    new AcceptableValueRange<float>(0f, 10f)));
            LevelCap = c.Bind("Difficulty scaling", "Level bonus cap %", 150f,
                AdminOnly("The most health or damage the level can add.",
                    new AcceptableValueRange<float>(0f, 500f)));

            Bosses = c.Bind("Difficulty scaling", "Scale with bosses defeated", false,
                AdminOnly("Every boss defeated in the world makes all enemies tougher."));
            BossHealth = c.Bind("Difficulty scaling", "Health per boss %", 15f,
                AdminOnly("Extra enemy health per boss defeated.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // This is a hidden revision stored in the config file. When it is below 1, as in a new
            // file with default 0, level and boss scaling are switched off once and the revision
            // becomes 1, so later admin changes to those two entries persist.
            var rev = c.Bind("Difficulty scaling", "Defaults revision", 0,
                new ConfigDescription("Internal: don't change.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            if (rev.Value < 1)
            {
                Level.Value = false;
                Bosses.Value = false;
                rev.Value = 1;
            }
            BossDamage = c.Bind("Difficulty scaling", "Damage per boss %", 8f,
                AdminOnly("Extra enemy damage per boss defeated.",
                    new AcceptableValueRange<float>(0f, 100f)));
        }

        /// <summary>
        /// World global keys counted by Bonuses; each one set adds one boss's bonus, so up to 7.
        /// </summary>
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        /// <summary>Bonus health and damage (as fractions) for enemies fighting here, and whether the game's player-count scaling should apply.</summary>
        private static void Bonuses(Vector3 pos, out float health, out float damage, out bool players)
        {
            health = 0;
            damage = 0;
            players = Players.Value;

            // Falls back to 100 m without a Game instance; the same player list feeds both the
            // player count and the level check.
            float range = Game.instance ? Game.instance.m_difficultyScaleRange : 100f;
            // The list is static and shared, so it is cleared first or it would still hold the
            // previous call's players.
            near.Clear();
            Player.GetPlayersInRange(pos, range, near);

            if (players)
            {
                // The clamp counts at least one player, so an empty range gives 0 extra, and caps
                // the count at MaxPlayers. Example: 4 players, cap 5, 30% health and 10% damage
                // per player gives extra 3, health +0.9, damage +0.3.
                int extra = Mathf.Clamp(near.Count, 1, MaxPlayers.Value) - 1;
                health += extra * PlayerHealth.Value / 100f;
                damage += extra * PlayerDamage.Value / 100f;
            }

            if (Level.Value)
            {
                // Starting at 1 means no players, or only level-1 players, add nothing; the
                // strongest player nearby decides.
                int lv = 1;
                foreach (var p in near)
                    lv = Mathf.Max(lv, RhPlayers.Level(p));
                float cap = LevelCap.Value / 100f;
                // Health and damage are capped separately. Example: level 60 at 1% and 0.5% gives
                // +0.59 and +0.295; at level 301 health would reach 3.0 but stops at the 150% cap
                // of 1.5.
                health += Mathf.Min(cap, (lv - 1) * LevelHealth.Value / 100f);
                damage += Mathf.Min(cap, (lv - 1) * LevelDamage.Value / 100f);
            }

            // Skipped when ZoneSystem.instance is missing.
            if (Bosses.Value && ZoneSystem.instance)
            {
                int beaten = 0;
                foreach (var k in BossKeys)
                    if (ZoneSystem.instance.GetGlobalKey(k)) beaten++;
                health += beaten * BossHealth.Value / 100f;
                damage += beaten * BossDamage.Value / 100f;
            }
        }

        private static readonly List<Player> near = new List<Player>();

        /// <summary>
        /// Wraps every visible entry in Bind, with an optional acceptable range.
        /// </summary>
        internal static ConfigDescription AdminOnly(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });

        [HarmonyPatch(typeof(Game), nameof(Game.GetDifficultyDamageScaleEnemy))]
        private static class Health
        {
            private static void Postfix(Vector3 pos, ref float __result)
            {
                try
                {
                    Bonuses(pos, out float hp, out _, out bool players);
                    // the game's own health factor, kept when player scaling is off
                    float own = __result > 0.0001f ? 1f / __result : 1f;
                    // The game's result is treated as the inverse of enemy health. The base is 1
                    // with player scaling on, or else the game's own factor, plus the bonus, all
                    // times Difficulty.EnemyHealth. Example: game 0.5, scaling off, hp 0.3,
                    // EnemyHealth 1 gives own 2, scale 2.3, result about 0.435.
                    float scale = Difficulty.EnemyHealth * ((players ? 1f : own) + hp);
                    // The 0.05 floor keeps the result at most 20, and a game value at or below
                    // 0.0001 is read as factor 1 instead of being divided.
                    __result = 1f / Mathf.Max(0.05f, scale);
                }
                catch (System.Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.GetDifficultyDamageScalePlayer))]
        private static class Damage
        {
            private static void Postfix(Vector3 pos, ref float __result)
            {
                try
                {
                    Bonuses(pos, out _, out float dmg, out bool players);
                    // Damage needs no inversion: base 1 or the game's value, plus the bonus,
                    // floored at 0.05. Example: 3 extra players at 10% with player scaling on
                    // gives 1.3.
                    __result = Mathf.Max(0.05f, (players ? 1f : __result) + dmg);
                }
                catch (System.Exception e) { RhSafe.Swallowed(e); }
            }
        }
    }
}
