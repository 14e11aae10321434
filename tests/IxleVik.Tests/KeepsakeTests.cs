using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>
    /// Keepsakes unlocked by craft levels and worn through the console in the booted game: the slot, the HUD status
    /// effect, the worn list other players read, and the effect of a few keepsakes with different hooks.
    /// </summary>
    [Collection("Host")]
    public class KeepsakeTests
    {
        /// <summary>
        /// The booted game is taken only so xUnit starts it before these tests. Tests in the "Host"
        /// collection share that one game and never run in parallel, so each test puts back
        /// whatever it changes.
        /// </summary>
        public KeepsakeTests(BootedGame game) { }

        /// <summary>Runs the test with cheats on, then empties the slots and puts the craft levels back.</summary>
        private static void WithCheats(Action test)
        {
            // devcommands toggles cheats, so the state is read first and the command is run again
            // at the end only if this method turned cheats on.
            bool cheats = global::Console.instance.IsCheatsEnabled();
            // This is a copy, because the live array changes as the tests set levels.
            int[] levels = (int[])SoulsData.CraftValues.Clone();
            if (!cheats) Host.Game.Run("devcommands");
            try { test(); }
            finally
            {
                // The slots are emptied while cheats are still on, before the toggle below may
                // turn them off.
                Host.Game.Run("rs_keepsake unequip all");
                SoulsData.SetCraftValues(levels);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }

        [Fact]
        public void IronScrap_UnlockedAtCrafting40_WornShowsPublishesAndHalvesMetalWeight()
        {
            var p = Player.m_localPlayer;
            var inventory = p.GetInventory();
            string id = "RS_Ks_IronScrap";
            WithCheats(() =>
            {
                inventory.AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 10);
                try
                {
                    float bare = inventory.GetTotalWeight();
                    Host.Game.Run("rs_keepsake level crafting 39");
                    Host.Game.Run("rs_keepsake equip 1 iron scrap");
                    // At 39 the equip is refused with this message and the slot stays empty.
                    Assert.Equal("Iron Scrap Keepsake unlocks at Crafting 40.", Play.LastLine);
                    Host.Game.Run("rs_keepsake level crafting 40");
                    Host.Game.Run("rs_keepsake");
                    // The full listing is long, so the last 140 chat lines are searched. A leading
                    // "+" marks the keepsake as unlocked at Crafting 40.
                    Assert.Contains(global::Console.instance.m_chatBuffer.TakeLast(140), l => l.StartsWith("+ IronScrap "));
                    Host.Game.Run("rs_keepsake equip 1 wing");
                    // "wing" matches several keepsakes, so equip lists them instead of picking
                    // one.
                    Assert.Equal("Name one keepsake: MuninsWing, ModerWing, DrakeWing, ValkyrieWing", Play.LastLine);
                    Host.Game.Run("rs_keepsake equip 1 iron scrap");
                    Assert.Equal(id, Keepsakes.InSlot(0));
                    // The status effect and the published ZDO string only update on a later tick,
                    // so the test waits before checking them.
                    Host.Game.Run("wait 0.6");
                    Assert.True(p.GetSEMan().HaveStatusEffect(Keepsakes.Hash(id)));
                    Assert.Contains(id, p.GetComponent<ZNetView>().GetZDO().GetString(Keepsakes.ZdoKey, ""));
                    // Taking 6 as the weight of one bronze, ten bars weigh 60. Halving that makes
                    // the bag 30 lighter.
                    Assert.Equal(bare - 10 * 6f / 2f, inventory.GetTotalWeight(), 3);

                    // Below its level it stays slotted but stops working.
                    Host.Game.Run("rs_keepsake level crafting 39");
                    Host.Game.Run("rs_keepsake worn");
                    // The worn listing puts slot 1 eight lines from the end of the chat buffer.
                    Assert.Contains("1: Iron Scrap Keepsake (not working)", global::Console.instance.m_chatBuffer[^8]);
                    Host.Game.Run("wait 0.6");
                    // Once it stops working, the HUD effect, the published entry and the weight
                    // cut all go, but the keepsake stays in slot 0.
                    Assert.False(p.GetSEMan().HaveStatusEffect(Keepsakes.Hash(id)));
                    Assert.DoesNotContain(id, p.GetComponent<ZNetView>().GetZDO().GetString(Keepsakes.ZdoKey, ""));
                    Assert.Equal(bare, inventory.GetTotalWeight(), 3);
                }
                finally { inventory.RemoveItem("$item_bronze", 10); }
            });
        }
    

        /// <summary>Raises the keepsake's skill to its level and wears it in slot 1, as a player types it.</summary>
        private static void Wear(string id)
        {
            var d = Keepsakes.Find("RS_Ks_" + id);
            // Skill names are typed in lower case, at exactly the keepsake's unlock level.
            Host.Game.Run("rs_keepsake level " + d.Skill.ToString().ToLowerInvariant() + " " + d.Level);
            Host.Game.Run("rs_keepsake equip 1 " + id);
            Assert.True(Keepsakes.Has(d.Id));
        }

        /// <summary>Sausages need a cauldron of level 2: a bare cauldron can't make them, the Galdr Table's wearer can (a batch of four).</summary>
        [Fact]
        public void GaldrTable_RecipesNeedOneStationLevelLess()
        {
            var p = Player.m_localPlayer;
            var bag = p.GetInventory();
            string[] ingredients = { "Entrails", "RawMeat", "Thistle" };
            WithCheats(() =>
            {
                var cauldron = Play.Station("piece_cauldron");
                foreach (string item in ingredients) bag.AddItem(ObjectDB.instance.GetItemPrefab(item), 10);
                int Craft()
                {
                    int had = bag.CountItems("$item_sausages");
                    // "x4" is a batch of four, so 4 new sausages means the craft went through.
                    Play.Craft("$item_sausages x4");
                    return bag.CountItems("$item_sausages") - had;
                }
                Play.Use(cauldron);
                try
                {
                    Assert.Equal(0, Craft());       // a level 1 cauldron is one short
                    Wear("GaldrTable");
                    Assert.Equal(4, Craft());
                }
                finally
                {
                    InventoryGui.instance.Hide();
                    // The matches are copied to a list first, so removing them does not change the
                    // list being walked. Both leftover ingredients and crafted sausages go.
                    foreach (var item in bag.GetAllItems().Where(i => ingredients.Contains(i.m_dropPrefab.name) || i.m_dropPrefab.name == "Sausages").ToList())
                        bag.RemoveItem(item);
                    ZNetScene.instance.Destroy(cauldron.gameObject);
                }
            });
        }

        [Fact]
        public void SurtlingCore_SmeltersNearTheWearerWorkFifteenPercentFaster()
        {
            // A 30-second bar: 27 s is not enough bare, and is with the keepsake (27 x 1.15).
            var bag = Player.m_localPlayer.GetInventory();
            int Smelted()
            {
                var smelter = Play.Spawn<Smelter>("smelter");
                bag.AddItem(ObjectDB.instance.GetItemPrefab("Coal"), 2);
                bag.AddItem(ObjectDB.instance.GetItemPrefab("CopperOre"), 1);
                try
                {
                    Play.Use(smelter.m_addWoodSwitch);
                    Play.Use(smelter.m_addWoodSwitch);
                    Play.Use(smelter.m_addOreSwitch);
                    // Two coal and one ore make a queue of one with 2 fuel, so only smelting speed
                    // decides the result.
                    Assert.Equal((1, 2f), (smelter.GetQueueSize(), smelter.GetFuel()));
                    Host.Game.Run("wait 27");
                    // This is 1 if the bar finished within the 27 s, otherwise 0.
                    return 1 - smelter.GetQueueSize();
                }
                finally
                {
                    // Finished copper drops as a loose item. It is destroyed so the second run
                    // starts with none.
                    foreach (var copper in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "Copper(Clone)")) ZNetScene.instance.Destroy(copper.gameObject);
                    ZNetScene.instance.Destroy(smelter.gameObject);
                }
            }
            WithCheats(() =>
            {
                Assert.Equal(0, Smelted());
                Wear("SurtlingCore");
                Assert.Equal(1, Smelted());
            });
        }

        [Fact]
        public void WolfFang_FedAnimalsTameTwentyFivePercentFaster()
        {
            WithCheats(() =>
            {
                var wolf = Play.Spawn<Tameable>("Wolf");
                try
                {
                    Host.Game.Run("spawn RawMeat");
                    Host.Game.Run("wait 10.1");         // it looks for food every 10 s
                    // The wolf must have eaten, or its taming time would not go down.
                    Assert.False(wolf.IsHungry());
                    float Tamed(float seconds)
                    {
                        float left = wolf.GetRemainingTime();
                        Host.Game.Run("wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        // Remaining time counts down, so the drop over the wait is the taming
                        // progress.
                        return left - wolf.GetRemainingTime();
                    }
                    float bare = Tamed(1f);
                    Wear("WolfFang");
                    // This wait lets the wearer be noticed. Its progress is not measured.
                    Tamed(1.1f);            // whether a wearer is near is looked up once a second
                    // With the keepsake, 1 s of waiting takes off 1.25 times what it took bare.
                    Assert.Equal(bare * 1.25f, Tamed(1f), 3);
                }
                finally { ZNetScene.instance.Destroy(wolf.gameObject); }
            });
        }
    

        [Fact]
        public void HornOfCelebration_HKeyCallsYourTameToYou_ThenWaitsItsCooldown()
        {
            var p = Player.m_localPlayer;
            WithCheats(() =>
            {
                var wolf = Play.Spawn<Tameable>("Wolf");
                try
                {
                    Host.Game.Run("tame");              // a quick tame; the horn is what is tested
                    Assert.True(wolf.GetComponent<Character>().IsTamed());
                    // At 40 m the wolf is past the 30 m the next check uses to tell that the bare
                    // key did nothing.
                    wolf.transform.position = p.transform.position + new Vector3(40f, 0f, 0f);

                    Host.Game.Run("press H");
                    Assert.True(Vector3.Distance(wolf.transform.position, p.transform.position) > 30f);   // not worn
                    Wear("HornOfCelebration");
                    Host.Game.Run("wait 0.6");
                    var shown = p.GetSEMan().GetStatusEffect(Keepsakes.Hash("RS_Ks_HornOfCelebration"));   // its HUD icon
                    Assert.Equal("Ready", shown.GetIconText());
                    string said = Play.Shown(() => { Host.Game.Run("press H"); Host.Game.Run("wait 0.1"); });
                    // The call brings the tame to within 2 to 5 m of the player.
                    Assert.InRange(Vector3.Distance(wolf.transform.position, p.transform.position), 2f, 5f);
                    Assert.Contains("Your animals answer the horn (1).", said);
                    Assert.Equal("4:59", shown.GetIconText());      // five minutes, a frame gone
                    Assert.Contains("The horn isn't ready", Play.Shown(() => Host.Game.Run("press H")));
                }
                finally { ZNetScene.instance.Destroy(wolf.gameObject); }
            });
        }
    

        [Fact]
        public void Bedroll_NKeyAtNightLiesDownWhereYouStandAndMakesItTheSpawnPoint()
        {
            var p = Player.m_localPlayer;
            var profile = global::Game.instance.GetPlayerProfile();
            var env = EnvMan.instance;
            float time = env.m_debugTime;
            var weathers = env.m_environments;
            WithCheats(() =>
            {
                try
                {
                    // Only the first environment is kept, so the weather stays clear while the
                    // test runs.
                    env.m_environments = weathers.GetRange(0, 1);         // clear: no one lies down wet from the rain
                    Wear("Bedroll");
                    env.m_debugTimeOfDay = true;
                    env.m_debugTime = 0.5f;                 // noon
                    Assert.Contains("msg_cantsleep", Play.Shown(() => Host.Game.Run("press N")));
                    Assert.False(p.IsAttached());

                    env.m_debugTime = 0.9f;                 // night
                    Host.Game.Run("wait 0.1");
                    // Wet may already be on from before the weather change. It is removed so the
                    // key press isn't refused for it.
                    p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet);
                    Host.Game.Run("press N");
                    Assert.True(p.IsAttached());
                    Assert.True(p.IsSleeping());
                    Assert.True(profile.HaveCustomSpawnPoint());
                    // The spawn point is set where the player lay down, to within 0.01 m.
                    Assert.Equal(0f, Vector3.Distance(p.transform.position, profile.GetCustomSpawnPoint()), 2);
                }
                finally
                {
                    env.m_debugTimeOfDay = false;
                    env.m_debugTime = time;
                    env.m_environments = weathers;
                    p.AttachStop();
                    profile.ClearCustomSpawnPoint();
                    Host.Game.Run("wait 0.6");              // the bedroll is put away
                }
            });
        }
    

        [Fact]
        public void MuninsWing_KKeyInADungeonTakesYouToItsExitOncePerVisit()
        {
            var p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            // The exit door of the Burial Chamber the world placed, inside it above 3000 m.
            var exit = UnityEngine.Object.FindObjectsOfType<Teleport>().Single(t => t.transform.position.y > 3000f);
            WithCheats(() =>
            {
                try
                {
                    Wear("MuninsWing");
                    // The player starts 60 m from the exit door, inside the dungeon.
                    p.transform.position = exit.transform.position + new Vector3(60f, 0f, 0f);
                    Host.Game.Run("press K");
                    Host.Game.Run("wait 0.1");
                    Assert.InRange(Vector3.Distance(p.transform.position, exit.transform.position), 0f, 2f);
                    // Sent back to the same spot, a second press in the same visit is refused.
                    p.transform.position = exit.transform.position + new Vector3(60f, 0f, 0f);
                    Host.Game.Run("wait 0.1");
                    Assert.Contains("Munin's Wing is spent", Play.Shown(() => Host.Game.Run("press K")));
                }
                finally
                {
                    p.transform.position = stood;
                    Host.Game.Run("wait 0.6");              // outside again, the wing is ready for the next dungeon
                }
            });
        }
    

        [Fact]
        public void Sausages_FoodEatenGivesTenPercentMoreHealthAndStamina()
        {
            var p = Player.m_localPlayer;
            WithCheats(() =>
            {
                try
                {
                    p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 1);
                    // The meat is eaten before the keepsake is worn, so the bonus has to apply to
                    // food already eaten.
                    p.UseItem(p.GetInventory(), p.GetInventory().GetAllItems().Last(), true);
                    Host.Game.Run("wait 0.1");
                    float health = p.GetMaxHealth(), stamina = p.GetMaxStamina();
                    Wear("Sausages");
                    Host.Game.Run("wait 0.1");
                    // Ten percent of 30 health is 3, and ten percent of 10 stamina is 1.
                    Assert.Equal(health + 3f, p.GetMaxHealth(), 2);     // the meat's 30 health and 10 stamina
                    Assert.Equal(stamina + 1f, p.GetMaxStamina(), 2);
                }
                finally
                {
                    // Clearing the foods puts max health and stamina back for later tests.
                    p.GetFoods().Clear();
                    Host.Game.Run("wait 0.1");
                }
            });
        }

        [Fact]
        public void Cultivator_PlantsSownByTheWearerNeedThirtyPercentLessSpace()
        {
            var p = Player.m_localPlayer;
            var sapling = ZNetScene.instance.GetPrefab("sapling_carrot");
            float Sow()
            {
                var before = UnityEngine.Object.FindObjectsOfType<Plant>();
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.04");
                // Exactly one plant must be new. Single fails if sowing made none or more than
                // one.
                var plant = UnityEngine.Object.FindObjectsOfType<Plant>().Except(before).Single();
                float radius = plant.m_growRadius;
                ZNetScene.instance.Destroy(plant.gameObject);
                return radius;
            }
            WithCheats(() =>
            {
                var cultivator = Play.Equip("Cultivator");
                Play.LookDown(0f);
                Play.Pick(sapling.GetComponent<Piece>().m_name);
                try
                {
                    float bare = Sow();
                    Wear("Cultivator");
                    // A plant sown while wearing it has a grow radius of 0.7 times the bare one.
                    Assert.Equal(bare * 0.7f, Sow(), 3);
                }
                finally
                {
                    Play.Drop(cultivator);
                    Host.Game.Run("wait 0.02");
                }
            });
        }

        /// <summary>
        /// With the hammer, a chest goes where the look meets the ground: looking 15 degrees down that is 6.3 m from the eye,
        /// past the hammer's 5 m bare and within its 8 m with the keepsake.
        /// </summary>
        [Fact]
        public void WoodBeam_PiecesArePlacedThreeMetresFurther()
        {
            var p = Player.m_localPlayer;
            var built = new List<Container>();
            int Build()
            {
                var before = UnityEngine.Object.FindObjectsOfType<Container>();
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.04");
                built.AddRange(UnityEngine.Object.FindObjectsOfType<Container>().Except(before));
                return built.Count;
            }
            WithCheats(() =>
            {
                var hammer = Play.Equip("Hammer");
                Play.LookDown(15f);
                Play.Pick("$piece_chest_wood");
                try
                {
                    // Bare, the ground point is out of the hammer's reach, so no chest is placed.
                    Assert.Equal(0, Build());
                    Wear("WoodBeam");
                    Assert.Equal(1, Build());
                    Vector3 off = built[0].transform.position - p.transform.position;
                    // The chest lands 1.62 / tan 15° ≈ 6.05 m from the player along the ground.
                    // 1.62 m is the eye height this check takes.
                    Assert.Equal(1.62f / Mathf.Tan(15f * Mathf.Deg2Rad), new Vector2(off.x, off.z).magnitude, 2);
                }
                finally
                {
                    Play.Drop(hammer);
                    Play.LookDown(0f);
                    foreach (var chest in built) ZNetScene.instance.Destroy(chest.gameObject);
                }
            });
        }

        /// <summary>A creature's blow on a wall the wearer built does nothing within 50 m of the wearer, and hurts it further off.</summary>
        [Fact]
        public void BlackMarble_CreaturesCantDamageYourBuildingWithinFiftyMetres()
        {
            var p = Player.m_localPlayer;
            WithCheats(() =>
            {
                var hammer = Play.Equip("Hammer");
                Play.LookDown(0f);
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 2);
                Play.Pick("$piece_woodwall");
                var wall = Play.Place<WearNTear>();
                Play.Drop(hammer);
                var boar = Play.Spawn("Boar");
                float Hit(float away)
                {
                    wall.transform.position = p.transform.position + new Vector3(away, 0f, 0f);
                    var hit = new HitData();
                    hit.m_damage.m_blunt = 10f;
                    hit.SetAttacker(boar);
                    wall.Damage(hit);
                    // The ZDO holds the current health. The prefab's m_health is the fallback if
                    // none has been written yet.
                    return wall.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, wall.m_health);
                }
                try
                {
                    Wear("BlackMarble");
                    // At 49 m the boar's 10 blunt does nothing. At 51 m the wall loses the whole
                    // 10.
                    Assert.Equal(100f, Hit(49f));
                    Assert.Equal(90f, Hit(51f));
                }
                finally
                {
                    Play.Remove(boar);
                    ZNetScene.instance.Destroy(wall.gameObject);
                }
            });
        }

        [Fact]
        public void Feather_FallDamageThirtyPercentLower()
        {
            var p = Player.m_localPlayer;
            float Fall()
            {
                float health = p.GetHealth();
                var fall = new HitData { m_hitType = HitData.HitType.Fall, m_point = p.transform.position };
                fall.m_damage.m_damage = 20f;
                p.Damage(fall);
                float taken = health - p.GetHealth();
                // Each fall is healed back, so both measurements start from the same health.
                p.Heal(taken, false);
                return taken;
            }
            WithCheats(() =>
            {
                float bare = Fall();
                Assert.True(bare > 0f);
                Wear("Feather");
                // The worn fall takes 0.7 times the bare damage, to within 0.01.
                Assert.Equal(bare * 0.7f, Fall(), 2);
            });
        }
    

        [Fact]
        public void Ruby_SellingToHaldorPaysFifteenPercentMoreCoins()
        {
            var p = Player.m_localPlayer;
            var inventory = p.GetInventory();
            // Haldor is spawned 2 m in front of the player, within reach for Play.Use.
            var haldor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), p.transform.position + p.transform.forward * 2f, Quaternion.identity).GetComponent<Trader>();
            int coins = inventory.CountItems("$item_coins");
            int Sold()
            {
                int had = inventory.CountItems("$item_coins");
                inventory.AddItem(ObjectDB.instance.GetItemPrefab("Ruby"), 2);
                Play.Click("Store", "$store_sell");
                Assert.Equal(0, inventory.CountItems("$item_ruby"));
                return inventory.CountItems("$item_coins") - had;
            }
            WithCheats(() =>
            {
                Play.Use(haldor);
                try
                {
                    Assert.Equal(40, Sold());       // two rubies of 20
                    Wear("Ruby");
                    // 40 coins times 1.15 is 46.
                    Assert.Equal(46, Sold());
                }
                finally
                {
                    StoreGui.instance.Hide();
                    // Only the coins gained are removed, so the player keeps the coins held before
                    // the test.
                    inventory.RemoveItem("$item_coins", inventory.CountItems("$item_coins") - coins);
                    UnityEngine.Object.Destroy(haldor.gameObject);
                }
            });
        }

        [Fact]
        public void FulingTotem_TodaysCraftSkillCountsFiveLevelsHigher_UnlockingItsKeepsakesEarly()
        {
            WithCheats(() =>
            {
                // With every level at 0, the totem's +5 lands exactly on the first keepsakes of
                // the rolled skill.
                Host.Game.Run("rs_keepsake level all 0");
                Wear("FulingTotem");
                Host.Game.Run("wait 1.1");          // the day's skill is rolled within a second
                // The rolled skill is the only one whose effective level differs from its stored
                // value.
                var skill = Enum.GetValues<CraftSkill>().Single(s => Keepsakes.Level(s) != SoulsData.CraftValues[(int)s]);
                int stored = SoulsData.CraftValues[(int)skill];
                Assert.Equal(stored + 5, Keepsakes.Level(skill));
                var early = Keepsakes.All.First(d => d.Skill == skill && d.Level == stored + 5);
                Assert.True(Keepsakes.Owns(early.Id));

                Host.Game.Run("rs_keepsake unequip 1");
                Assert.Equal(stored, Keepsakes.Level(skill));
                // Taking the totem off drops the level back, so the keepsake it unlocked early is
                // no longer owned.
                Assert.False(Keepsakes.Owns(early.Id));
            });
        }

        [Fact]
        public void WishboneShard_OnceADayAnArmorPieceAboutToBreakIsFullyRepairedInstead()
        {
            var p = Player.m_localPlayer;
            float refund = CombatConfig.DurabilityRefund.Value;
            WithCheats(() =>
            {
                var chest = Play.Wear(1f, 10f);
                CombatConfig.DurabilityRefund.Value = 0f;     // none of the wear comes back: the piece breaks
                float Hit()
                {
                    // At durability 1 the hit's wear would break the chest piece.
                    chest.m_durability = 1f;
                    float health = p.GetHealth();
                    Play.Hit(null, 6f);
                    p.Heal(health - p.GetHealth(), false);
                    return chest.m_durability;
                }
                try
                {
                    // Clearing the day mark makes today's one repair available.
                    KeepsakeStatus.SetInt("day." + Keepsakes.WishboneShard, 0);
                    Wear("WishboneShard");
                    Assert.Equal(chest.GetMaxDurability(), Hit());
                    Assert.Equal(0f, Hit());        // not twice in a day
                }
                finally
                {
                    CombatConfig.DurabilityRefund.Value = refund;
                    Play.Drop(chest);
                }
            });
        }

        /// <summary>
        /// A craft records what the item really cost; at its station, Alt + right-click on it under the Grinding
        /// Wheel breaks it down for three quarters of that.
        /// </summary>
        [Fact]
        public void GrindingWheel_AltRightClickAtTheStationBreaksACraftDownForThreeQuartersOfItsCost()
        {
            var p = Player.m_localPlayer;
            var inventory = p.GetInventory();
            var gui = InventoryGui.instance;
            float refund = Plugin.CraftingRefundPerPoint.Value;
            WithCheats(() =>
            {
                var workbench = Play.Station("piece_workbench");
                inventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
                inventory.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 2);
                Play.Use(workbench);
                try
                {
                    Wear("GrindingWheel");
                    // At Crafting 40 the craft skill would refund the materials by chance: its refund is set to none, so
                    // the hoe costs all its wood and stone.
                    Plugin.CraftingRefundPerPoint.Value = 0f;
                    Play.Craft("$item_hoe");
                    var hoe = inventory.GetAllItems().Single(i => i.m_shared.m_name == "$item_hoe");
                    Assert.Equal(0, inventory.CountItems("$item_wood") + inventory.CountItems("$item_stone"));
                    // The recorded cost is what was actually spent, with items and counts joined
                    // as "Item:n".
                    Assert.Equal("Wood:5,Stone:2", hoe.m_customData[KsEffectsCrafting.CostKey]);

                    // Alt is held only around the right-click, and released again in finally in
                    // case the click throws.
                    HostLoop.SetKey(KeyCode.LeftAlt, true);
                    var cell = gui.m_playerGrid.GetElement(hoe.m_gridPos.x, hoe.m_gridPos.y, inventory.GetWidth()).m_go;
                    cell.GetComponent<UIInputHandler>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Right });
                    HostLoop.SetKey(KeyCode.LeftAlt, false);
                    Assert.Equal(0, inventory.CountItems("$item_hoe"));
                    // Three quarters of 5 wood is 3.75, which gives 3. Three quarters of 2 stone
                    // is 1.5, which gives 1.
                    Assert.Equal((3, 1), (inventory.CountItems("$item_wood"), inventory.CountItems("$item_stone")));
                }
                finally
                {
                    Plugin.CraftingRefundPerPoint.Value = refund;
                    HostLoop.SetKey(KeyCode.LeftAlt, false);
                    gui.Hide();
                    foreach (string item in new[] { "$item_hoe", "$item_wood", "$item_stone" }) inventory.RemoveItem(item, inventory.CountItems(item));
                    ZNetScene.instance.Destroy(workbench.gameObject);
                }
            });
        }
    }
}
