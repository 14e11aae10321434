using System;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>
    /// Talismans given and worn through the console in the booted game: what each caller works out
    /// changes as the talisman's text says, and goes back when it is taken off.
    /// </summary>
    [Collection("Host")]
    public class TalismanTests
    {
        public TalismanTests(BootedGame game) { }

        /// <summary>Runs the job bare, then with the talisman worn in slot 1, and takes it off again.</summary>
        private static (T Bare, T Worn) BareAndWorn<T>(string talisman, Func<T> job)
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                T bare = job();
                Host.Game.Run("rs_talisman give " + talisman);
                Host.Game.Run("rs_talisman equip 1 " + talisman);
                Assert.True(Talismans.Has("RS_Tal_" + talisman));
                return (bare, job());
            }
            finally
            {
                Host.Game.Run("rs_talisman unequip all");
                if (!cheats) Host.Game.Run("devcommands");
            }
        }

        [Fact]
        public void TurnipSeed_SneakingDrainsThirtyPercentLessStamina()
        {
            var p = Player.m_localPlayer;
            var (bare, worn) = BareAndWorn("TurnipSeed", () =>
            {
                Host.Game.Run("press LeftControl");     // crouch: sneaking drains stamina every frame
                float before = p.GetStamina();
                Host.Game.Run("wait 1");
                float drained = before - p.GetStamina();
                Host.Game.Run("press LeftControl");
                return drained;
            });
            Assert.True(bare > 1f);
            Assert.Equal(bare * 0.7f, worn, 3);
        }
    }
}
