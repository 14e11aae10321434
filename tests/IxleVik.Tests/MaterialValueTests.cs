using System.IO;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The material tiers behind the craft runes, in the booted game.</summary>
    [Collection("Host")]
    public class MaterialValueTests
    {
        public MaterialValueTests(BootedGame game) { }

        /// <summary>Crafting from a Black Forest material (tier 1 in the tiers file the mod writes) earns the tier's bonus of craft runes.</summary>
        [Fact]
        public void CraftingFromATierOneMaterial_EarnsTheTiersBonus()
        {
            Player p = Player.m_localPlayer;
            long start = SoulsData.CraftRunes;
            // devcommands toggles cheats, so it is run only if they were off, and run again once
            // the forge is placed to switch them back.
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            CraftingStation forge = Play.Station("forge");
            if (!cheats) Host.Game.Run("devcommands");
            Inventory bag = p.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 1);
            try
            {
                Play.Use(forge);
                Play.Craft("$item_bronzenails x10");
                Assert.Equal(10, bag.CountItems("$item_bronzenails"));
                // The gain is EarnCraft × (1 + EarnMaterialTier), rounded: with EarnCraft 10 and a
                // tier bonus of 0.5, 10 × 1.5 = 15 craft runes.
                Assert.Equal(Mathf.RoundToInt(Plugin.EarnCraft.Value * (1 + Plugin.EarnMaterialTier.Value)), SoulsData.CraftRunes - start);
                Assert.Contains("Bronze = 1", File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "IxleVik.MaterialTiers.txt")));
            }
            finally
            {
                InventoryGui.instance.Hide();
                bag.RemoveItem("$item_bronzenails", bag.CountItems("$item_bronzenails"));
                bag.RemoveItem("$item_bronze", bag.CountItems("$item_bronze"));
                // Spends only what this test earned, so the balance returns to its start.
                SoulsData.SpendCraftRunes(SoulsData.CraftRunes - start);
                ZNetScene.instance.Destroy(forge.gameObject);
                Host.Game.Run("wait 0.02");
            }
        }
    }
}
