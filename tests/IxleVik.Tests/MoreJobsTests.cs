using System;
using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Jobs of the mod that had no test of their own, each run in the booted game as a player runs it.</summary>
    [Collection("Host")]
    public class MoreJobsTests
    {
        public MoreJobsTests(BootedGame game) { }

        /// <summary>
        /// On the Controller layout page, Jump picked on Dodge's button swaps the two, the engine's gamepad paths follow
        /// and the preset reads Custom; Crouch picked on Dodge's new button takes Sprint, which shares its button, along,
        /// so Dodge is alone where it goes. Picking the Elden Ring preset puts every button back.
        /// </summary>
        [Fact]
        public void ControllerPage_AButtonAnotherActionUses_SwapsTheTwo_AndTheEngineFollows()
        {
            var jump = Play.Row("rs_controller", "Jump");
            var preset = Play.Row("rs_controller", "Layout preset");
            try
            {
                string said = Play.Shown(() => jump.SetI(Array.IndexOf(jump.Options, "B")));
                Assert.Contains("Dodge moved to A", said);
                Assert.Equal("A", Play.Row("rs_controller", "Dodge").Value());
                Assert.Equal("<Gamepad>/buttonSouth", CaldeNia.Settings.Gamepad["Dodge"].Value);
                Assert.Equal("<Gamepad>/buttonEast", CaldeNia.Settings.Gamepad["Jump"].Value);
                Assert.Equal("Custom", preset.Value());
                var crouch = Play.Row("rs_controller", "Crouch");
                Assert.Contains("Dodge moved to LS", Play.Shown(() => crouch.SetI(Array.IndexOf(crouch.Options, "A"))));
                Assert.Equal("A", Play.Row("rs_controller", "Sprint").Value());
            }
            finally { preset.SetI(Array.IndexOf(preset.Options, "Elden Ring")); }
            Assert.Equal("<Gamepad>/buttonEast", CaldeNia.Settings.Gamepad["Dodge"].Value);
            Assert.Equal("A", jump.Value());
        }
        /// <summary>
        /// In Elden Ring mode a Golden Seed used from the bag adds a flask charge, a Sacred Tear makes the flasks heal
        /// more, a Talisman Pouch opens another slot, and a pouch at the fourth slot is refused and kept.
        /// </summary>
        [Fact]
        public void GoldenSeedTearAndPouch_UsedFromTheBag_RaiseTheFlasksAndSlots_APouchAtFourIsRefused()
        {
            var p = Player.m_localPlayer;
            var bag = p.GetInventory();
            UnityEngine.Vector3 stood = p.transform.position;
            int charges = SoulsData.FlaskChargeUps, potency = SoulsData.FlaskPotencyUps, slots = Talismans.Slots;
            bool mode = Plugin.EldenRingMode.Value;
            ItemDrop.ItemData Give(string id)
            {
                bag.AddItem(ObjectDB.instance.GetItemPrefab(id), 1);
                return bag.GetAllItems().Find(i => i.m_dropPrefab?.name == id);
            }
            try
            {
                Plugin.EldenRingMode.Value = true;
                SoulsData.SetFlaskUpgrades(0, 0);
                int total = Flask.TotalCharges;
                p.UseItem(bag, Give(SoulsItems.Seed), true);
                Assert.Equal(total + 1, Flask.TotalCharges);
                Assert.Null(bag.GetAllItems().Find(i => i.m_dropPrefab?.name == SoulsItems.Seed));
                Assert.Contains("Flask potency: heals", Play.Shown(() => p.UseItem(bag, Give(SoulsItems.Tear), true)));
                Assert.Equal(1, SoulsData.FlaskPotencyUps);

                Talismans.Slots = 3;
                p.UseItem(bag, Give(SoulsItems.Pouch), true);
                Assert.Equal(4, Talismans.Slots);
                var pouch = Give(SoulsItems.Pouch);
                Assert.Contains("You already have every talisman slot", Play.Shown(() => p.UseItem(bag, pouch, true)));
                Assert.Contains(pouch, bag.GetAllItems());
            }
            finally
            {
                SoulsData.SetFlaskUpgrades(charges, potency);
                Talismans.Slots = slots;
                Flask.Refill();
                Plugin.EldenRingMode.Value = mode;
                foreach (var i in bag.GetAllItems().FindAll(i => i.m_dropPrefab?.name is SoulsItems.Seed or SoulsItems.Tear or SoulsItems.Pouch))
                    bag.RemoveItem(i);
                UnityEngine.HostLoop.SetKey(UnityEngine.KeyCode.W, true);     // a step ends the kneel the seed and the tear began
                Host.Game.Run("wait 0.04");
                UnityEngine.HostLoop.SetKey(UnityEngine.KeyCode.W, false);
                Assert.False(p.InEmote());
                p.transform.position = stood;
            }
        }

        /// <summary>
        /// rs_talisman's own outputs: the list tags a worn talisman by its slot, fewer slots leave it owned, and take
        /// makes it unowned; the last line counts the owned talismans and the slots.
        /// </summary>
        [Fact]
        public void TalismanCommand_ListsSlotsAndTakes()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            string found = SoulsData.GetString("TalismansFound");
            int slots = Talismans.Slots;
            try
            {
                Host.Game.Run("rs_talisman slots 2");
                Host.Game.Run("rs_talisman equip 2 TurnipSeed");
                int owned = TalismanScrolls.Found().Count;
                Assert.Contains("[slot 2] TurnipSeed: ", Play.Shown("rs_talisman list"));
                Assert.EndsWith($"Owned {owned}/{Talismans.All.Length}, slots 2", Play.LastLine);

                Assert.Contains("[owned] TurnipSeed: ", Play.Shown("rs_talisman slots 1"));
                Assert.False(Talismans.Has("RS_Tal_TurnipSeed"));
                Assert.Contains("[ - ] TurnipSeed: ", Play.Shown("rs_talisman take TurnipSeed"));
                Assert.EndsWith($"Owned {owned - 1}/{Talismans.All.Length}, slots 1", Play.LastLine);
            }
            finally
            {
                Host.Game.Run("rs_talisman unequip all");
                SoulsData.SetString("TalismansFound", found ?? "");
                Talismans.Slots = slots;
                if (!cheats) Host.Game.Run("devcommands");
            }
        }

        /// <summary>
        /// A weapon coated in Soporific Grease builds sleep on a boar until it bursts: the boar sleeps under its
        /// purple mark and light; a hit after the burst wakes it and takes the mark away.
        /// </summary>
        [Fact]
        public void SoporificGrease_PutsABoarToSleepUnderItsMark_AHitWakesIt()
        {
            var p = Player.m_localPlayer;
            var bag = p.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            var club = bag.GetAllItems().FindLast(i => i.m_shared.m_name == "$item_club");
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + UnityEngine.Vector3.forward * 2f, UnityEngine.Quaternion.identity).GetComponent<Character>();
            long runes = SoulsData.Runes, craftRunes = SoulsData.CraftRunes;
            void Hit(float blunt = 0.1f)
            {
                var hit = new HitData { m_point = boar.transform.position };
                hit.m_damage.m_blunt = blunt;
                hit.m_skill = Skills.SkillType.Clubs;
                hit.SetAttacker(p);
                boar.Damage(hit);
            }
            try
            {
                p.EquipItem(club);
                bag.AddItem(ObjectDB.instance.GetItemPrefab("RS_Grease_Sleep"), 1);
                p.UseItem(bag, bag.GetAllItems().Find(i => i.m_dropPrefab?.name == "RS_Grease_Sleep"), true);
                Host.Game.Run("wait 0.1");
                for (int i = 0; i < 10 && !StatusBuildup.IsAsleep(boar); i++) Hit();
                Assert.True(StatusBuildup.IsAsleep(boar));
                Assert.NotNull(boar.GetComponent<SleepMark>());
                Assert.NotNull(boar.transform.Find("RS_SleepGlow"));

                Host.Game.Run("wait 0.6");
                Assert.NotNull(boar.GetComponent<SleepMark>());
                Hit();
                Host.Game.Run("wait 0.1");
                Assert.False(boar.IsDead());
                Assert.False(StatusBuildup.IsAsleep(boar));
                Assert.Null(boar.GetComponent<SleepMark>());
                Assert.Null(boar.transform.Find("RS_SleepGlow"));
            }
            finally
            {
                p.GetSEMan().RemoveStatusEffect(Greases.All.First(d => d.Key == "Sleep").Se.NameHash(), true);
                p.UnequipItem(club);
                bag.RemoveItem(club);
                if (boar != null) UnityEngine.Object.Destroy(boar.gameObject);
                SoulsData.SpendRunes(Math.Max(0L, SoulsData.Runes - runes));
                SoulsData.SpendCraftRunes(Math.Max(0L, SoulsData.CraftRunes - craftRunes));
            }
        }
        /// <summary>
        /// Souls Combat Only switched on at the main menu (after a logout) takes the mod's own items out of the bag as
        /// the character comes back into the world, and leaves the game's items; switched off there again, all is back.
        /// </summary>
        [Fact]
        public void CombatOnly_SwitchedOnAtTheMainMenu_TheNextSpawnTakesTheModsItemsOut()
        {
            Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(SoulsItems.RuneArc), 2);
            Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 1);
            string Switch(bool on)
            {
                global::Game.instance.Logout();
                Host.Game.Run("wait 0.02");         // at the main menu
                Play.Row("rs_systems", "Souls Combat Only").Set(on);
                Play.Row("rs_systems", "Confirm").Click();
                UnityEngine.Object.Destroy(FejdStartup.instance.gameObject);
                global::Game.instance.RequestRespawn(0f);
                return Play.Shown("wait 0.05");
            }
            try
            {
                string said = Switch(true);
                Assert.True(CombatOnly.Active);
                Assert.Contains("IxleVik items removed (Souls Combat Only)", said);
                Assert.Equal(0, Player.m_localPlayer.GetInventory().CountItems("Rune Arc"));
                Assert.Equal(1, Player.m_localPlayer.GetInventory().CountItems("$item_resin"));
            }
            finally
            {
                if (CombatOnly.Active) Switch(false);
                Player.m_localPlayer.GetInventory().RemoveItem("$item_resin", 1);
                Player.m_localPlayer.GetInventory().RemoveItem("Rune Arc", 2);
            }
            Assert.False(CombatOnly.Active);
            Assert.NotNull(Play.Row("rs_systems", "Elden Ring mode"));
        }
        /// <summary>
        /// A weapon coated in Frenzied Grease builds madness on a greydwarf until it bursts: it and the greydwarf beside
        /// it go mad and turn on each other instead of on the player.
        /// </summary>
        [Fact]
        public void FrenziedGrease_MadnessBurst_TurnsTheGreydwarvesThereOnEachOther()
        {
            var p = Player.m_localPlayer;
            var bag = p.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            var club = bag.GetAllItems().FindLast(i => i.m_shared.m_name == "$item_club");
            Character Greydwarf(float right) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
                p.transform.position + p.transform.forward * 8f + p.transform.right * right, UnityEngine.Quaternion.identity).GetComponent<Character>();
            Character hit = Greydwarf(-1.5f), beside = Greydwarf(1.5f);
            long runes = SoulsData.Runes, craftRunes = SoulsData.CraftRunes;
            try
            {
                p.EquipItem(club);
                bag.AddItem(ObjectDB.instance.GetItemPrefab("RS_Grease_Madness"), 1);
                p.UseItem(bag, bag.GetAllItems().Find(i => i.m_dropPrefab?.name == "RS_Grease_Madness"), true);
                Host.Game.Run("wait 0.1");
                Assert.False(StatusEffects.IsMad(beside));
                string said = Play.Shown(() =>
                {
                    for (int i = 0; i < 15 && !StatusEffects.IsMad(hit); i++)
                    {
                        var blow = new HitData { m_point = hit.transform.position };
                        blow.m_damage.m_blunt = 0.1f;
                        blow.SetAttacker(p);
                        hit.Damage(blow);
                    }
                });
                Assert.Contains("Status proc: Madness on", said);
                Assert.True(StatusEffects.IsMad(beside));
                Host.Game.Run("wait 0.2");
                Assert.Contains("target=" + hit.m_name, StatusEffects.Debug(beside));
                Assert.Contains("target=" + beside.m_name, StatusEffects.Debug(hit));
                Assert.DoesNotContain("(player)", StatusEffects.Debug(beside));
            }
            finally
            {
                p.GetSEMan().RemoveStatusEffect(Greases.All.First(d => d.Key == "Madness").Se.NameHash(), true);
                p.UnequipItem(club);
                bag.RemoveItem(club);
                UnityEngine.Object.Destroy(hit.gameObject);
                UnityEngine.Object.Destroy(beside.gameObject);
                Host.Game.Run("wait 0.02");
                SoulsData.SpendRunes(Math.Max(0L, SoulsData.Runes - runes));
                SoulsData.SpendCraftRunes(Math.Max(0L, SoulsData.CraftRunes - craftRunes));
            }
        }
        /// <summary>
        /// With "Save every (minutes)" set short, a new game start (the host program run afresh) saves the character on
        /// that beat once the mod's data changed, and not again while nothing changes.
        /// </summary>
        [Fact]
        public void AutoSave_SavesTheChangedCharacterOnItsBeat_OnlyOnce()
        {
            string run = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixlevik-autosave-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(run, "BepInEx", "config"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(run, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Saving]\nSave every (minutes) = 0.02\n");
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(typeof(Host.Game).Assembly.Location);
            start.ArgumentList.Add(run);
            string shown;
            using (var host = System.Diagnostics.Process.Start(start))
            {
                host.StandardInput.Write("wait 3\ndevcommands\nrs_talisman give TurnipSeed\nwait 3\n");   // 1.2 s beats: two pass after the change
                host.StandardInput.Close();
                shown = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
            }
            System.IO.Directory.Delete(run, true);
            string after = shown.Substring(shown.IndexOf("Owned 1/"));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(after, @"Character saved \(periodic\)\."));
        }
        /// <summary>
        /// With the flask system on as the player arrives, the removed meads' recipes are switched off (a stamina mead
        /// base's stays on), and a fermenter built afterwards no longer turns a health mead base into its mead.
        /// </summary>
        [Fact]
        public void FlaskSystem_SwitchesTheRemovedMeadsRecipesOff_AndTheFermentersConversion()
        {
            var db = ObjectDB.instance;
            Recipe Recipe(string prefab) => db.m_recipes.Single(r => r.m_item.name == prefab);
            Recipe healthBase = Recipe("MeadBaseHealthMinor"), staminaBase = Recipe("MeadBaseStaminaMinor");
            bool mode = Plugin.EldenRingMode.Value, cheats = global::Console.instance.IsCheatsEnabled();
            Fermenter built = null;
            try
            {
                Plugin.EldenRingMode.Value = true;
                Player.m_localPlayer.OnSpawned(false);
                Assert.False(healthBase.m_enabled);
                Assert.True(staminaBase.m_enabled);
                if (!cheats) Host.Game.Run("devcommands");
                built = Play.Spawn<Fermenter>("fermenter");
                Assert.Equal(new[] { "MeadBaseStaminaMinor" }, built.m_conversion.Select(c => c.m_from.name));
            }
            finally
            {
                Plugin.EldenRingMode.Value = mode;
                if (!cheats) Host.Game.Run("devcommands");
                if (built != null) ZNetScene.instance.Destroy(built.gameObject);
            }
        }
    }
}
