using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Guard: a blocked hit still chips through, and blocking out of stamina breaks the guard.</summary>
    [Collection("Host")]
    public class GuardPatchTests
    {
        public GuardPatchTests(BootedGame game) { }

        [Fact]
        public void HeldGuard_LetsChipThroughAFullBlock_AndBreaksWithoutStamina()
        {
            Player p = Player.m_localPlayer;
            Inventory bag = p.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            ItemDrop.ItemData club = bag.GetAllItems().Last(i => i.m_shared.m_name == "$item_club");
            HitData Blow() { var hit = new HitData { m_blockable = true, m_point = p.transform.position }; hit.m_damage.m_blunt = 10f; return hit; }
            try
            {
                p.EquipItem(club);
                // Holding the right mouse button with a weapon equipped raises the guard.
                HostLoop.SetKey(KeyCode.Mouse1, true);
                Host.Game.Run("wait 0.1");
                Assert.True(p.IsBlocking());

                float health = p.GetHealth();
                p.Damage(Blow());                       // 10 against the club's guard of 10 (x1.5 for a weapon): all blocked
                // Some damage must get through a full block, but at most the configured chip
                // share, plus a small tolerance.
                Assert.InRange(health - p.GetHealth(), 0.01f, 10f * CombatConfig3.ShieldChip.Value + 0.01f);
                Assert.False(p.IsStaggering());

                p.UseStamina(p.GetStamina() - 1f);      // the block's own stamina cost empties the bar
                // The next blocked blow has no stamina left to pay for, so it must break the guard
                // and stagger.
                Assert.Contains("Guard broken", Play.Shown(() => p.Damage(Blow())));
                Assert.True(p.IsStaggering());
            }
            finally
            {
                HostLoop.SetKey(KeyCode.Mouse1, false);
                p.UnequipItem(club);
                bag.RemoveItem(club);
                p.SetHealth(p.GetMaxHealth());
                p.AddStamina(p.GetMaxStamina());
                Host.Game.Run("wait 1.1");
            }
        }
    }
}
