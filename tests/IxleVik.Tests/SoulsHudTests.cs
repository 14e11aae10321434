using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The mod's HUD read-out in the booted game.</summary>
    [Collection("Host")]
    public class SoulsHudTests
    {
        public SoulsHudTests(BootedGame game) { }

        private static string[] Lines(GameObject hud) =>
            hud.GetComponentsInChildren<UnityEngine.UI.Text>(true).Select(t => t.text).ToArray();

        /// <summary>Runes gained show in the read-out with a "+N" pop-up, and the read-out hides with the game's HUD.</summary>
        [Fact]
        public void RunesGained_ShowInTheReadOutWhileTheGamesHudShows()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            long start = SoulsData.Runes;
            try
            {
                Host.Game.Run("rs_runes give 1234");
                Host.Game.Run("wait 0.1");
                GameObject hud = GameObject.Find("IxleVik_Hud");
                Assert.True(hud.activeInHierarchy);
                Assert.Contains("Runes  " + (start + 1234).ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Lines(hud));
                Assert.Contains("+1,234", Lines(hud));
                Host.Game.Run("wait 3");
                Assert.DoesNotContain("+1,234", Lines(hud));

                Hud.instance.m_rootObject.SetActive(false);
                Host.Game.Run("wait 0.1");
                Assert.False(hud.activeSelf);
                Hud.instance.m_rootObject.SetActive(true);
                Host.Game.Run("wait 0.1");
                Assert.True(hud.activeSelf);
            }
            finally
            {
                Host.Game.Run("rs_runes set " + start);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
