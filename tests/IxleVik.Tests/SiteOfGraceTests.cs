using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>A Site of Grace in the booted game, used as the player uses it: the Use key, and Alt+Use.</summary>
    [Collection("Host")]
    public class SiteOfGraceTests
    {
        public SiteOfGraceTests(BootedGame game) { }

        private static T Spawn<T>(string prefab) where T : Component
        {
            var before = Object.FindObjectsOfType<T>();
            Host.Game.Run("spawn " + prefab);
            return Object.FindObjectsOfType<T>().Single(t => !before.Contains(t));
        }

        /// <summary>
        /// Use touches a lost grace (discovered), then rests at it (full health, the class pick opens), but not
        /// while an alerted enemy is near; Alt+Use renames it.
        /// </summary>
        [Fact]
        public void UseKey_DiscoversThenRestsAndAltUseRenames()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            var p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            SiteOfGrace grace = Spawn<SiteOfGrace>("RS_SiteOfGraceWorld");
            Character enemy = null;
            try
            {
                Vector3 at = grace.transform.position;
                Assert.False(grace.Built);
                Assert.False(SoulsData.GraceDiscovered(at));
                Host.Game.Run("press E");
                Assert.True(SoulsData.GraceDiscovered(at));
                Assert.True(grace.Discovered);

                p.SetHealth(p.GetMaxHealth() / 2f);
                enemy = Spawn<Character>("Greydwarf");
                Host.Game.Run("wait 0.2");                  // it sees the player
                Host.Game.Run("press E");
                Assert.Equal(p.GetMaxHealth() / 2f, p.GetHealth(), 1);
                Object.Destroy(enemy.gameObject);
                Host.Game.Run("wait 0.1");

                p.SetHealth(p.GetMaxHealth() / 2f);
                Host.Game.Run("press E");
                Assert.Equal(p.GetMaxHealth(), p.GetHealth(), 1);
                Assert.True(ClassScreen.IsOpen);
                Host.Game.Run("press Escape");              // "decide later"; the pause menu opens with it
                Assert.False(ClassScreen.IsOpen);
                if (Menu.IsVisible()) Host.Game.Run("press Escape");

                HostLoop.SetKey(KeyCode.LeftShift, true);
                Host.Game.Run("press E");
                HostLoop.SetKey(KeyCode.LeftShift, false);
                Assert.True(TextInput.IsVisible());
                TextInput.instance.OnEnter("Firelink");
                Assert.Equal("Firelink", SoulsData.GraceName(at));
                Assert.Equal("Firelink", grace.DisplayName);
            }
            finally
            {
                if (enemy != null) Object.Destroy(enemy.gameObject);
                Object.Destroy(grace.gameObject);
                SoulsData.ForgetGraces();
                GraceRest.End();
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 1");                    // the camera pans back
            }
        }
    }
}
