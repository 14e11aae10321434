using System.Linq;
using RuneheimCore;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Hardcore death in the booted game: turned on through its settings rows, then the player dies.</summary>
    [Collection("Host")]
    public class HardDeathTests
    {
        public HardDeathTests(BootedGame game) { }

        private static bool Hardcore => (bool)Plugin.Instance.Config["Death", "Hardcore death"].BoxedValue;

        private static RhSettings.Row Row(string title) => RhSettings.Pages.SelectMany(p => p.Rows).Single(r => r.Title == title);

        [Fact]
        public void Hardcore_TurnedOnOnlyByConfirm_DeathLeavesNoGraveAndTakesEverything()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            var p = Player.m_localPlayer;
            try
            {
                var check = Row("Hardcore death");
                var confirm = Row("Confirm Hardcore death");
                check.Set(true);
                Assert.False(Hardcore);         // ticking only arms the confirm
                Assert.True(confirm.Active());
                confirm.Click();
                Assert.True(Hardcore);
                Assert.False(confirm.Active());

                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 5);
                Host.Game.Run("rs_runes give 500");
                int graves = Object.FindObjectsOfType<TombStone>().Length;
                var hit = new HitData();
                hit.m_damage.m_damage = 100000f;
                p.Damage(hit);
                Assert.True(p.IsDead());
                Assert.Equal(0, p.GetInventory().NrOfItems());
                Assert.Equal(graves, Object.FindObjectsOfType<TombStone>().Length);
                Assert.Equal(0L, SoulsData.Runes);
            }
            finally
            {
                Row("Hardcore death").Set(false);
                if (p.IsDead())
                {
                    global::Game.instance.RequestRespawn(0f, true);
                    Host.Game.Run("wait 0.1");
                }
                if (!cheats) Host.Game.Run("devcommands");
            }
            Assert.False(Hardcore);
            Assert.NotEqual(p, Player.m_localPlayer);
        }
    }
}
