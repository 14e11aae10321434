/*
 * Equips a silver mace and then an iron mace on the local player in the booted game, and checks
 * that a WeaponAura component sits among the player's children only while the silver one is held.
 * A short wait follows each equip so the game can update the hand. The finally block unequips and
 * removes both maces however the asserts end.
 */
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Weapon auras in the booted game: an elemental weapon in the hand carries its aura.</summary>
    [Collection("Host")]
    public class WeaponAurasTests
    {
        public WeaponAurasTests(BootedGame game) { }

        [Fact]
        public void FrostMaceInTheHand_WearsItsAura_AnIronMaceNone()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("MaceSilver"), 1);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("MaceIron"), 1);
            // The added items are found again in the inventory by their shared name tokens.
            var silver = inv.GetAllItems().Find(i => i.m_shared.m_name == "$item_mace_silver");
            var iron = inv.GetAllItems().Find(i => i.m_shared.m_name == "$item_mace_iron");
            try
            {
                p.EquipItem(silver);
                Host.Game.Run("wait 0.1");
                Assert.NotNull(p.GetComponentInChildren<WeaponAura>());   // no mesh effects bundle here: it keeps Valheim's own aura

                // Equipping the iron mace takes the silver one's place in the hand, so its aura
                // must be gone.
                p.EquipItem(iron);
                Host.Game.Run("wait 0.1");
                Assert.Null(p.GetComponentInChildren<WeaponAura>());
            }
            finally
            {
                p.UnequipItem(silver);
                p.UnequipItem(iron);
                inv.RemoveItem(silver);
                inv.RemoveItem(iron);
            }
        }
    }
}
