using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Craft runes: the player's hand work (crafting at a station, building) earns them.</summary>
    [Collection("Host")]
    public class CraftPatchesTests
    {
        public CraftPatchesTests(BootedGame game) { Play.CloseMenu(); }

        [Fact]
        public void CraftingAndBuilding_EarnCraftRunes()
        {
            Player p = Player.m_localPlayer;
            long start = SoulsData.CraftRunes, before = start;
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Host.Game.Run("spawn piece_workbench");
            if (!cheats) Host.Game.Run("devcommands");
            CraftingStation workbench = Object.FindObjectsOfType<CraftingStation>().Last();
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>();
            recipe.m_craftingStation = workbench;
            ItemDrop.ItemData hammer = null;
            GameObject built = null;
            try
            {
                p.SetCraftingStation(workbench);
                InventoryGui.instance.Show(null);
                InventoryGui.instance.SetRecipe(recipe, null);
                Host.Game.Run("wait 2.1");
                Assert.Equal(1, p.GetInventory().CountItems("$item_club"));
                Assert.Equal(Plugin.EarnCraft.Value, SoulsData.CraftRunes - before);
                InventoryGui.instance.Hide();

                before = SoulsData.CraftRunes;
                hammer = Play.Equip("Hammer");
                p.SetSelectedPiece(workbench.GetComponent<Piece>());
                var pieces = Object.FindObjectsOfType<Piece>();
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.04");
                built = Object.FindObjectsOfType<Piece>().Except(pieces).Single().gameObject;
                Assert.Equal(Plugin.EarnBuild.Value, SoulsData.CraftRunes - before);
            }
            finally
            {
                InventoryGui.instance.Hide();
                p.SetCraftingStation(null);
                p.SetSelectedPiece(null);
                if (hammer != null) Play.Drop(hammer);
                p.GetInventory().RemoveItem("$item_club", p.GetInventory().CountItems("$item_club"));
                SoulsData.SpendCraftRunes(SoulsData.CraftRunes - start);
                ZNetScene.instance.Destroy(workbench.gameObject);
                if (built != null) ZNetScene.instance.Destroy(built);
                Host.Game.Run("wait 0.02");
            }
        }
    }
}
