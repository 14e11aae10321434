using System;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The mod's usable items in the booted game: used from the inventory, sold by traders, dropped as loot.</summary>
    [Collection("Host")]
    public class SoulsItemsTests
    {
        public SoulsItemsTests(BootedGame game) { }

        /// <summary>What the game printed (messages, console lines) while the action ran.</summary>
        internal static string Said(Action action) => Play.Shown(action);

        /// <summary>
        /// Two arcs are added so that one is left to show a second use is refused.
        /// </summary>
        [Fact]
        public void RuneArc_UsedFromTheInventory_GivesRuneBlessingOnceAndIsConsumed()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab(SoulsItems.RuneArc), 2);
            // The same item is used twice; the second use must refuse it and keep it.
            var arc = inv.GetAllItems().Find(i => i.m_shared.m_name == "Rune Arc");
            try
            {
                string used = Play.Shown(() => { p.UseItem(inv, arc, true); Host.Game.Run("wait 0.1"); });
                Assert.True(RuneBlessing.Active);
                Assert.Contains("Rune Blessing: +10% max health", used);
                Assert.Equal(1, inv.CountItems("Rune Arc"));

                // a second blessing is refused, and the arc is kept
                string refused = Play.Shown(() => p.UseItem(inv, arc, true));
                Assert.Contains("You already have Rune Blessing", refused);
                Assert.Equal(1, inv.CountItems("Rune Arc"));
            }
            finally
            {
                RuneBlessing.Set(false);
                inv.RemoveItem("Rune Arc", 10);
            }
        }

        [Fact]
        public void BlackForestScroll_TeachesATalismanOfItsBiome_ItsOwnScrollThenCrumblesIntoRuneArcs()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            // Saved to be restored in finally; null is treated as empty in the checks below.
            string found = SoulsData.GetString("TalismansFound");
            ItemDrop.ItemData Give(string id)
            {
                inv.AddItem(ObjectDB.instance.GetItemPrefab(id), 1);
                // ?. skips items that have no drop prefab.
                return inv.GetAllItems().Find(i => i.m_dropPrefab?.name == id);
            }
            try
            {
                int before = TalismanScrolls.Found().Count;
                p.UseItem(inv, Give(TalismanScrolls.IdFor(Heightmap.Biome.BlackForest)), true);
                // The single talisman whose id is missing from the saved string is the one learned
                // here.
                var learned = Assert.Single(TalismanScrolls.Found(), id => !(found ?? "").Contains(id));
                Assert.Equal(Heightmap.Biome.BlackForest, Talismans.Find(learned).Pool);
                Assert.Equal(before + 1, TalismanScrolls.Found().Count);

                // The scroll of a talisman already learned teaches nothing new and leaves Rune
                // Arcs instead.
                p.UseItem(inv, Give(TalismanScrolls.IdFor(Talismans.Find(learned))), true);
                Assert.Equal(before + 1, TalismanScrolls.Found().Count);
                Assert.True(inv.CountItems("Rune Arc") > 0);
            }
            finally
            {
                SoulsData.SetString("TalismansFound", found ?? "");
                inv.RemoveItem("Rune Arc", 100);
            }
        }

        /// <summary>
        /// Haldor sells the arc for 150 until the character has bought two; Hildir never offers it.
        /// </summary>
        [Fact]
        public void Haldor_SellsRuneArcsUpToTheCharactersCap()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            var haldor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), p.transform.position + p.transform.forward * 2f, UnityEngine.Quaternion.identity).GetComponent<Trader>();
            var hildir = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Hildir")).GetComponent<Trader>();
            // null when the trader does not offer the arc.
            Trader.TradeItem Arc(Trader t) => t.GetAvailableItems().Find(i => i.m_prefab.name == SoulsItems.RuneArc);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
            try
            {
                Assert.Null(Arc(hildir));
                Play.Use(haldor);
                for (int bought = 0; bought < 2; bought++)
                {
                    Assert.Equal(150, Arc(haldor).m_price);
                    Play.Click("Store", "Rune Arc");
                    Play.Click("Store", "$store_buy");
                }
                Assert.Equal(2, inv.CountItems("Rune Arc"));
                // 500 coins less two arcs at 150 leaves 200.
                Assert.Equal(200, inv.CountItems("$item_coins"));
                Assert.Null(Arc(haldor));       // sold out for this character
            }
            finally
            {
                StoreGui.instance.Hide();
                // Resets this character's purchase count, so the cap doesn't carry over to the
                // next run.
                SoulsData.SetInt("Bought.haldor." + SoulsItems.RuneArc, 0);
                inv.RemoveItem("Rune Arc", 10);
                inv.RemoveItem("$item_coins", 1000);
                UnityEngine.Object.Destroy(haldor.gameObject);
                UnityEngine.Object.Destroy(hildir.gameObject);
            }
        }

        /// <summary>
        /// The boss is killed far from the player; the loot within 5 m of it is counted.
        /// </summary>
        [Fact]
        public void Boss_DropsOneOrTwoRuneArcs()
        {
            var at = new UnityEngine.Vector3(300f, 30f, 300f);
            var boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), at, UnityEngine.Quaternion.identity).GetComponent<Character>();
            var hit = new HitData();
            // Damage this large kills the boss outright.
            hit.m_damage.m_damage = 1e6f;
            boss.Damage(hit);
            Host.Game.Run("wait 0.1");
            var arcs = Array.FindAll(UnityEngine.Object.FindObjectsOfType<ItemDrop>(),
                d => Utils.GetPrefabName(d.gameObject) == SoulsItems.RuneArc && UnityEngine.Vector3.Distance(d.transform.position, at) < 5f);
            int dropped = 0;
            // Stacks are summed, since one drop may hold both arcs.
            foreach (var d in arcs) { dropped += d.m_itemData.m_stack; UnityEngine.Object.Destroy(d.gameObject); }
            Assert.InRange(dropped, 1, 2);
        }

        [Fact]
        public void DungeonChest_MayHoldARuneArc_OpenWorldChestDoesNot()
        {
            // A chance of 100 leaves no randomness: a dungeon chest must hold an arc.
            float chance = Plugin.ChestRuneArcChance.Value;
            Plugin.ChestRuneArcChance.Value = 100f;
            var prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            // The chest at height 5000 is the dungeon one and the chest at 30 the open-world one.
            var dungeon = UnityEngine.Object.Instantiate(prefab, new UnityEngine.Vector3(0f, 5000f, 0f), UnityEngine.Quaternion.identity);
            var field = UnityEngine.Object.Instantiate(prefab, new UnityEngine.Vector3(0f, 30f, 0f), UnityEngine.Quaternion.identity);
            try
            {
                Assert.Equal(1, dungeon.GetComponent<Container>().GetInventory().CountItems("Rune Arc"));
                Assert.Equal(0, field.GetComponent<Container>().GetInventory().CountItems("Rune Arc"));
            }
            finally
            {
                Plugin.ChestRuneArcChance.Value = chance;
                UnityEngine.Object.Destroy(dungeon);
                UnityEngine.Object.Destroy(field);
            }
        }
    }
}
