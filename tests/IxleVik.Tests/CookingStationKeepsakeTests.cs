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
        /// Meat that cooks in 1 s and burns 1 s later: bare it is still raw at 0.9 s and burnt at 2.2 s. Worn, the ladle
        /// cooks it by 0.9 s (x1.2), the mortar keeps it from burning until 2.33 s (2/3 speed), and the kettle tags the
        /// meat taken off the station.
        /// </summary>
        [Fact]
        public void LadleCooksFaster_MortarBurnsSlower_KettleTagsTheCookedMeat()
        {
            Player p = Player.m_localPlayer;
            bool cheats = global::Console.instance.IsCheatsEnabled();
            int[] levels = (int[])SoulsData.CraftValues.Clone();
            long runes = SoulsData.CraftRunes;
            if (!cheats) Host.Game.Run("devcommands");
            var station = Play.Spawn<CookingStation>("piece_cookingstation");
            var spawned = new ItemDrop[0];
            try
            {
                station.m_slots = new[] { station.transform };
                station.m_overCookedItem = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
                station.m_conversion.Add(new CookingStation.ItemConversion
                {
                    m_from = ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>(),
                    m_to = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>(),
                    m_cookTime = 1f,
                });
                var view = station.GetComponent<ZNetView>();
                string[] Cook()
                {
                    view.InvokeRPC("RPC_AddItem", "RawMeat");
                    Host.Game.Run("wait 0.9");
                    string early = view.GetZDO().GetString("slot0");
                    Host.Game.Run("wait 1.3");
                    return new[] { early, view.GetZDO().GetString("slot0") };
                }
                Assert.Equal(new[] { "RawMeat", "Coal" }, Cook());
                view.InvokeRPC("RPC_RemoveDoneItem", p.transform.position);
                Assert.Equal("", view.GetZDO().GetString("slot0"));

                Host.Game.Run("rs_keepsake level cooking 35");
                Host.Game.Run("rs_keepsake equip 1 CauldronLadle");
                Host.Game.Run("rs_keepsake equip 2 MortarAndPestle");
                Host.Game.Run("rs_keepsake equip 3 BogWitchsKettle");
                Assert.Equal(new[] { "CookedMeat", "CookedMeat" }, Cook());
                var before = Object.FindObjectsOfType<ItemDrop>();
                view.InvokeRPC("RPC_RemoveDoneItem", p.transform.position);
                spawned = Object.FindObjectsOfType<ItemDrop>().Except(before).ToArray();
                Assert.NotEmpty(spawned);   // one, or two when the cooking skill cooks double
                Assert.All(spawned, d => Assert.Equal("CookedMeat(Clone)", d.name));
                Assert.All(spawned, d => Assert.NotEqual("", d.m_itemData.m_customData.GetValueOrDefault("rs_kettle", "")));
            }
            finally
            {
                foreach (var d in spawned) ZNetScene.instance.Destroy(d.gameObject);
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
