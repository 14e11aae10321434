using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Primary and secondary weapons in the booted game: the secondary set in the inventory, power stance by key.</summary>
    [Collection("Host")]
    public class WeaponSlotsTests
    {
        public WeaponSlotsTests(BootedGame game) { }

        /// <summary>
        /// Y and R act only when held. The short wait after release keeps two holds in a row from
        /// counting as one.
        /// </summary>
        private static void Hold(KeyCode key)
        {
            HostLoop.SetKey(key, true);
            Host.Game.Run("wait 0.5");
            HostLoop.SetKey(key, false);
            Host.Game.Run("wait 0.1");
        }

        [Fact]
        public void SecondaryEquippedInTheInventory_HoldingYStowsAndDrawsPowerStance_HoldingRDrawsBoth()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("SwordIron"), 1);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("AxeIron"), 1);
            var sword = inv.GetAllItems().Find(i => i.m_shared.m_name == "$item_sword_iron");
            var axe = inv.GetAllItems().Find(i => i.m_shared.m_name == "$item_axe_iron");
            try
            {
                p.EquipItem(sword);
                Assert.Same(sword, WeaponSlots.Primary(p));
                // UseItem is called while the inventory is open, which equips the axe as the
                // secondary instead of replacing the primary.
                InventoryGui.instance.Show(null);
                p.UseItem(inv, axe, true);                 // equipped while the inventory is open: the secondary
                InventoryGui.instance.Hide();
                Assert.Same(axe, WeaponSlots.Secondary(p));
                Assert.Same(sword, WeaponSlots.RightItem(p));
                Assert.Same(axe, WeaponSlots.LeftItem(p));

                Hold(KeyCode.Y);
                Assert.Null(WeaponSlots.LeftItem(p));
                Hold(KeyCode.Y);
                Assert.Same(axe, WeaponSlots.LeftItem(p));

                // With both hands empty, holding R has to draw both weapons from the remembered
                // slots.
                p.UnequipItem(axe);
                p.UnequipItem(sword);
                Hold(KeyCode.R);
                Assert.Same(sword, WeaponSlots.RightItem(p));
                Assert.Same(axe, WeaponSlots.LeftItem(p));
            }
            finally
            {
                // Both items are unequipped before they are removed, so neither stays in the
                // player's hands.
                p.UnequipItem(axe);
                p.UnequipItem(sword);
                inv.RemoveItem(axe);
                inv.RemoveItem(sword);
            }
        }
    }
}
