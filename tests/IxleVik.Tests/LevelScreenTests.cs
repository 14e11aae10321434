using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The level screen in the booted game, opened by resting at a Site of Grace and used through its buttons.</summary>
    [Collection("Host")]
    public class LevelScreenTests
    {
        public LevelScreenTests(BootedGame game) { }

        [Fact]
        public void RestAtGrace_PicksAClassThenBuysACraftLevelAndWearsTheKeepsakeItUnlocks()
        {
            // devcommands toggles cheats, so it is run again at the end only if the test turned
            // cheats on.
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            var p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            int[] stats = (int[])SoulsData.StatValues.Clone(), craft = (int[])SoulsData.CraftValues.Clone();
            long craftRunes = SoulsData.CraftRunes;
            var grace = Play.Spawn<SiteOfGrace>("RS_SiteOfGraceWorld");
            try
            {
                // From Crafting 4, a single bought level reaches 5, where the WorkbenchChisel
                // keepsake unlocks.
                Host.Game.Run("rs_keepsake level crafting 4");
                Host.Game.Run("rs_craftrunes give 100000");
                Host.Game.Run("press E");               // found
                Host.Game.Run("wait 0.1");
                Host.Game.Run("press E");               // rested
                Assert.True(ClassScreen.IsOpen);
                Play.Click("IxleVik_ClassScreen", "Choose");
                Assert.True(Classes.HasChosen);
                Assert.True(LevelScreen.IsOpen);

                Play.Click("IxleVik_LevelScreen", "Craft Skills");
                Play.Click("IxleVik_LevelScreen", "+", 0);  // Crafting
                // "+" only stages the level. It is stored when Confirm is pressed.
                Assert.Equal(4, SoulsData.CraftValues[0]);
                Play.Click("IxleVik_LevelScreen", "Confirm");
                Assert.Equal(5, SoulsData.CraftValues[0]);
                // Buying the level spent some of the 100000 runes given above.
                Assert.True(SoulsData.CraftRunes < craftRunes + 100000);

                Play.Click("IxleVik_LevelScreen", "Keepsakes");
                Play.Click("IxleVik_LevelScreen", "+", 0);  // Keepsake 1: the first it unlocked
                // As with levels, the slot stays empty until Confirm.
                Assert.Equal("", Keepsakes.InSlot(0));
                Play.Click("IxleVik_LevelScreen", "Confirm");
                Assert.Equal("RS_Ks_WorkbenchChisel", Keepsakes.InSlot(0));

                Host.Game.Run("press Escape");
                Assert.False(LevelScreen.IsOpen);
            }
            finally
            {
                LevelScreen.Close();
                Host.Game.Run("rs_keepsake unequip all");
                // Clearing the class makes the class screen open again on the next rest.
                SoulsData.SetString("Class", "");
                SoulsData.SetStats(stats);
                SoulsData.SetCraftValues(craft);
                Host.Game.Run("rs_craftrunes set " + craftRunes);
                Object.Destroy(grace.gameObject);
                // The spawned grace is forgotten, so a later test can find a grace again.
                SoulsData.ForgetGraces();
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 0.1");
            }
        }
    }
}
