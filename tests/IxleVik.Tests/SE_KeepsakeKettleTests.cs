using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The Bog Witch's Kettle's food bonus in the booted game.</summary>
    [Collection("Host")]
    public class SE_KeepsakeKettleTests
    {
        public SE_KeepsakeKettleTests(BootedGame game) { }

        /// <summary>Eating food a kettle wearer cooked for carrying raises the carry weight by 5% while the food lasts.</summary>
        [Fact]
        public void KettleCookedFood_EatenRaisesTheCarryWeightFivePercent()
        {
            var p = Player.m_localPlayer;
            Inventory bag = p.GetInventory();
            float carry = p.GetMaxCarryWeight();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 1);
            ItemDrop.ItemData meat = bag.GetAllItems().Single(i => i.m_shared.m_name == "$item_cookedmeat");
            meat.m_customData["rs_kettle"] = "carry";       // what the kettle wearer's cooking put on it
            try
            {
                p.UseItem(bag, meat, true);
                Host.Game.Run("wait 1.5");
                var se = p.GetSEMan().GetStatusEffect("SE_RS_Kettle_carry".GetStableHashCode()) as SE_KeepsakeKettle;
                Assert.NotNull(se);
                Assert.Equal("+5%", se.GetIconText());
                Assert.Equal(carry + p.m_maxCarryWeight * 0.05f, p.GetMaxCarryWeight(), 2);
            }
            finally
            {
                p.GetFoods().Clear();
                Host.Game.Run("wait 1.5");
                bag.RemoveItem("$item_cookedmeat", 5);
            }
            Assert.Equal(carry, p.GetMaxCarryWeight(), 2);
        }
    }
}
