using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The admin's rune commands, typed into the booted game's console.</summary>
    [Collection("Host")]
    public class RuneCommandsTests
    {
        public RuneCommandsTests(BootedGame game) { }

        /// <summary>Give adds, take is clamped to what is held, set moves the balance there; kept on the player.</summary>
        [Fact]
        public void RsRunesAndRsCraftRunes_GiveTakeSet_ChangeTheBalanceKeptOnThePlayer()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            // Cheats are switched off first, so the give below must be refused.
            if (cheats) Host.Game.Run("devcommands");
            try
            {
                long start = SoulsData.Runes;
                Host.Game.Run("rs_runes give 100");         // a cheat: refused without devcommands
                Assert.Equal(start, SoulsData.Runes);
                Host.Game.Run("devcommands");
                // An amount with a thousands separator is read as 1000.
                Host.Game.Run("rs_runes give 1,000");
                Assert.Equal(start + 1000, SoulsData.Runes);
                Assert.Equal((start + 1000).ToString(), Player.m_localPlayer.m_customData["IxleVik.Runes"]);
                Host.Game.Run("rs_runes set 250");
                Assert.Equal("Runes: 250", Play.LastLine);
                // Taking 900 from 250 is clamped to 0.
                Host.Game.Run("rs_runes take 900");
                Assert.Equal("Runes: 0", Play.LastLine);
                Host.Game.Run("rs_runes give -5");
                Assert.Equal("Usage: rs_runes give|take|set <amount>", Play.LastLine);
                Host.Game.Run("rs_runes set " + start);

                long craft = SoulsData.CraftRunes;
                Host.Game.Run("rs_craftrunes set " + (craft + 7));
                Assert.Equal(craft + 7, SoulsData.CraftRunes);
                // Setting craft runes leaves the rune balance untouched.
                Assert.Equal(SoulsData.Runes, start);
                Host.Game.Run("rs_craftrunes set " + craft);
            }
            finally
            {
                // The test may toggle cheats once or twice; this toggles once more only if the
                // state differs from the start.
                if (global::Console.instance.IsCheatsEnabled() != cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
