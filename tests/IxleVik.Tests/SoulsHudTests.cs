using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The mod's HUD in the booted game: the read-out and the graces' map pins.</summary>
    [Collection("Host")]
    public class SoulsHudTests
    {
        public SoulsHudTests(BootedGame game) { }

        /// <summary>
        /// Inactive texts are included, so lines of a hidden read-out can be read too.
        /// </summary>
        private static string[] Lines(GameObject hud) =>
            hud.GetComponentsInChildren<UnityEngine.UI.Text>(true).Select(t => t.text).ToArray();

        /// <summary>Runes and craft runes gained show in the read-out with a "+N" pop-up that goes again, and the read-out hides with the game's HUD.</summary>
        [Fact]
        public void RunesGained_ShowInTheReadOutWhileTheGamesHudShows()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            long start = SoulsData.Runes, craftStart = SoulsData.CraftRunes;
            try
            {
                Host.Game.Run("rs_runes give 1234");
                Host.Game.Run("rs_craftrunes give 56");
                Host.Game.Run("wait 0.1");
                GameObject hud = GameObject.Find("IxleVik_Hud");
                Assert.True(hud.activeInHierarchy);
                // N0 with the invariant culture puts commas in: 1234 shows as "1,234".
                Assert.Contains("Runes  " + (start + 1234).ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Lines(hud));
                Assert.Contains("+1,234", Lines(hud));
                Assert.Contains(Lines(hud), line => line.StartsWith("Craft runes") && line.Contains("+56"));
                // After 3 s the "+N" pop-ups must have gone.
                Host.Game.Run("wait 3");
                Assert.DoesNotContain("+1,234", Lines(hud));
                Assert.DoesNotContain(Lines(hud), line => line.Contains("+56"));

                // The read-out follows the game's HUD root within 0.1 s; activeSelf is checked,
                // since activeInHierarchy would follow the parent anyway.
                Hud.instance.m_rootObject.SetActive(false);
                Host.Game.Run("wait 0.1");
                Assert.False(hud.activeSelf);
                Hud.instance.m_rootObject.SetActive(true);
                Host.Game.Run("wait 0.1");
                Assert.True(hud.activeSelf);
            }
            finally
            {
                // Restored through the commands while cheats are still on, before they are
                // switched back.
                Host.Game.Run("rs_runes set " + start);
                Host.Game.Run("rs_craftrunes set " + craftStart);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }

        /// <summary>
        /// Only Icon0 pins with the grace sprite count, so other pins on the map don't spoil
        /// Single.
        /// </summary>
        private static Minimap.PinData[] GracePins() =>
            HarmonyLib.Traverse.Create(Minimap.instance).Field<System.Collections.Generic.List<Minimap.PinData>>("m_pins").Value
                .Where(pin => pin.m_type == Minimap.PinType.Icon0 && pin.m_icon == GraceIcon.Sprite).ToArray();

        /// <summary>
        /// In Elden Ring mode each discovered grace has a pin on the map, named "(respawn)" once rested at (unnamed,
        /// under the default naming); the pins go with the mode.
        /// </summary>
        [Fact]
        public void EldenRingMode_PinsTheDiscoveredGracesOnTheMap()
        {
            var p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            SiteOfGrace grace = Play.Spawn<SiteOfGrace>("RS_SiteOfGraceWorld");
            try
            {
                Plugin.EldenRingMode.Value = true;
                // The first E discovers the grace; the 2.1 s wait covers one rebuild of the grace
                // pins.
                Host.Game.Run("press E");
                Host.Game.Run("wait 2.1");
                Minimap.PinData pin = GracePins().Single();
                Assert.Equal(grace.transform.position, pin.m_pos);
                // Discovered but not rested at: the pin has no name.
                Assert.Equal("", pin.m_name);

                // A short gap keeps the second press from merging with the first.
                Host.Game.Run("wait 0.05");
                Host.Game.Run("press E");                   // rest: in Elden Ring mode the respawn point
                // Resting may open the class screen, which Escape closes before the menu is shut.
                if (ClassScreen.IsOpen) Host.Game.Run("press Escape");
                Play.CloseMenu();
                Host.Game.Run("wait 2.1");
                Assert.Equal("(respawn)", GracePins().Single().m_name);

                // Switching the mode off must clear the grace pins at the next rebuild.
                Plugin.EldenRingMode.Value = false;
                Host.Game.Run("wait 2.1");
                Assert.Empty(GracePins());
            }
            finally
            {
                Plugin.EldenRingMode.Value = false;
                Object.Destroy(grace.gameObject);
                // Forgets the graces and the chosen one and ends the rest, so later tests start
                // without them.
                SoulsData.ForgetGraces();
                SoulsData.ClearGrace();
                GraceRest.End();
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 2.1");
            }
        }
    }
}
