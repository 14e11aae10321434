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
            ItemDrop.ItemData sword = Play.Equip("SwordIron"), axe = null;
            float SwingHit()
            {
                p.AddStamina(p.GetMaxStamina());
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.04");
                Assert.True(p.InAttack());
                var hit = new HitData { m_point = greydwarf.GetCenterPoint(), m_skill = Skills.SkillType.Swords };
                hit.m_damage.m_slash = 4f;
                hit.SetAttacker(p);
                greydwarf.Damage(hit);          // the swing's hit, as it lands
                Host.Game.Run("wait 1");
                greydwarf.SetHealth(greydwarf.GetMaxHealth());
                return hit.m_damage.m_chop;
            }
            try
            {
                Assert.Equal(0f, SwingHit());
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("AxeIron"), 1);
                axe = p.GetInventory().GetAllItems()[^1];
                InventoryGui.instance.Show(null);
                p.UseItem(null, axe, true);       // equipped while the primary is out: the left hand
                InventoryGui.instance.Hide();
                Assert.Same(axe, DualWield.LeftWeapon(p));
                Assert.True(SwingHit() > 0f);     // the axe's chop comes along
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
