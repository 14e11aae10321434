using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The class pick, opened by the first rest at a Site of Grace.</summary>
    [Collection("Host")]
    public class ClassesTests
    {
        public ClassesTests(BootedGame game) { Play.CloseMenu(); }

        private static void Click(string label) =>
            GameObject.Find("IxleVik_ClassScreen").GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == label).onClick.Invoke();

        [Fact]
        public void FirstRest_PicksAClass_WhichAddsTenAndItsBonusToEachStat()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Player p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            int[] stats = (int[])SoulsData.StatValues.Clone();
            string chosen = Classes.Chosen;
            SoulsData.SetString("Class", "");
            Host.Game.Run("spawn RS_SiteOfGraceWorld");
            SiteOfGrace grace = Object.FindObjectsOfType<SiteOfGrace>().Last();
            try
            {
                Host.Game.Run("press E");               // found
                Host.Game.Run("wait 0.1");
                Host.Game.Run("press E");               // rested
                Assert.True(ClassScreen.IsOpen);
                Click("Dvergr Runecaster");
                Click("Choose");
                Assert.Equal("Dvergr Runecaster", Classes.Chosen);
                int[] bonus = Classes.Bonus(Classes.All[4]);     // Mind and Intelligence above 10, capped at 5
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
