using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The plug-in's live combat style switch in the booted game.</summary>
    [Collection("Host")]
    public class PluginTests
    {
        public PluginTests(BootedGame game) { }

        /// <summary>Switched to Goo's Combat Overhaul, the Runeheim combat rules (a backstab's critical) are off; switched back, on again.</summary>
        [Fact]
        public void CombatStyle_SwitchedLive_TurnsTheRuneheimCombatOffAndOn()
        {
            var p = Player.m_localPlayer;
            ItemDrop.ItemData club = Play.Equip("Club");
            CombatStyle style = Plugin.Combat.Value;
            float Backstab()
            {
                Character lox = Play.Spawn("Lox");
                lox.transform.rotation = p.transform.rotation;        // its back to the player
                try
                {
                    p.AddStamina(100f);
                    Host.Game.Run("press Mouse0");
                    Host.Game.Run("wait 0.8");
                    return lox.GetMaxHealth() - lox.GetHealth();
                }
                finally { Play.Remove(lox); }
            }
            try
            {
                Plugin.Combat.Value = CombatStyle.GoosCombatOverhaul;
                float plain = Backstab();
                Assert.True(plain > 0f);
                Plugin.Combat.Value = style;
                Assert.True(Backstab() > plain * 2f);
            }
            finally
            {
                Plugin.Combat.Value = style;
                Play.Drop(club);
            }
        }
    }
}
