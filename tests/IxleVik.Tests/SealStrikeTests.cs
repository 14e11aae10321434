using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The Sacrificial Stones Seal's cast in the booted game.</summary>
    [Collection("Host")]
    public class SealStrikeTests
    {
        public SealStrikeTests(BootedGame game) { }

        /// <summary>
        /// Raised with nothing aimed at, the seal says "No target" and spends nothing; locked on an undead foe, the
        /// strike lands after the raise, spends its eitr and burns the foe with spirit damage.
        /// </summary>
        [Fact]
        public void SealCast_StrikesTheLockedFoeWithSpiritForItsEitr()
        {
            var p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab(SacredSeals.WoodenCross), 1);
            ItemDrop.ItemData seal = inv.GetAllItems().Single(i => SealStrike.IsSeal(i));
            GameCamera cam = GameCamera.instance;
            Vector3 ahead = p.transform.position + Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized * 6f;
            Character skeleton = null;
            float regen = p.m_eiterRegen;
            p.m_eiterRegen = 0f;                            // so that what the cast spends stays spent
            try
            {
                p.UseItem(inv, seal, true);
                Assert.Same(seal, p.GetCurrentWeapon());
                p.AddEitr(p.GetMaxEitr());
                float eitr = p.GetEitr();
                Assert.True(eitr >= TalismanEffects.SealEitr);

                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 1");
                Assert.Equal(eitr, p.GetEitr());

                skeleton = Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), ahead, Quaternion.identity).GetComponent<Character>();
                Host.Game.Run("press " + CombatConfig.LockOnKey.Value.MainKey);
                Assert.Same(skeleton, LockOn.Target);
                float health = skeleton.GetHealth();
                Host.Game.Run("press Mouse0");
                Assert.Equal(health, skeleton.GetHealth());
                Host.Game.Run("wait 1");
                Assert.True(skeleton.GetHealth() < health);
                Assert.Equal(eitr - TalismanEffects.SealEitr, p.GetEitr(), 1);
            }
            finally
            {
                p.m_eiterRegen = regen;
                LockOn.Target = null;
                if (skeleton != null) Object.Destroy(skeleton.gameObject);
                p.UnequipItem(seal);
                inv.RemoveItem(seal);
                Host.Game.Run("wait 0.1");
            }
        }
    }
}
