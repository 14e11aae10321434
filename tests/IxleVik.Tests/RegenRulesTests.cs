using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The regeneration rules of the flask system in the booted game.</summary>
    [Collection("Host")]
    public class RegenRulesTests
    {
        public RegenRulesTests(BootedGame game) { }

        /// <summary>Eitr comes back by itself, but not with the flask system on (Elden Ring mode, default difficulty).</summary>
        [Fact]
        public void FlaskSystem_StopsEitrRegeneration()
        {
            var p = Player.m_localPlayer;
            float regen = p.m_eiterRegen;
            p.m_eiterRegen = 5f;                            // a fresh player's: the rule zeroes it for the session
            try
            {
                p.UseEitr(p.GetMaxEitr());
                Host.Game.Run("wait 1");
                Assert.True(p.GetEitr() > 0f);

                Plugin.EldenRingMode.Value = true;
                p.UseEitr(p.GetMaxEitr());
                Host.Game.Run("wait 1");
                Assert.Equal(0f, p.GetEitr());
            }
            finally
            {
                Plugin.EldenRingMode.Value = false;
                p.m_eiterRegen = regen;
            }
        }
    }
}
