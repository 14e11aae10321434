using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The difficulty tier (a server setting) writes the game's rates and owns the death modifiers.</summary>
    [Collection("Host")]
    public class DifficultyTests
    {
        public DifficultyTests(BootedGame game) { }

        [Fact]
        public void Tier_WritesTheGamesRates_AndOffGivesTheWorldsBack()
        {
            Assert.Equal(Difficulty.Tier.Nightmare, Difficulty.Setting.Value);     // the default
            Assert.Equal(1.75f, Game.m_enemyDamageRate);
            Assert.Equal(0.7f, Game.m_playerDamageRate);
            var deathKey = (GlobalKeys)19;
            ZoneSystem.instance.SetGlobalKey(deathKey);
            try
            {
                Assert.False(ZoneSystem.instance.GetGlobalKey(deathKey));
                Difficulty.Setting.Value = Difficulty.Tier.Hard;
                Assert.Equal(1.4f, Game.m_enemyDamageRate);
                Assert.Equal(1.1f, Game.m_enemySpeedSize);
                Difficulty.Setting.Value = Difficulty.Tier.Off;
                Assert.Equal(1f, Game.m_enemyDamageRate);
                Assert.Equal(1f, Game.m_playerDamageRate);
                Assert.True(ZoneSystem.instance.GetGlobalKey(deathKey));
            }
            finally
            {
                Difficulty.Setting.Value = Difficulty.Tier.Nightmare;
                ZoneSystem.instance.RemoveGlobalKey(deathKey);
            }
            Assert.Equal(1.75f, Game.m_enemyDamageRate);
        }
    }
}
