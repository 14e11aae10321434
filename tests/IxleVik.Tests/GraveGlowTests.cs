using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The lost runes' marker: an orb over where the player fell shows how many runes lie there, and bursts away when they come back.</summary>
    [Collection("Host")]
    public class GraveGlowTests
    {
        public GraveGlowTests(BootedGame game) { }

        [Fact]
        public void LostRunes_ShowTheirAmountOverWhereThePlayerFell_AndTheOrbGoesWhenRecovered()
        {
            Player p = Player.m_localPlayer;
            Vector3 start = p.transform.position, fell = start + new Vector3(30f, 0f, 0f);
            Character greydwarf = Play.Spawn("Greydwarf");
            long before = SoulsData.Runes;
            SoulsData.AddRunes(1234);
            try
            {
                p.transform.position = fell;
                Play.Hit(greydwarf, 100000f);
                Assert.True(p.IsDead());
                // Respawning creates a new local player, which is why Player.m_localPlayer is used
                // after this instead of p.
                global::Game.instance.RequestRespawn(0f, true);
                Host.Game.Run("wait 0.1");
                GraveGlow glow = Object.FindObjectsOfType<GraveGlow>().Single();
                // The orb shows all the runes carried at death, grouped invariantly, e.g. 1,234
                // when none were held before.
                Assert.Equal((before + 1234).ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                    glow.GetComponentsInChildren<TMPro.TextMeshPro>().Single().text);
                Assert.True(Vector3.Distance(glow.transform.position, fell) < 3f);

                Player.m_localPlayer.transform.position = fell;                  // back where it fell
                Host.Game.Run("wait 0.1");
                Assert.Equal(before + 1234, SoulsData.Runes);
                // The orb bursts away after recovery, so it is only gone after a delay.
                Host.Game.Run("wait 4");
                Assert.Empty(Object.FindObjectsOfType<GraveGlow>());
            }
            finally
            {
                // Respawns if an assert failed before the test's own respawn, so later tests have
                // a living player.
                if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { global::Game.instance.RequestRespawn(0f, true); Host.Game.Run("wait 0.1"); }
                Player.m_localPlayer.transform.position = start;
                // Takes back exactly what this test added, leaving the earlier balance.
                SoulsData.SpendRunes(SoulsData.Runes - before);
                Play.Remove(greydwarf);
            }
        }
    }
}
