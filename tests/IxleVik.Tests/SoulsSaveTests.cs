using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Character saving in the booted game: a checkpoint saves the character a moment later.</summary>
    [Collection("Host")]
    public class SoulsSaveTests
    {
        public SoulsSaveTests(BootedGame game) { }

        [Fact]
        public void UnlockingASpirit_SavesTheCharacterOneSecondLater()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                Assert.DoesNotContain("Character saved", Play.Shown(() => Host.Game.Run("rs_spirit")));
                Assert.True(SoulsSave.Dirty);
                Assert.DoesNotContain("Character saved", Play.Shown(() => Host.Game.Run("wait 0.8")));
                Assert.Contains("Character saved (checkpoint).", Play.Shown(() => Host.Game.Run("wait 0.4")));
                Assert.False(SoulsSave.Dirty);
            }
            finally
            {
                SoulsData.SetString("Spirits.Owned", "");
                Spirits.Wear("");
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
