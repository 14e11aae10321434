using Xunit;

namespace IxleVik.Tests
{
    /// <summary>One Elden Ring engine: without Eldenheim the built-in copy runs, and its on/off follows the combat style.</summary>
    [Collection("Host")]
    public class EldenheimCompatTests
    {
        public EldenheimCompatTests(BootedGame game) { }

        [Fact]
        public void CombatStyle_TurnsTheBuiltInEngineOnAndOff()
        {
            Assert.Equal(CombatStyle.EldenRing, Plugin.Combat.Value);
            Assert.True(CaldeNia.Settings.Enabled.Value);
            try
            {
                Plugin.Combat.Value = CombatStyle.IxleVik;
                Assert.False(CaldeNia.Settings.Enabled.Value);
            }
            finally { Plugin.Combat.Value = CombatStyle.EldenRing; }
            Assert.True(CaldeNia.Settings.Enabled.Value);
        }
    }
}
