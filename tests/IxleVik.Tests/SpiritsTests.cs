using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Spirit summons in the booted game: bought from Hildir, then called with the Calling Bell.</summary>
    [Collection("Host")]
    public class SpiritsTests
    {
        public SpiritsTests(BootedGame game) { }

        /// <summary>The veil bought unlocks the mimic; the bell calls it for 50 eitr, with a tenth more health than its
        /// owner for each upgrade of the bell (here two, at the forge: quality 3).</summary>
        [Fact]
        public void MimicVeil_BoughtFromHildir_ThenTheBellSummonsTheMimicForFiftyEitr_WithATenthMoreHealthPerBellUpgrade()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            var hildir = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Hildir"), p.transform.position + p.transform.forward * 2f, UnityEngine.Quaternion.identity).GetComponent<Trader>();
            Trader.TradeItem Veil() => hildir.GetAvailableItems().Find(i => i.m_prefab.name == "RS_Spirit_Mimic");
            float baseEitr = Plugin.BaseEitr.Value;
            // Plenty of coins for the veil, so the purchase can't fail for lack of money.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 3000);
            inv.AddItem(ObjectDB.instance.GetItemPrefab(Spirits.Bell), 1);
            var bell = inv.GetAllItems().Find(i => i.m_shared.m_name == Spirits.BellName);
            // Quality 3 is two upgrades: health × (1 + 2 × 0.1) = 1.2 × the owner's.
            bell.m_quality = 3;
            try
            {
                Play.Use(hildir);
                Play.Click("Store", "Mimic Veil");
                Play.Click("Store", "$store_buy");
                Assert.True(Spirits.Owns("Mimic"));
                Assert.Equal("Mimic", Spirits.Worn);
                Assert.Equal(0, inv.CountItems("Mimic Veil"));      // the token is redeemed at once
                Assert.Null(Veil());                                // and no longer sold

                // The bell refuses while the player has under 50 eitr.
                Assert.Contains("Not enough eitr (50 needed)", Play.Shown(() => p.UseItem(inv, bell, true)));
                Plugin.BaseEitr.Value = 60f;
                // The wait lets the raised BaseEitr reach the player before the 60 eitr are added.
                Host.Game.Run("wait 0.1");
                p.AddEitr(60f);
                float eitrLeft = 0f;
                // Eitr is read right after the call, before the wait: 60 − 50 = 10.
                string answered = Play.Shown(() => { p.UseItem(inv, bell, true); eitrLeft = p.GetEitr(); Host.Game.Run("wait 2"); });
                Assert.Equal(10f, eitrLeft, 0);
                Assert.Contains("[Mimic] summoned for 60s", answered);
                Assert.Equal(p.GetMaxHealth() * 1.2f, UnityEngine.Object.FindObjectOfType<Spectral>().GetComponent<Player>().GetMaxHealth(), 3);
                // Ringing again during the cooldown is refused.
                Assert.Contains("answers again in 10 min", Play.Shown(() => p.UseItem(inv, bell, true)));
            }
            finally
            {
                StoreGui.instance.Hide();
                Plugin.BaseEitr.Value = baseEitr;
                // Clears the owned spirits, so the veil is sold again on the next run.
                SoulsData.SetString("Spirits.Owned", "");
                Spirits.Wear("");
                inv.RemoveItem(bell);
                inv.RemoveItem("$item_coins", 10000);
                foreach (var s in UnityEngine.Object.FindObjectsOfType<Spectral>()) UnityEngine.Object.Destroy(s.gameObject);
                UnityEngine.Object.Destroy(hildir.gameObject);
                Host.Game.Run("wait 0.1");
            }
        }

        /// <summary>
        /// An unknown spirit name lists the spirits; no name unlocks and wears the mimic.
        /// </summary>
        [Fact]
        public void SpiritCommand_UnlocksAndWearsTheMimic_OrListsTheSpirits()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                Host.Game.Run("rs_spirit Wolf");
                Assert.Equal("No spirit Wolf. Spirits: Mimic", Play.LastLine);
                Host.Game.Run("rs_spirit");
                Assert.Equal("Mimic Veil unlocked (worn: Mimic).", Play.LastLine);
                Assert.True(Spirits.Owns("Mimic"));
            }
            finally
            {
                SoulsData.SetString("Spirits.Owned", "");
                Spirits.Wear("");
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
