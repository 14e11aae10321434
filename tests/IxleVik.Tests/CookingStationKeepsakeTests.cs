using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The cooking-station keepsakes in the booted game: meat put on a station by the wearer, cooked and taken off.</summary>
    [Collection("Host")]
    public class CookingStationKeepsakeTests
    {
        public CookingStationKeepsakeTests(BootedGame game) { }

        /// <summary>
        /// Meat cooks in 25 s and burns 25 s later: bare it is still raw at 22.5 s and burnt at 55 s. Worn, the ladle
        /// cooks it by 22.5 s (x1.2), the mortar keeps it from burning until 58 s (2/3 speed), and the kettle tags the
        /// meat taken off the station.
        /// </summary>
        [Fact]
        public void LadleCooksFaster_MortarBurnsSlower_KettleTagsTheCookedMeat()
        {
            Player p = Player.m_localPlayer;
            var bag = p.GetInventory();
            bool cheats = global::Console.instance.IsCheatsEnabled();
            int[] levels = (int[])SoulsData.CraftValues.Clone();
            long runes = SoulsData.CraftRunes;
            if (!cheats) Host.Game.Run("devcommands");
            var station = Play.Spawn<CookingStation>("piece_cookingstation");
            var spawned = new ItemDrop[0];
            bag.AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 2);
            try
            {
                var view = station.GetComponent<ZNetView>();
                string[] Cook()
                {
                    Play.Use(station);
                    Host.Game.Run("wait 22.5");
                    string early = view.GetZDO().GetString("slot0");
                    Host.Game.Run("wait 32.5");
                    return new[] { early, view.GetZDO().GetString("slot0") };
                }
                Assert.Equal(new[] { "RawMeat", "Coal" }, Cook());
                var burnt = Object.FindObjectsOfType<ItemDrop>();
                Play.Use(station);
                Assert.Equal("", view.GetZDO().GetString("slot0"));
                spawned = Object.FindObjectsOfType<ItemDrop>().Except(burnt).ToArray();

                Host.Game.Run("rs_keepsake level cooking 35");
                Host.Game.Run("rs_keepsake equip 1 CauldronLadle");
                Host.Game.Run("rs_keepsake equip 2 MortarAndPestle");
                Host.Game.Run("rs_keepsake equip 3 BogWitchsKettle");
                Assert.Equal(new[] { "CookedMeat", "CookedMeat" }, Cook());
                var before = Object.FindObjectsOfType<ItemDrop>();
                Play.Use(station);
                var cooked = Object.FindObjectsOfType<ItemDrop>().Except(before).ToArray();
                spawned = spawned.Concat(cooked).ToArray();
                Assert.NotEmpty(cooked);   // one, or two when the cooking skill cooks double
                Assert.All(cooked, d => Assert.Equal("CookedMeat(Clone)", d.name));
                Assert.All(cooked, d => Assert.NotEqual("", d.m_itemData.m_customData.GetValueOrDefault("rs_kettle", "")));
            }
            finally
            {
                foreach (var d in spawned) ZNetScene.instance.Destroy(d.gameObject);
                bag.RemoveItem("$item_rawmeat", bag.CountItems("$item_rawmeat"));
                bag.RemoveItem("$item_coal", bag.CountItems("$item_coal"));         // the burnt meat, picked up meanwhile
                ZNetScene.instance.Destroy(station.gameObject);
                Host.Game.Run("rs_keepsake unequip all");
                SoulsData.SetCraftValues(levels);
                SoulsData.SpendCraftRunes(SoulsData.CraftRunes - runes);
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 0.02");
            }
        }
    }
}
