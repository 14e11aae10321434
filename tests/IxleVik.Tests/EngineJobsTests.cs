using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RuneheimCore;
using UnityEngine;
using TMPro;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Jobs of the Elden Ring engine and its neighbours in the booted game: the engine's own combat presets, its
    /// parry, the keepsakes' unlock banner and the summons' game-controls brain.</summary>
    [Collection("Host")]
    public class EngineJobsTests
    {
        public EngineJobsTests(BootedGame game) { }

        /// <summary>On the settings page: a slider moved makes the preset Custom; Save preset keeps the sliders under the
        /// typed name; picking Recommended and then the saved one puts its values back; Delete preset removes it.</summary>
        [Fact]
        public void CombatPresets_SavedFromTheSliders_PickedBack_AndDeleted()
        {
            const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
            var saved = (ConfigEntry<string>[])typeof(CaldeNia.Settings).GetField("MyPresets", Hidden).GetValue(null);
            var sliders = (ConfigEntry<float>[])typeof(CaldeNia.Settings).GetProperty("PresetEntries", Hidden).GetValue(null);
            var names = CaldeNia.Settings.MyPresetNames;
            string[] wasSaved = saved.Select(e => e.Value).ToArray(), wasNames = names.Select(e => e.Value).ToArray();
            float[] wasSliders = sliders.Select(e => e.Value).ToArray();
            var wasPicked = CaldeNia.Settings.PresetMenu.Value;

            RhSettings.Row menu = Play.Row("rs_systems", "Preset values"), name = Play.Row("rs_systems", "Preset name"),
                save = Play.Row("rs_systems", "Save preset"), delete = Play.Row("rs_systems", "Delete preset"),
                damage = Play.Row("rs_systems", "Damage");     // power stance's, the first group
            void Pick(string option) => menu.SetI(Array.IndexOf(menu.Options, option));
            try
            {
                foreach (var slot in saved.Concat(names)) slot.Value = "";
                Pick("Recommended");
                float recommended = damage.GetF();
                damage.SetF(recommended + 7f);
                Assert.Equal("Custom", menu.Value());

                name.SetS("Glass cannon");
                Assert.Contains("Saved as Glass cannon", Play.Shown(save.Click));
                Assert.Equal(("Glass cannon", ""), (menu.Value(), name.Value()));
                Pick("Recommended");
                Assert.Equal(recommended, damage.GetF());
                Pick("Glass cannon");
                Assert.Equal(recommended + 7f, damage.GetF());

                Assert.True(delete.Editable);
                Assert.Contains("Deleted Glass cannon", Play.Shown(delete.Click));
                Assert.Equal("Recommended", menu.Value());
                Assert.Equal(recommended, damage.GetF());
                Assert.DoesNotContain("Glass cannon", menu.Options);
                Assert.False(CaldeNia.Settings.MyPresetSaved(CaldeNia.Settings.PresetStyle.MyPreset1));
            }
            finally
            {
                for (int i = 0; i < saved.Length; i++) (saved[i].Value, names[i].Value) = (wasSaved[i], wasNames[i]);
                for (int i = 0; i < sliders.Length; i++) sliders[i].Value = wasSliders[i];
                CaldeNia.Settings.PresetMenu.Value = wasPicked;
                CaldeNia.Settings.NewPresetName.Value = "";
            }
        }

        /// <summary>With the Elden Ring combat on, a blow that meets the engine's guard just raised is the game's parry,
        /// and the engine counts it in the player's ZDO, where other machines read it to play its sound.</summary>
        [Fact]
        public void EngineGuardRaisedJustBeforeABlow_Parries_AndCountsItForOtherMachines()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            Character foe = null;
            try
            {
                MadeUpData.With(() =>
                {
                    Host.Game.Run("wait 0.1");
                    Assert.True(CaldeNia.Controller.Local.Active, CaldeNia.Controller.Local.Why);
                    foe = Play.Spawn("Greydwarf");
                    ZDO zdo = p.GetComponent<ZNetView>().GetZDO();
                    int parries = zdo.GetInt("eh_parry".GetStableHashCode());
                    HostLoop.SetKey(KeyCode.Mouse1, true);
                    for (int i = 0; i < 10 && !p.IsBlocking(); i++) Host.Game.Run("wait 0.02");
                    Play.Hit(foe, 20f, blockable: true);
                    Assert.Equal(parries + 1, zdo.GetInt("eh_parry".GetStableHashCode()));
                });
            }
            finally
            {
                HostLoop.SetKey(KeyCode.Mouse1, false);
                Play.Remove(foe);
                Play.Drop(sword);
                p.SetHealth(p.GetMaxHealth());
            }
        }

        /// <summary>Craft levels raised from nothing to all 60 with the console unlock many keepsakes at once: one banner
        /// says so, with how many.</summary>
        [Fact]
        public void CraftLevelsRaisedToAll60_ShowOneKeepsakesUnlockedBanner()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            int[] levels = (int[])SoulsData.CraftValues.Clone();
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                Host.Game.Run("rs_keepsake level all 0");
                int owned = Keepsakes.All.Count(k => Keepsakes.Owns(k.Id));
                // Banners other jobs left showing or waiting are dismissed.
                var popup = UnityEngine.Object.FindObjectOfType<TalismanPopup>();
                if (popup != null)
                {
                    object waiting = HarmonyLib.Traverse.Create(popup).Field("waiting").GetValue();
                    waiting.GetType().GetMethod("Clear").Invoke(waiting, null);
                    HarmonyLib.Traverse.Create(popup).Method("Next").GetValue();
                }

                Host.Game.Run("rs_keepsake level all 60");
                int unlocked = Keepsakes.All.Count(k => Keepsakes.Owns(k.Id)) - owned;
                Assert.True(unlocked > 2, unlocked.ToString());
                GameObject banner = GameObject.Find("IxleVik_TalismanPopup");
                Assert.Equal(1f, banner.GetComponent<CanvasGroup>().alpha);
                var texts = banner.GetComponentsInChildren<TMP_Text>(true).ToDictionary(t => t.name, t => t.text);
                Assert.Equal(("KEEPSAKES UNLOCKED", unlocked + " new keepsakes"), (texts["caption"], texts["title"]));
            }
            finally
            {
                SoulsData.SetCraftValues(levels);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }

        /// <summary>Without the Elden Ring engine, the mimic rs_mimic calls (a copy of the player with the player's sword)
        /// fights through the game's own controls: its brain locks onto an enemy beside it and swings at it.</summary>
        [Fact]
        public void RsMimicWithoutTheEngine_LocksOntoAnEnemyAndSwingsThroughTheGameControls()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            Player mimic = null;
            Character foe = null;
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                Host.Game.Run("rs_mimic 10");
                mimic = Player.GetAllPlayers().Single(CaldeNia.Fighters.Is);
                var self = CaldeNia.Fighters.Of(mimic);
                Assert.False(self.Active);
                foe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), mimic.transform.position + mimic.transform.forward * 1.5f, Quaternion.identity).GetComponent<Character>();
                bool swung = false;
                for (int i = 0; i < 150 && !swung; i++)
                {
                    Host.Game.Run("wait 0.02");
                    swung = mimic.InAttack();
                }
                Assert.True(swung);
                Assert.Same(foe, self.LockTarget);
            }
            finally
            {
                if (mimic != null) CaldeNia.Fighters.Despawn(mimic);
                if (foe != null) UnityEngine.Object.Destroy(foe.gameObject);
                Play.Drop(sword);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
