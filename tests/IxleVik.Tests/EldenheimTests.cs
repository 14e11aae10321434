using System.Linq;
using CaldeNia;
using CaldeNia.Sim;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The glue to the Elden Ring engine (the built-in one here): its control defaults, movesets, grip and load.</summary>
    [Collection("Host")]
    public class EldenheimTests
    {
        public EldenheimTests(BootedGame game) { }

        /// <summary>
        /// Reads an entry of the engine's own config by section and key.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntryBase Engine(string section, string key) =>
            CaldeNia.Plugin.Config[new BepInEx.Configuration.ConfigDefinition(section, key)];

        [Fact]
        public void Boot_SetsTheEnginesControlDefaultsOnce_AndLeavesThemToThePlayerAfter()
        {
            var lockOn = Engine("3 - Keyboard & Mouse", "LockOn");
            Assert.Equal("<Keyboard>/q", lockOn.BoxedValue);
            Assert.Equal("<Keyboard>/leftAlt", Engine("3 - Keyboard & Mouse", "Dodge").BoxedValue);
            Assert.Equal(true, Engine("2 - Controls", "SeparateSprint").BoxedValue);
            try
            {
                lockOn.BoxedValue = lockOn.DefaultValue;             // the player takes the engine's own back
                // The defaults step is reached by name through reflection and run again, as on a
                // new start.
                typeof(IxleVik.Plugin).Assembly.GetType("IxleVik.EldenheimDefaults").GetMethod("Apply").Invoke(null, new object[] { IxleVik.Plugin.Instance.Config });
                Assert.Equal(lockOn.DefaultValue, lockOn.BoxedValue);  // as the next start would: not set again
            }
            finally { lockOn.BoxedValue = "<Keyboard>/q"; }
        }

        [Fact]
        public void AnotherModsWeaponWithItsOwnAnimations_KeepsThem_UnlessOtherModsWeaponsIsOn()
        {
            // A weapon made here with its own attack animation, which is not one of the game's.
            var item = new ItemDrop.ItemData { m_dropPrefab = new GameObject("SwordOfAnotherMod") };
            item.m_shared = new ItemDrop.ItemData.SharedData { m_name = "other mod's sword", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_skillType = Skills.SkillType.Swords };
            item.m_shared.m_attack = new Attack { m_attackAnimation = "other_mod_slash" };
            Assert.True(IxleVik.Plugin.Instance.Config.TryGetEntry("Eldenheim movesets", "Other mods weapons", out BepInEx.Configuration.ConfigEntry<bool> others));
            try
            {
                // With Other mods weapons off, the engine does not play a weapon that has its own
                // animations, but it plays the game's iron sword.
                Assert.False(Controller.Playable(item));
                Assert.True(Controller.Playable(ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData));
                others.Value = true;
                Assert.True(Controller.Playable(item));
            }
            finally
            {
                others.Value = false;
                // The prefab made for the test is destroyed so it does not outlive the test.
                Object.Destroy(item.m_dropPrefab);
            }
        }

        [Fact]
        public void TwoHandKey_TapSwitchesTheSwordToTwoHands_AndTheEquipLoadSetsTheRollLoad()
        {
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            ItemDrop.ItemData chest = null;
            try
            {
                MadeUpData.With(() =>
                {
                    // A short wait gives the local controller a frame to appear.
                    Host.Game.Run("wait 0.1");
                    Assert.NotNull(Controller.Local);
                    Assert.Equal(Grip.OneHand, Controller.Local.Sim.Grip);
                    Host.Game.Run("press Y");
                    Host.Game.Run("wait 0.1");
                    Assert.Equal(Grip.TwoHandRight, Controller.Local.Sim.Grip);

                    Assert.Equal(Load.Light, Controller.Local.Sim.Load);
                    // A chest piece weighing 85% of the maximum equip load, for example 51 of 60,
                    // moves the roll load from Light to Heavy.
                    chest = Play.Wear(EquipLoad.Max(SoulsData.EffStats) * 0.85f, 0f);
                    Host.Game.Run("wait 0.1");
                    Assert.Equal(Load.Heavy, Controller.Local.Sim.Load);
                });
            }
            finally
            {
                // chest stays null if the test failed before wearing it.
                if (chest != null) Play.Drop(chest);
                Play.Drop(sword);
            }
        }
    }
}
