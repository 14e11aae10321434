using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Rune Blessing in the booted game, from a Rune Arc used from the bag.</summary>
    [Collection("Host")]
    public class RuneBlessingTests
    {
        public RuneBlessingTests(BootedGame game) { }

        /// <summary>While blessed the player wears its status icon, has 10% more max health and earns 25% more runes from kills.</summary>
        [Fact]
        public void Blessed_ShowsTheIconRaisesMaxHealthAndKillRunes()
        {
            var p = Player.m_localPlayer;
            Inventory bag = p.GetInventory();
            Host.Game.Run("wait 0.1");                      // the maximums follow a blessing another test ended
            float health = p.GetMaxHealth();
            bag.AddItem(ObjectDB.instance.GetItemPrefab(SoulsItems.RuneArc), 1);
            Character greydwarf = Play.Spawn("Greydwarf");
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            long before = SoulsData.Runes;
            try
            {
                // The arc is found by its shared display name.
                p.UseItem(bag, bag.GetAllItems().Find(i => i.m_shared.m_name == "Rune Arc"), true);
                Host.Game.Run("wait 0.1");
                Assert.True(p.GetSEMan().HaveStatusEffect(RuneBlessing.Hash));
                // 10% more: 100 max health becomes 110, compared to 2 decimals.
                Assert.Equal(health * 1.1f, p.GetMaxHealth(), 2);

                for (int i = 0; i < 20 && !greydwarf.IsDead(); i++) { p.AddStamina(100f); Host.Game.Run("press Mouse0"); Host.Game.Run("wait 0.8"); }
                Assert.True(greydwarf.IsDead());
                // With RunesPerHealth 1 and a Meadows multiplier of 1, this is 40 × 1.25 = 50
                // runes.
                Assert.Equal(Mathf.RoundToInt(40f * Plugin.RunesPerHealth.Value * Plugin.BiomeRuneMult[Heightmap.Biome.Meadows].Value * 1.25f), SoulsData.Runes - before);

                RuneBlessing.Set(false);
                Host.Game.Run("wait 0.1");
                Assert.False(p.GetSEMan().HaveStatusEffect(RuneBlessing.Hash));
                Assert.Equal(health, p.GetMaxHealth(), 2);
            }
            finally
            {
                // Runs again here in case the test failed before the blessing was ended above.
                RuneBlessing.Set(false);
                SoulsData.SpendRunes(SoulsData.Runes - before);
                p.SetHealth(p.GetMaxHealth());
                Play.Drop(sword);
                // Unity's bool conversion is false for a destroyed monster, which is then not
                // removed again.
                if (greydwarf) Play.Remove(greydwarf);
                bag.RemoveItem("Rune Arc", 10);
            }
        }
    }
}
