using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Power stance in the booted game: a second weapon in the left hand adds to each hit and takes the guard away.</summary>
    [Collection("Host")]
    public class DualWieldTests
    {
        public DualWieldTests(BootedGame game) { }

        [Fact]
        public void PowerStance_AddsTheLeftWeaponsShareToEachHit_AndCantBlock()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            greydwarf.SetMaxHealth(1000f);
            greydwarf.SetHealth(1000f);
            ItemDrop.ItemData sword = Play.Equip("SwordIron"), axe = null;
            try
            {
                Play.Mastered(Skills.SkillType.Swords, () =>
                {
                    float alone = Play.Swing(greydwarf);
                    Assert.True(alone > 0f);
                    p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("AxeIron"), 1);
                    axe = p.GetInventory().GetAllItems()[^1];
                    InventoryGui.instance.Show(null);
                    p.UseItem(null, axe, true);       // equipped while the primary is out: the left hand
                    InventoryGui.instance.Hide();
                    Assert.Same(axe, DualWield.LeftWeapon(p));
                    Assert.True(Play.Swing(greydwarf) > alone);      // the axe's share comes along
                });
                HostLoop.SetKey(KeyCode.Mouse1, true);
                Host.Game.Run("wait 0.1");
                Assert.False(p.IsBlocking());
            }
            finally
            {
                HostLoop.SetKey(KeyCode.Mouse1, false);
                if (axe != null) Play.Drop(axe);
                Play.Drop(sword);
                Play.Remove(greydwarf);
            }
        }
    }
}
