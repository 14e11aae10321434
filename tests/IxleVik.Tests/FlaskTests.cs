using BepInEx.Configuration;
using UnityEngine;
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
            if (Menu.IsVisible()) Host.Game.Run("press Escape");   // a pause menu another test left open
            Plugin.EldenRingMode.Value = true;
            try
            {
                Flask.Refill();
                int left = Flask.Left;
                p.SetHealth(10f);
                Host.Game.Run("press " + Plugin.FlaskKey.Value.MainKey);
                Assert.Equal(left - 1, Flask.Left);
                Assert.Equal(10f, p.GetHealth());
                Host.Game.Run("wait " + (Plugin.FlaskDrinkTime.Value + 0.1f).ToString(System.Globalization.CultureInfo.InvariantCulture));
                Assert.Equal(10f + p.GetMaxHealth() * Flask.HealFraction(SoulsData.FlaskPotencyUps, SoulsData.EffStats), p.GetHealth(), 2);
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
