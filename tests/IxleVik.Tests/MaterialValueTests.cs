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
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            CraftingStation workbench = Play.Spawn<CraftingStation>("piece_workbench");
            if (!cheats) Host.Game.Run("devcommands");
            var recipe = Play.ClubRecipe(workbench);
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>(), m_amount = 1 } };
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 1);
            try
            {
                p.SetCraftingStation(workbench);
                InventoryGui.instance.Show(null);
                InventoryGui.instance.SetRecipe(recipe, null);
                Host.Game.Run("wait 2.1");
                Assert.Equal(1, p.GetInventory().CountItems("$item_club"));
                Assert.Equal(Mathf.RoundToInt(Plugin.EarnCraft.Value * (1 + Plugin.EarnMaterialTier.Value)), SoulsData.CraftRunes - start);
                Assert.Contains("Bronze = 1", File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "IxleVik.MaterialTiers.txt")));
            }
            finally
            {
                InventoryGui.instance.Hide();
                p.SetCraftingStation(null);
                p.GetInventory().RemoveItem("$item_club", p.GetInventory().CountItems("$item_club"));
                p.GetInventory().RemoveItem("$item_bronze", p.GetInventory().CountItems("$item_bronze"));
                SoulsData.SpendCraftRunes(SoulsData.CraftRunes - start);
                ZNetScene.instance.Destroy(workbench.gameObject);
                Host.Game.Run("wait 0.02");
            }
        }
    }
}
