using System;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>
    /// Keepsakes unlocked by craft levels and worn through the console in the booted game: the slot, the HUD status
    /// effect, the worn list other players read, and the effect of a few keepsakes with different hooks.
    /// </summary>
    [Collection("Host")]
    public class KeepsakeTests
    {
        public KeepsakeTests(BootedGame game) { }

        private static string Last => global::Console.instance.m_chatBuffer[^1];

        /// <summary>Runs the test with cheats on, then empties the slots and puts the craft levels back.</summary>
        private static void WithCheats(Action test)
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            int[] levels = (int[])SoulsData.CraftValues.Clone();
            if (!cheats) Host.Game.Run("devcommands");
            try { test(); }
            finally
            {
                Host.Game.Run("rs_keepsake unequip all");
                SoulsData.SetCraftValues(levels);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }

        [Fact]
        public void IronScrap_UnlockedAtCrafting40_WornShowsPublishesAndHalvesMetalWeight()
        {
            var p = Player.m_localPlayer;
            var inventory = p.GetInventory();
            string id = "RS_Ks_IronScrap";
            WithCheats(() =>
            {
                inventory.AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 10);
                try
                {
                    float bare = inventory.GetTotalWeight();
                    Host.Game.Run("rs_keepsake level crafting 39");
                    Host.Game.Run("rs_keepsake equip 1 iron scrap");
                    Assert.Equal("Iron Scrap Keepsake unlocks at Crafting 40.", Last);
                    Host.Game.Run("rs_keepsake level crafting 40");
                    Host.Game.Run("rs_keepsake equip 1 iron scrap");
                    Assert.Equal(id, Keepsakes.InSlot(0));
                    Host.Game.Run("wait 0.6");
                    Assert.True(p.GetSEMan().HaveStatusEffect(Keepsakes.Hash(id)));
                    Assert.Contains(id, p.GetComponent<ZNetView>().GetZDO().GetString(Keepsakes.ZdoKey, ""));
                    Assert.Equal(bare - 10 * 6f / 2f, inventory.GetTotalWeight(), 3);

                    // Below its level it stays slotted but stops working.
                    Host.Game.Run("rs_keepsake level crafting 39");
                    Host.Game.Run("rs_keepsake worn");
                    Assert.Contains("1: Iron Scrap Keepsake (not working)", global::Console.instance.m_chatBuffer[^8]);
                    Host.Game.Run("wait 0.6");
                    Assert.False(p.GetSEMan().HaveStatusEffect(Keepsakes.Hash(id)));
                    Assert.DoesNotContain(id, p.GetComponent<ZNetView>().GetZDO().GetString(Keepsakes.ZdoKey, ""));
                    Assert.Equal(bare, inventory.GetTotalWeight(), 3);
                }
                finally { inventory.RemoveItem("$item_bronze", 10); }
            });
        }
    }
}
