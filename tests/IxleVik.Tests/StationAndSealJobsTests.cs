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
        /// A mead base that ferments in 1 s: bare, the fermenter gives nothing when tapped at 0.85 s and the mead at
        /// 1.15 s; put in by the Fermenter keepsake's wearer, the mead is ready at 0.85 s (25% faster).
        /// </summary>
        [Fact]
        public void FermenterKeepsake_MeadPutInByTheWearerFerments25PercentFaster()
        {
            var spawned = new List<ItemDrop>();
            WithKeepsakes("cooking", () =>
            {
                var fermenter = Play.Spawn<Fermenter>("fermenter");
                try
                {
                    fermenter.m_fermentationDuration = 1f;
                    fermenter.m_conversion.Add(new Fermenter.ItemConversion
                    {
                        m_from = ObjectDB.instance.GetItemPrefab("MeadBaseHealthMinor").GetComponent<ItemDrop>(),
                        m_to = ObjectDB.instance.GetItemPrefab("MeadHealthMinor").GetComponent<ItemDrop>(),
                    });
                    var view = fermenter.GetComponent<ZNetView>();
                    string Tap(float after)
                    {
                        Host.Game.Run("wait " + after);
                        var before = Object.FindObjectsOfType<ItemDrop>();
                        view.InvokeRPC("RPC_Tap");
                        var got = Object.FindObjectsOfType<ItemDrop>().Except(before).ToList();
                        spawned.AddRange(got);
                        return string.Join(",", got.Select(d => d.name));
                    }
                    view.InvokeRPC("RPC_AddItem", "MeadBaseHealthMinor");
                    Assert.Equal("", Tap(0.85f));
                    Assert.Equal("MeadHealthMinor(Clone)", Tap(0.3f));

                    Host.Game.Run("rs_keepsake equip 1 Fermenter");
                    view.InvokeRPC("RPC_AddItem", "MeadBaseHealthMinor");
                    Assert.Equal("MeadHealthMinor(Clone)", Tap(0.85f));
                }
                finally
                {
                    foreach (var d in spawned) ZNetScene.instance.Destroy(d.gameObject);
                    ZNetScene.instance.Destroy(fermenter.gameObject);
                }
            });
        }

        /// <summary>A cooking station of two slots, built by the Honey keepsake's wearer, takes a third piece of meat.</summary>
        [Fact]
        public void HoneyKeepsake_StationBuiltByTheWearerHoldsOneMorePiece()
        {
            Player p = Player.m_localPlayer;
            var prefab = ZNetScene.instance.GetPrefab("piece_cookingstation").GetComponent<CookingStation>();
            Transform[] slots = prefab.m_slots;
            long runes = SoulsData.CraftRunes;
            GameObject built = null;
            ItemDrop.ItemData hammer = null;
            WithKeepsakes("cooking", () =>
            {
                try
                {
                    prefab.m_slots = new[] { 0f, 0.25f }.Select(x =>
                    {
                        var slot = new GameObject("slot", typeof(ParticleSystem), typeof(AudioSource)).transform;
                        slot.SetParent(prefab.transform, false);
                        slot.localPosition = new Vector3(x, 1f, 0f);
                        return slot;
                    }).ToArray();
                    Host.Game.Run("rs_keepsake equip 1 Honey");
                    hammer = Play.Equip("Hammer");
                    Play.LookDown(0f);
                    p.SetSelectedPiece(prefab.GetComponent<Piece>());
                    var before = Object.FindObjectsOfType<CookingStation>();
                    Host.Game.Run("press Mouse0");
                    Host.Game.Run("wait 0.04");
                    var station = Object.FindObjectsOfType<CookingStation>().Except(before).Single();
                    built = station.gameObject;
                    var view = station.GetComponent<ZNetView>();
                    for (int i = 0; i < 4; i++) view.InvokeRPC("RPC_AddItem", "RawMeat");
                    Assert.Equal(new[] { "RawMeat", "RawMeat", "RawMeat", "" },
                        Enumerable.Range(0, 4).Select(i => view.GetZDO().GetString("slot" + i)).ToArray());
                }
                finally
                {
                    p.SetSelectedPiece(null);
                    if (hammer != null) Play.Drop(hammer);
                    if (built != null) ZNetScene.instance.Destroy(built);
                    foreach (var slot in prefab.m_slots) Object.Destroy(slot.gameObject);
                    prefab.m_slots = slots;
                    SoulsData.SpendCraftRunes(SoulsData.CraftRunes - runes);
                }
            });
        }

        /// <summary>
        /// A hive that makes a unit of honey a second and holds one: built by the wearer of the Queen Bee and Beehive keepsakes,
        /// it has one at 0.9 s (25% faster) and two by 3 s (twice as much); built bare just after, none at 0.8 s and one by 3 s.
        /// </summary>
        [Fact]
        public void QueenBeeAndBeehiveKeepsakes_HiveBuiltByTheWearerMakesHoneyFasterAndHoldsTwice()
        {
            Player p = Player.m_localPlayer;
            var prefab = ZNetScene.instance.GetPrefab("piece_beehive").GetComponent<Beehive>();
            float secPerUnit = prefab.m_secPerUnit;
            int maxHoney = prefab.m_maxHoney;
            long runes = SoulsData.CraftRunes;
            var built = new List<GameObject>();
            ItemDrop.ItemData hammer = null;
            WithKeepsakes("farming", () =>
            {
                try
                {
                    prefab.m_secPerUnit = 1f;
                    prefab.m_maxHoney = 1;
                    hammer = Play.Equip("Hammer");
                    Play.LookDown(0f);
                    p.SetSelectedPiece(prefab.GetComponent<Piece>());
                    ZDO Build()
                    {
                        var before = Object.FindObjectsOfType<Beehive>();
                        Host.Game.Run("press Mouse0");
                        Host.Game.Run("wait 0.04");
                        built.Add(Object.FindObjectsOfType<Beehive>().Except(before).Single().gameObject);
                        return built[^1].GetComponent<ZNetView>().GetZDO();
                    }
                    Host.Game.Run("rs_keepsake equip 1 QueenBee");
                    Host.Game.Run("rs_keepsake equip 2 Beehive");
                    ZDO worn = Build();
                    Host.Game.Run("rs_keepsake unequip all");
                    ZDO bare = Build();
                    int[] Honey(float after)
                    {
                        Host.Game.Run("wait " + after);
                        return new[] { bare.GetInt("level"), worn.GetInt("level") };
                    }
                    Assert.Equal(new[] { 0, 1 }, Honey(0.8f));
                    Assert.Equal(new[] { 1, 2 }, Honey(2f));
                }
                finally
                {
                    p.SetSelectedPiece(null);
                    if (hammer != null) Play.Drop(hammer);
                    foreach (var hive in built) ZNetScene.instance.Destroy(hive);
                    prefab.m_secPerUnit = secPerUnit;
                    prefab.m_maxHoney = maxHoney;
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
