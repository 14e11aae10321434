using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The level screen in the booted game, opened by resting at a Site of Grace and used through its buttons.</summary>
    [Collection("Host")]
    public class LevelScreenTests
    {
        public LevelScreenTests(BootedGame game) { }

        /// <summary>Clicks the shown button with that label under the named screen (the nth, in the screen's order).</summary>
        private static void Click(string screen, string label, int nth = 0)
        {
            var buttons = GameObject.Find(screen).GetComponentsInChildren<Button>()
                .Where(b => b.gameObject.activeInHierarchy && b.GetComponentInChildren<Text>().text == label).ToList();
            buttons[nth].onClick.Invoke();
        }

        [Fact]
        public void RestAtGrace_PicksAClassThenBuysACraftLevelAndWearsTheKeepsakeItUnlocks()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            var p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            int[] stats = (int[])SoulsData.StatValues.Clone(), craft = (int[])SoulsData.CraftValues.Clone();
            long craftRunes = SoulsData.CraftRunes;
            Host.Game.Run("spawn RS_SiteOfGraceWorld");
            var grace = Object.FindObjectsOfType<SiteOfGrace>().Last();
            try
            {
                Host.Game.Run("rs_keepsake level crafting 4");
                Host.Game.Run("rs_craftrunes give 100000");
                Host.Game.Run("press E");               // found
                Host.Game.Run("wait 0.1");
                Host.Game.Run("press E");               // rested
                Assert.True(ClassScreen.IsOpen);
                Click("IxleVik_ClassScreen", "Choose");
                Assert.True(Classes.HasChosen);
                Assert.True(LevelScreen.IsOpen);

                Click("IxleVik_LevelScreen", "Craft Skills");
                Click("IxleVik_LevelScreen", "+", 0);  // Crafting
                Assert.Equal(4, SoulsData.CraftValues[0]);
                Click("IxleVik_LevelScreen", "Confirm");
                Assert.Equal(5, SoulsData.CraftValues[0]);
                Assert.True(SoulsData.CraftRunes < craftRunes + 100000);

                Click("IxleVik_LevelScreen", "Keepsakes");
                Click("IxleVik_LevelScreen", "+", 0);  // Keepsake 1: the first it unlocked
                Assert.Equal("", Keepsakes.InSlot(0));
                Click("IxleVik_LevelScreen", "Confirm");
                Assert.Equal("RS_Ks_WorkbenchChisel", Keepsakes.InSlot(0));

                Host.Game.Run("press Escape");
                Assert.False(LevelScreen.IsOpen);
            }
            finally
            {
                LevelScreen.Close();
                Host.Game.Run("rs_keepsake unequip all");
                SoulsData.SetString("Class", "");
                SoulsData.SetStats(stats);
                SoulsData.SetCraftValues(craft);
                Host.Game.Run("rs_craftrunes set " + craftRunes);
                Object.Destroy(grace.gameObject);
                SoulsData.ForgetGraces();
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 0.1");
            }
        }
    }
}
