using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The meads' removal under the flask system, in the booted game.</summary>
    [Collection("Host")]
    public class MeadRemovalTests
    {
        public MeadRemovalTests(BootedGame game) { }

        /// <summary>
        /// With Elden Ring mode (the flask system) on when the player arrives, a health mead can't be drunk and says
        /// so in its description; with the mode off it is drunk again.
        /// </summary>
        [Fact]
        public void FlaskSystem_RefusesTheRemovedMeads()
        {
            var p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("MeadHealthMinor"), 2);
            ItemDrop.ItemData Mead() => inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_mead_hp_minor");
            try
            {
                Plugin.EldenRingMode.Value = true;
                p.OnSpawned(false);                      // the flask system applies as the player arrives
                Assert.Contains("heal with your flasks", Mead().m_shared.m_description);
                p.UseItem(inv, Mead(), true);
                Assert.Equal(2, Mead().m_stack);

                Plugin.EldenRingMode.Value = false;
                p.UseItem(inv, Mead(), true);
                Assert.Equal(1, Mead().m_stack);
            }
            finally
            {
                Plugin.EldenRingMode.Value = false;
                inv.RemoveItem("$item_mead_hp_minor", 2);
            }
        }
    }
}
