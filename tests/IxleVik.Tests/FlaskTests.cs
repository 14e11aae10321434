using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The Flask of Crimson Tears: in Elden Ring mode its key spends a charge and heals after the drink time.</summary>
    [Collection("Host")]
    public class FlaskTests
    {
        public FlaskTests(BootedGame game) { }

        [Fact]
        public void FlaskKey_SpendsACharge_AndHealsWhenThePourLands()
        {
            Player p = Player.m_localPlayer;
            Plugin.EldenRingMode.Value = true;
            try
            {
                Flask.Refill();
                int left = Flask.Left;
                p.SetHealth(10f);
                Host.Game.Run("press " + Plugin.FlaskKey.Value.MainKey);
                Assert.Equal(left - 1, Flask.Left);
                Assert.True(Flask.Drinking);
                // Frame by frame, so only the pour's own frame is measured.
                float before;
                int frames = 0;
                do { before = p.GetHealth(); Host.Game.Run("wait 0.02"); frames++; } while (Flask.Drinking);
                Assert.InRange(frames * 0.02f, Plugin.FlaskDrinkTime.Value - 0.05f, Plugin.FlaskDrinkTime.Value + 0.05f);
                // A drink heals 40% of max health, before potency upgrades (none here) and Faith (none above 10).
                Assert.Equal(before + p.GetMaxHealth() * 0.4f, p.GetHealth(), 2);
            }
            finally
            {
                Flask.Refill();
                Plugin.EldenRingMode.Value = false;
                p.SetHealth(p.GetMaxHealth());
            }
        }
    }
}
