using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The fermenter and honey keepsakes, the sacred seal's cast speed, the talisman banner and the grace map names in the booted game.</summary>
    [Collection("Host")]
    public class StationAndSealJobsTests
    {
        public StationAndSealJobsTests(BootedGame game) { }

        /// <summary>Runs the action with cheats on and the skill's keepsakes owned; takes them off and back after.</summary>
        private static void WithKeepsakes(string skill, System.Action action)
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            int[] levels = (int[])SoulsData.CraftValues.Clone();
            long runes = SoulsData.CraftRunes;
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                Host.Game.Run("rs_keepsake level " + skill + " 35");
                action();
            }
            finally
            {
                Host.Game.Run("rs_keepsake unequip all");
                SoulsData.SetCraftValues(levels);
                SoulsData.SpendCraftRunes(SoulsData.CraftRunes - runes);
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 0.02");
            }
        }

        /// <summary>
        /// A mead base ferments in 2400 s: bare, the fermenter gives nothing when tapped at 1900 s and the mead at 2500 s;
        /// put in by the Fermenter keepsake's wearer, the mead is ready at 1930 s (25% faster).
        /// </summary>
        [Fact]
        public void FermenterKeepsake_MeadPutInByTheWearerFerments25PercentFaster()
        {
            var spawned = new List<ItemDrop>();
            var bag = Player.m_localPlayer.GetInventory();
            double time = ZNet.instance.GetTimeSeconds();
            WithKeepsakes("cooking", () =>
            {
                var fermenter = Play.Spawn<Fermenter>("fermenter");
                bag.AddItem(ObjectDB.instance.GetItemPrefab("MeadBaseHealthMinor"), 1);
                bag.AddItem(ObjectDB.instance.GetItemPrefab("MeadBaseHealthMinor"), 1);
                try
                {
                    string Tap(int after)
                    {
                        Host.Game.Run("skiptime " + after);
                        Host.Game.Run("wait 0.02");
                        var before = Object.FindObjectsOfType<ItemDrop>();
                        Play.Use(fermenter);
                        var got = Object.FindObjectsOfType<ItemDrop>().Except(before).ToList();
                        spawned.AddRange(got);
                        return string.Join(",", got.Select(d => d.name));
                    }
                    Play.Use(fermenter);
                    Assert.Equal("", Tap(1900));
                    Assert.Equal("MeadHealthMinor(Clone)", Tap(600));

                    Host.Game.Run("rs_keepsake equip 1 Fermenter");
                    Play.Use(fermenter);
                    Assert.Equal("MeadHealthMinor(Clone)", Tap(1930));
                }
                finally
                {
                    foreach (var d in spawned) ZNetScene.instance.Destroy(d.gameObject);
                    ZNetScene.instance.Destroy(fermenter.gameObject);
                    bag.RemoveItem("$item_meadbasehealth", bag.CountItems("$item_meadbasehealth"));
                    ZNet.instance.SetNetTime(time);
                }
            });
        }

        /// <summary>The cooking station holds two pieces of meat; one built by the Honey keepsake's wearer takes a third.</summary>
        [Fact]
        public void HoneyKeepsake_StationBuiltByTheWearerHoldsOneMorePiece()
        {
            Player p = Player.m_localPlayer;
            var bag = p.GetInventory();
            long runes = SoulsData.CraftRunes;
            GameObject built = null;
            ItemDrop.ItemData hammer = null;
            WithKeepsakes("cooking", () =>
            {
                try
                {
                    Host.Game.Run("rs_keepsake equip 1 Honey");
                    hammer = Play.Equip("Hammer");
                    Play.LookDown(0f);
                    Play.Pick("$piece_cookingstation");
                    var station = Play.Place<CookingStation>();
                    built = station.gameObject;
                    bag.AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 4);
                    for (int i = 0; i < 4; i++) Play.Use(station);
                    var view = station.GetComponent<ZNetView>();
                    Assert.Equal(new[] { "RawMeat", "RawMeat", "RawMeat", "" },
                        Enumerable.Range(0, 4).Select(i => view.GetZDO().GetString("slot" + i)).ToArray());
                }
                finally
                {
                    if (hammer != null) Play.Drop(hammer);
                    if (built != null) ZNetScene.instance.Destroy(built);
                    bag.RemoveItem("$item_rawmeat", bag.CountItems("$item_rawmeat"));
                    SoulsData.SpendCraftRunes(SoulsData.CraftRunes - runes);
                }
            });
        }

        /// <summary>
        /// A hive makes a unit of honey in 1200 s and holds four: built by the wearer of the Queen Bee and Beehive keepsakes,
        /// it has one at 1000 s (25% faster) and eight by 10000 s (twice as much); built bare just after, none at 1000 s
        /// and four by 10000 s.
        /// </summary>
        [Fact]
        public void QueenBeeAndBeehiveKeepsakes_HiveBuiltByTheWearerMakesHoneyFasterAndHoldsTwice()
        {
            double time = ZNet.instance.GetTimeSeconds();
            long runes = SoulsData.CraftRunes;
            var built = new List<GameObject>();
            ItemDrop.ItemData hammer = null;
            WithKeepsakes("farming", () =>
            {
                try
                {
                    hammer = Play.Equip("Hammer");
                    Play.LookDown(0f);
                    Play.Pick("$piece_beehive");
                    ZDO Build()
                    {
                        built.Add(Play.Place<Beehive>().gameObject);
                        return built[^1].GetComponent<ZNetView>().GetZDO();
                    }
                    Host.Game.Run("rs_keepsake equip 1 QueenBee");
                    Host.Game.Run("rs_keepsake equip 2 Beehive");
                    ZDO worn = Build();
                    Host.Game.Run("rs_keepsake unequip all");
                    ZDO bare = Build();
                    int[] Honey(int after)
                    {
                        Host.Game.Run("skiptime " + after);
                        Host.Game.Run("wait 0.2");          // a unit an update, until it has caught up
                        return new[] { bare.GetInt("level"), worn.GetInt("level") };
                    }
                    Assert.Equal(new[] { 0, 1 }, Honey(1000));
                    Assert.Equal(new[] { 4, 8 }, Honey(9000));
                }
                finally
                {
                    if (hammer != null) Play.Drop(hammer);
                    foreach (var hive in built) ZNetScene.instance.Destroy(hive);
                    ZNet.instance.SetNetTime(time);
                    SoulsData.SpendCraftRunes(SoulsData.CraftRunes - runes);
                }
            });
        }

        /// <summary>
        /// Cast at a locked foe, the seal's cast plays at the seal cast speed (0.8): the cast animation that takes a
        /// staff 0.7 s is still running at 0.75 s, and is over by 1 s.
        /// </summary>
        [Fact]
        public void SealCast_PlaysAtTheSealCastSpeed()
        {
            var p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab(SacredSeals.WoodenCross), 1);
            ItemDrop.ItemData seal = inv.GetAllItems().Single(i => SealStrike.IsSeal(i));
            Vector3 ahead = p.transform.position + Vector3.ProjectOnPlane(GameCamera.instance.transform.forward, Vector3.up).normalized * 6f;
            Character skeleton = null;
            try
            {
                p.UseItem(inv, seal, true);
                p.AddEitr(p.GetMaxEitr());
                skeleton = Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), ahead, Quaternion.identity).GetComponent<Character>();
                Host.Game.Run("press " + CombatConfig.LockOnKey.Value.MainKey);
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.75");
                Assert.True(p.InAttack());
                Assert.Equal(Plugin.SealCastSpeed.Value, p.GetComponentInChildren<Animator>().speed);
                Host.Game.Run("wait 0.25");
                Assert.False(p.InAttack());
            }
            finally
            {
                LockOn.Target = null;
                if (skeleton != null) Object.Destroy(skeleton.gameObject);
                p.UnequipItem(seal);
                inv.RemoveItem(seal);
                Host.Game.Run("wait 0.1");
            }
        }

        /// <summary>
        /// Reading the scroll of a talisman not yet found shows the banner: the learned caption, and the talisman's name
        /// without its colour tags, in its tier's colour.
        /// </summary>
        [Fact]
        public void TalismanScrollRead_ShowsTheLearnedBannerInTheTiersColour()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            string found = SoulsData.GetString("TalismansFound");
            var talisman = Talismans.All.First(d => !TalismanScrolls.Found().Contains(d.Id) && !Talismans.Has(d.Id));
            var popup = Object.FindObjectOfType<TalismanPopup>();
            if (popup != null)                 // banners other jobs left showing or waiting are dismissed
            {
                object waiting = HarmonyLib.Traverse.Create(popup).Field("waiting").GetValue();
                waiting.GetType().GetMethod("Clear").Invoke(waiting, null);
                HarmonyLib.Traverse.Create(popup).Method("Next").GetValue();
            }
            try
            {
                inv.AddItem(ObjectDB.instance.GetItemPrefab(TalismanScrolls.IdFor(talisman)), 1);
                p.UseItem(inv, inv.GetAllItems().Last(), true);
                Host.Game.Run("wait 1");
                GameObject banner = GameObject.Find("IxleVik_TalismanPopup");
                Assert.Equal(1f, banner.GetComponent<CanvasGroup>().alpha);
                var texts = banner.GetComponentsInChildren<TMP_Text>(true).ToDictionary(t => t.name);
                Assert.Equal((talisman.TierName + " talisman learned", talisman.Name), (texts["caption"].text, texts["title"].text));
                Assert.True(ColorUtility.TryParseHtmlString(Talismans.TierColor(talisman.Tier), out Color tier));
                Assert.Equal(tier, texts["title"].color);
            }
            finally
            {
                SoulsData.SetString("TalismansFound", found ?? "");
            }
        }

        /// <summary>
        /// Two found graces in Elden Ring mode, one renamed "Home": renamed only, the map names Home alone; hidden, no pin
        /// has a name; on hover, only the grace under the cursor on the open map is named (the unnamed one, by its site).
        /// </summary>
        [Fact]
        public void GraceMapNames_RenamedOnlyNamesHome_HiddenNone_HoverOnlyTheGraceUnderTheCursor()
        {
            Vector3 start = Player.m_localPlayer.transform.position;
            Vector3 home = start + new Vector3(1000f, 0f, 0f), far = start + new Vector3(1000f, 0f, 400f);
            var graces = SoulsData.DiscoveredGraces();
            var names = graces.Select(SoulsData.GraceName).ToList();
            bool elden = Plugin.EldenRingMode.Value;
            GraceMapNames mode = Plugin.MapNames.Value;
            Vector3 mouse = Input.mousePosition;
            var pins = HarmonyLib.Traverse.Create(Minimap.instance).Field<List<Minimap.PinData>>("m_pins").Value;
            string[] Labels() => new[] { home, far }.Select(g => pins.Single(pin => pin.m_icon == GraceIcon.Sprite
                && Vector3.Distance(pin.m_pos, g) < 1f).m_name).ToArray();
            try
            {
                Plugin.EldenRingMode.Value = true;
                Plugin.MapNames.Value = GraceMapNames.RenamedOnly;
                SoulsData.DiscoverGrace(home);
                SoulsData.DiscoverGrace(far);
                SoulsData.SetGraceName(home, "Home");
                Host.Game.Run("wait 2.1");                      // the grace pins are rebuilt every 2 s
                Assert.Equal(new[] { "Home", "" }, Labels());

                Plugin.MapNames.Value = GraceMapNames.Hidden;
                Host.Game.Run("wait 2.1");
                Assert.Equal(new[] { "", "" }, Labels());

                Minimap.instance.ShowPointOnMap(far);
                HostLoop.SetMouse(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), Vector2.zero, Vector2.zero);
                Plugin.MapNames.Value = GraceMapNames.HoverOnly;
                Host.Game.Run("wait 0.1");
                Assert.NotEqual("", SoulsData.GraceDisplayName(far));
                Assert.Equal(new[] { "", SoulsData.GraceDisplayName(far) }, Labels());
            }
            finally
            {
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                HostLoop.SetMouse(mouse, Vector2.zero, Vector2.zero);
                Plugin.MapNames.Value = mode;
                Plugin.EldenRingMode.Value = elden;
                SoulsData.ForgetGraces();
                for (int i = 0; i < graces.Count; i++)
                {
                    SoulsData.DiscoverGrace(graces[i]);
                    if (names[i] != null) SoulsData.SetGraceName(graces[i], names[i]);
                }
                Host.Game.Run("wait 2.1");
            }
        }
    }
}
