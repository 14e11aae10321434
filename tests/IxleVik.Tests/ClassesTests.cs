using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The class pick, opened by the first rest at a Site of Grace.</summary>
    [Collection("Host")]
    public class ClassesTests
    {
        public ClassesTests(BootedGame game) { }

        [Fact]
        public void FirstRest_PicksAClass_WhichAddsTenAndItsBonusToEachStat()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            // devcommands toggles cheats, so it runs only when they were off, and runs again in
            // the finally block to switch them back.
            if (!cheats) Host.Game.Run("devcommands");
            Player p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            int[] stats = (int[])SoulsData.StatValues.Clone();
            string chosen = Classes.Chosen;
            // An empty class makes the next rest count as the first one, which opens the class
            // pick.
            SoulsData.SetString("Class", "");
            SiteOfGrace grace = Play.Spawn<SiteOfGrace>("RS_SiteOfGraceWorld");
            try
            {
                Host.Game.Run("press E");               // found
                Host.Game.Run("wait 0.1");
                Host.Game.Run("press E");               // rested
                Assert.True(ClassScreen.IsOpen);
                Play.Click("IxleVik_ClassScreen", "Dvergr Runecaster");
                Play.Click("IxleVik_ClassScreen", "Choose");
                Assert.Equal("Dvergr Runecaster", Classes.Chosen);
                int[] bonus = Classes.Bonus(Classes.All[4]);     // Mind and Intelligence above 10, capped at 5
                // Each stat gains 10 plus its class bonus, capped at 99. For example, 95 + 10 + 0
                // gives 99.
                Assert.Equal(stats.Select((v, i) => System.Math.Min(99, v + 10 + bonus[i])), SoulsData.StatValues);
                Assert.Equal(5, bonus[5]);
                Assert.True(LevelScreen.IsOpen);
            }
            finally
            {
                LevelScreen.Close();
                GraceRest.End();
                SoulsData.SetString("Class", chosen ?? "");
                SoulsData.SetStats(stats);
                Object.Destroy(grace.gameObject);
                SoulsData.ForgetGraces();
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 0.1");
            }
        }
    }
}
