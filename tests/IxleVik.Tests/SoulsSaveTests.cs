using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>
    /// Character saving in the booted game: a checkpoint saves the character a moment later, to its file, from which
    /// a new start reads the mod's data back.
    /// </summary>
    [Collection("Host")]
    public class SoulsSaveTests
    {
        public SoulsSaveTests(BootedGame game) { }

        [Fact]
        public void UnlockingASpirit_SavesTheCharacterOneSecondLater_AndANewStartLoadsIt()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            long runes = SoulsData.Runes;
            int[] stats = (int[])SoulsData.StatValues.Clone();
            GameObject loaded = null;
            try
            {
                Host.Game.Run("rs_runes give 250");
                SoulsData.SetStats(new[] { 15, 10, 11, 14, 13, 10, 10, 10 });
                Assert.DoesNotContain("Character saved", Play.Shown(() => Host.Game.Run("rs_spirit")));
                Assert.True(SoulsSave.Dirty);
                Assert.DoesNotContain("Character saved", Play.Shown(() => Host.Game.Run("wait 0.8")));
                Assert.Contains("Character saved (checkpoint).", Play.Shown(() => Host.Game.Run("wait 0.4")));
                Assert.False(SoulsSave.Dirty);

                // A new start: the game reads the character's file and gives the spawned player its data.
                var profile = new PlayerProfile("player");
                Assert.True(profile.Load());
                Player player = (loaded = new GameObject("Player")).AddComponent<Player>();
                profile.LoadPlayerData(player);
                Assert.Equal((runes + 250).ToString(), player.m_customData["IxleVik.Runes"]);
                Assert.Equal("15,10,11,14,13,10,10,10", player.m_customData["IxleVik.Stats"]);
                Assert.Equal(Player.m_localPlayer.m_customData, player.m_customData);
            }
            finally
            {
                if (loaded != null) Object.Destroy(loaded);
                SoulsData.SetString("Spirits.Owned", "");
                Spirits.Wear("");
                SoulsData.SetStats(stats);
                Host.Game.Run("rs_runes set " + runes);
                Host.Game.Run("wait 1.5");      // the "+250" pop-up fades
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
