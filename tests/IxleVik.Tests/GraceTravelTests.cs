using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Travel between graces: from the rest screen's Travel button, a click on a discovered grace on the map takes the player there.</summary>
    [Collection("Host")]
    public class GraceTravelTests
    {
        public GraceTravelTests(BootedGame game) { }

        [Fact]
        public void TravelButton_ThenAClickOnAGraceThePlayerBuiltOnTheMap_TakesThePlayerThere()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Player p = Player.m_localPlayer;
            Vector3 stood = p.transform.position, far = stood + new Vector3(300f, 0f, 200f);
            Plugin.EldenRingMode.Value = true;
            p.transform.position = far;
            SiteOfGrace built = Play.Spawn<SiteOfGrace>(SiteOfGrace.PrefabName);      // built out there, and left unvisited
            p.transform.position = stood;
            SiteOfGrace grace = Play.Spawn<SiteOfGrace>(SiteOfGrace.PrefabName);      // the grace the player rests at
            try
            {
                Host.Game.Run("wait 0.1");
                Host.Game.Run("press E");               // rested
                if (ClassScreen.IsOpen) Play.Click("IxleVik_ClassScreen", "Choose");
                Assert.True(LevelScreen.IsOpen);

                Play.Click("IxleVik_LevelScreen", "Travel");
                Assert.True(Minimap.IsOpen());
                Host.Game.Run("wait 0.1");
                Host.Game.Run("press Escape");              // the map closes with no pick, and the rest screen comes back
                Host.Game.Run("wait 1");
                Assert.False(Minimap.IsOpen());
                Assert.False(Menu.IsVisible());
                Assert.True(LevelScreen.IsOpen);
                Play.Click("IxleVik_LevelScreen", "Travel");
                Vector3 off = (built.transform.position - p.transform.position) / Minimap.instance.m_pixelSize;   // the map opens on the player
                HostLoop.SetMouse(new Vector2(Screen.width / 2f + off.x, Screen.height / 2f + off.z), Vector2.zero, Vector2.zero);
                Host.Game.Run("press Mouse0");
                Assert.False(Minimap.IsOpen());
                Assert.True(p.IsTeleporting());
                Host.Game.Run("wait 2.1");                  // a distant teleport's load
                Vector3 to = built.transform.position;
                Assert.InRange(Vector3.Distance(new Vector3(to.x, 0f, to.z), new Vector3(p.transform.position.x, 0f, p.transform.position.z)), 1.9f, 2.1f);
            }
            finally
            {
                Plugin.EldenRingMode.Value = false;
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                LevelScreen.Close();
                GraceRest.End();
                SoulsData.ForgetGraces();
                Object.Destroy(grace.gameObject);
                Object.Destroy(built.gameObject);
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 1");
            }
        }
    }
}
