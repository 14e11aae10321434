using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The always-on IxleVik status effect in the booted game.</summary>
    [Collection("Host")]
    public class SE_SoulsTests
    {
        public SE_SoulsTests(BootedGame game) { }

        /// <summary>The HUD keeps the effect on the player, and through it the player's stats raise the weapon's hits.</summary>
        [Fact]
        public void KeptOn_ItScalesTheWeaponsHitsWithTheStats()
        {
            var p = Player.m_localPlayer;
            p.GetSEMan().RemoveStatusEffect(SE_Souls.Hash, true);
            Host.Game.Run("wait 0.05");
            Assert.True(p.GetSEMan().HaveStatusEffect(SE_Souls.Hash));

            Character skeleton = Play.Spawn("Skeleton");
            ItemDrop.ItemData club = Play.Equip("Club");
            int[] stats = (int[])SoulsData.StatValues.Clone();
            float Hit()
            {
                skeleton.SetHealth(skeleton.GetMaxHealth());
                p.AddStamina(100f);
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.8");
                return skeleton.GetMaxHealth() - skeleton.GetHealth();
            }
            try
            {
                Hit();                                      // the first hit on an unaware foe is a critical
                float plain = Hit();
                Assert.True(plain > 0f);
                SoulsData.SetStats(stats.Select(v => v + 20).ToArray());
                Assert.True(Hit() > plain * 1.05f);
            }
            finally
            {
                SoulsData.SetStats(stats);
                Play.Drop(club);
                Play.Remove(skeleton);
            }
        }
    }
}
