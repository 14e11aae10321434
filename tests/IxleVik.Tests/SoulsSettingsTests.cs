using System;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The mod's settings pages in the booted game, used row by row as the settings screen does.</summary>
    [Collection("Host")]
    public class SoulsSettingsTests
    {
        public SoulsSettingsTests(BootedGame game) { }

        /// <summary>
        /// Hard fixes enemy damage at 140%; only Custom lets it change.
        /// </summary>
        [Fact]
        public void DifficultyPage_AHardWorldSetsTheRates_OnlyCustomLetsTheAdminChangeThem()
        {
            var tier = Difficulty.Setting.Value;
            float custom = Difficulty.CustomEnemyDamage.Value;
            var difficulty = Play.Row("rs_difficulty", "Difficulty");
            var enemyDamage = Play.Row("rs_difficulty", "Enemy damage");
            try
            {
                // Options are chosen by label; IndexOf gives -1 if a label is renamed.
                difficulty.SetI(Array.IndexOf(difficulty.Options, "Hard"));
                Assert.Equal("140%", enemyDamage.Value());
                Assert.False(enemyDamage.Editable);
                // Writing to the read-only row must leave the rate at 1.4.
                enemyDamage.SetF(200f);
                Assert.Equal(1.4f, Game.m_enemyDamageRate, 3);

                difficulty.SetI(Array.IndexOf(difficulty.Options, "Custom"));
                Assert.True(enemyDamage.Editable);                 // the world is hosted here: an admin
                // 200.4 is rounded to a whole percent: it shows as "200%" and the rate is exactly
                // 2.0.
                enemyDamage.SetF(200.4f);
                Assert.Equal("200%", enemyDamage.Value());
                Assert.Equal(2f, Game.m_enemyDamageRate, 3);
            }
            finally
            {
                // Custom damage is put back before the tier, so switching back finds the old
                // custom value.
                Difficulty.CustomEnemyDamage.Value = custom;
                Difficulty.Setting.Value = tier;
            }
        }

        /// <summary>
        /// Elden Ring mode is refused inside a world; Souls Combat Only swaps the page's rows after
        /// half a second, hence the 0.6 s waits.
        /// </summary>
        [Fact]
        public void SystemsPage_EldenRingModeStaysOffInAWorld_SoulsCombatOnlyShowsItsOwnPageHalfASecondLater()
        {
            bool mode = Plugin.EldenRingMode.Value;
            Plugin.EldenRingMode.Value = false;
            try
            {
                string refused = Play.Shown(() => Play.Row("rs_systems", "Elden Ring mode").Set(true));
                Assert.Contains("Elden Ring mode can only be switched on the main menu", refused);
                Assert.False(Plugin.EldenRingMode.Value);

                Play.Row("rs_systems", "Souls Combat Only").Set(true);  // pending until the next game start
                Host.Game.Run("wait 0.6");
                // The first row's title tells that the option is on.
                Assert.StartsWith("Souls Combat Only is on", Play.Page("rs_systems").Rows[0].Title);
                Play.Row("rs_systems", "Souls Combat Only").Set(false);
                Host.Game.Run("wait 0.6");
                // With the option off again, the Elden Ring mode row is back.
                Assert.NotNull(Play.Row("rs_systems", "Elden Ring mode"));
            }
            finally
            {
                Plugin.EldenRingMode.Value = mode;
            }
        }

        [Fact]
        public void WeaponMovesetsPage_BuiltAtSpawn_ListsTheCraftableWeapons()
        {
            Assert.NotNull(Play.Row("rs_weapon_movesets", "$item_sword_iron"));     // each craftable weapon has its own row
        }
    }
}
