using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Resting at a grace: the player sits beside it and the camera cranes round; walking off ends the rest.</summary>
    [Collection("Host")]
    public class GraceRestTests
    {
        public GraceRestTests(BootedGame game) { }

        [Fact]
        public void RestAtGrace_SeatsThePlayerAndCranesTheCamera_WalkingOffEndsIt()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Player p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            SiteOfGrace grace = Play.Spawn<SiteOfGrace>(SiteOfGrace.PrefabName);      // a built grace: the world's own plan never takes it away
            Transform cam = GameCamera.instance.transform;
            try
            {
                // First press discovers the grace, second rests at it; a first rest may open the
                // class screen, which must be dismissed.
                Host.Game.Run("press E");               // found
                Host.Game.Run("wait 0.1");
                Host.Game.Run("press E");               // rested
                if (ClassScreen.IsOpen) Play.Click("IxleVik_ClassScreen", "Choose");
                Assert.True(GraceRest.Active);
                Assert.True(p.InEmote());
                // Compared on the ground plane only, since the player's and the grace's heights
                // may differ.
                Assert.Equal(Plugin.SitDistance.Value, Vector3.Distance(Flat(p.transform.position), Flat(grace.transform.position)), 2);
                // Gives the camera time to swing away from its usual spot behind the player.
                Host.Game.Run("wait 1.5");
                Vector3 behind = p.GetEyePoint() - p.GetLookDir() * GameCamera.instance.m_distance;
                Assert.True(Vector3.Distance(cam.position, behind) > 1f);     // craned round to the side

                Host.Game.Run("press Escape");          // the rest screen goes
                HostLoop.SetKey(KeyCode.W, true);
                Host.Game.Run("wait 0.3");
                HostLoop.SetKey(KeyCode.W, false);
                // The emote ends at once on moving, while the rest itself may take up to a second
                // longer to end.
                Assert.False(p.InEmote());
                Host.Game.Run("wait 1");
                Assert.False(GraceRest.Active);
            }
            finally
            {
                // Released again in case an assert threw while W was held.
                HostLoop.SetKey(KeyCode.W, false);
                LevelScreen.Close();
                GraceRest.End();
                // Clears the discovery so other tests see a world with no graces found.
                SoulsData.ForgetGraces();
                Object.Destroy(grace.gameObject);
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 1");
            }
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
