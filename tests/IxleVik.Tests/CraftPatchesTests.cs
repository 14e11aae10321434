using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Craft runes: the player's hand work (crafting at a station, building) earns them.</summary>
    [Collection("Host")]
    public class CraftPatchesTests
    {
        public CraftPatchesTests(BootedGame game) { }

        [Fact]
        public void CraftingAndBuilding_EarnCraftRunes()
        {
            Player p = Player.m_localPlayer;
            long start = SoulsData.CraftRunes, before = start;
            bool cheats = global::Console.instance.IsCheatsEnabled();
            // Cheats are on only while the workbench is spawned, and then restored.
            if (!cheats) Host.Game.Run("devcommands");
            CraftingStation workbench = Play.Station("piece_workbench");
            if (!cheats) Host.Game.Run("devcommands");
            Inventory bag = p.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 2);
            ItemDrop.ItemData hammer = null;
            GameObject built = null;
            try
            {
                Play.Use(workbench);
                Play.Craft("$item_hoe");
                Assert.Equal(1, bag.CountItems("$item_hoe"));
                // A single craft earns exactly EarnCraft.
                Assert.Equal(Plugin.EarnCraft.Value, SoulsData.CraftRunes - before);
                Host.Game.Run("press Tab");             // the window closes, so the hammer builds

                before = SoulsData.CraftRunes;
                hammer = Play.Equip("Hammer");
                Play.LookDown(0f);
                Play.Pick("$piece_workbench");
                built = Play.Place<Piece>().gameObject;
                // Placing a piece earns exactly EarnBuild.
                Assert.Equal(Plugin.EarnBuild.Value, SoulsData.CraftRunes - before);
            }
            finally
            {
                InventoryGui.instance.Hide();
                if (hammer != null) Play.Drop(hammer);
                foreach (string item in new[] { "$item_hoe", "$item_wood", "$item_stone" }) bag.RemoveItem(item, bag.CountItems(item));
                // Only the runes this test earned are spent back.
                SoulsData.SpendCraftRunes(SoulsData.CraftRunes - start);
                ZNetScene.instance.Destroy(workbench.gameObject);
                if (built != null) ZNetScene.instance.Destroy(built);
                Host.Game.Run("wait 0.02");
            }
        }

        [Fact]
        public void CraftSkills_LengthenTheFoodEaten_AndQuickenCrafting()
        {
            Player p = Player.m_localPlayer;
            int[] craft = (int[])SoulsData.CraftValues.Clone();
            var skilled = (int[])craft.Clone();
            skilled[(int)CraftSkill.Cooking] = 20;
            skilled[(int)CraftSkill.Crafting] = 20;
            SoulsData.SetCraftValues(skilled);
            try
            {
                // One frame lets the new craft values take effect.
                Host.Game.Run("wait 0.02");
                // With 20 Crafting points, the 2 s craft becomes 2 × 0.8, which is 1.6 s.
                Assert.Equal(1.6f, InventoryGui.instance.m_craftDuration, 3);      // the game's 2 s, 1% quicker a Crafting point
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 1);
                p.UseItem(null, p.GetInventory().GetAllItems().Last(), true);      // eaten
                Player.Food food = p.GetFoods().Single(f => f.m_name == "CookedMeat");
                // The meat's 1200 s grows by the per-point percentage times 20. For example, 2 per
                // point gives 1200 × 1.4, which is 1680 s.
                Assert.Equal(1200f * (1f + 20 * Plugin.CookingDurationPerPoint.Value / 100f), food.m_time, 1);
            }
            finally
            {
                SoulsData.SetCraftValues(craft);
                // The eaten meat is removed so the player's foods are as before.
                p.GetFoods().RemoveAll(f => f.m_name == "CookedMeat");
                Host.Game.Run("wait 0.02");
            }
        }
    }
}
