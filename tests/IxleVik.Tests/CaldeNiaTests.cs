using System;
using System.IO;
using System.Linq;
using CaldeNia;
using CaldeNia.Sim;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>
    /// The Elden Ring engine in the booted game, over data the mod's own exporter and baker wrote from the made-up
    /// game of <see cref="ErExtractTests"/>, put where the engine reads it and loaded as the mod loads a fresh build
    /// (<see cref="MadeUpData"/>).
    /// </summary>
    [Collection("Host")]
    public class CaldeNiaTests
    {
        public CaldeNiaTests(BootedGame game) { }

        private static string Dir => Path.Combine(BepInEx.Paths.CachePath, "IxleVik", "EldenRing");
        private static Player Me => Player.m_localPlayer;

        /// <summary>Runs the job over the made-up data with a sword in hand, then takes the sword back.</summary>
        private static void WithSword(Action job)
        {
            Assert.False(Controller.Local.Active);
            var inventory = Me.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("SwordIron"), 1);
            var sword = inventory.GetAllItems().Last();
            try
            {
                MadeUpData.With(() =>
                {
                    Me.EquipItem(sword);
                    // Looking level: a swing follows the view's pitch, which a lock-on leaves on its last target.
                    HarmonyLib.Traverse.Create(Me).Field("m_lookPitch").SetValue(0f);
                    Host.Game.Run("wait 0.1");
                    job();
                });
            }
            finally
            {
                HostLoop.SetKey(KeyCode.W, false);
                HostLoop.SetKey(KeyCode.Mouse1, false);
                Me.UnequipItem(sword);
                inventory.RemoveItem(sword);
            }
        }

        [Fact]
        public void Controller_TakesThePlayerIntoEldenRingCombat_RollsStrikesAndGuards()
        {
            WithSword(() =>
            {
                var me = Controller.Local;
                Assert.True(me.Active, me.Why);
                Assert.Equal("Longsword", ErData.Weapons[me.Sim.Weapon].Name);

                // A roll forward: the dodge key with the move key held; it costs stamina and gives i-frames.
                float stamina = Me.GetStamina();
                HostLoop.SetKey(KeyCode.W, true);
                HostLoop.Press(KeyCode.LeftAlt);
                bool invincible = false;
                for (int i = 0; i < 20; i++) { Host.Game.Run("wait 0.02"); invincible |= Me.IsDodgeInvincible(); }
                HostLoop.SetKey(KeyCode.W, false);
                Assert.Equal((StateKind.Act, ActionId.Roll(Load.Light, CaldeNia.Sim.Dir.Front)), (me.Sim.State, me.Sim.Act.Id));
                Assert.True(invincible);
                Assert.True(Me.GetStamina() < stamina);
                Host.Game.Run("wait 1.5");
                Assert.Equal(StateKind.Ground, me.Sim.State);

                // A light attack on a greydwarf (with a body to strike). The made-up skeleton never turns its weapon
                // bone, so its sword points back: the greydwarf stands where that blade sweeps, behind, at reach.
                var foe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), Me.transform.position - Me.transform.forward, Quaternion.identity).GetComponent<Character>();
                try
                {
                    foe.gameObject.AddComponent<CapsuleCollider>();
                    foe.SetMaxHealth(1000f);
                    foe.SetHealth(1000f);
                    HostLoop.Press(KeyCode.Mouse0);
                    Host.Game.Run("wait 0.05");
                    Assert.Equal(AttackKind.Light1, me.Sim.Act.Id.Kind);
                    Host.Game.Run("wait 0.6");
                    Assert.True(foe.GetHealth() < 1000f);
                }
                finally { if (foe != null) UnityEngine.Object.Destroy(foe.gameObject); }
                Host.Game.Run("wait 1.5");

                // The guard, held: the game sees the player blocking.
                HostLoop.SetKey(KeyCode.Mouse1, true);
                Host.Game.Run("wait 0.2");
                Assert.True(me.Sim.GuardUp());
                Assert.True(Me.IsBlocking());
            });
        }

        /// <summary>A test run dropped in the engine's folder as commands.txt: each line runs in turn on the game's
        /// frames (a wait holds the rest back), and each answers in results.log.</summary>
        [Fact]
        public void CommandsFile_RunsItsLinesInTurnAndAnswersInResultsLog()
        {
            string results = Path.Combine(Dir, "results.log"), commands = Path.Combine(Dir, "commands.txt");
            long seen = new FileInfo(results).Length;
            File.WriteAllLines(commands, new[] { "# a test run", "give SwordIron", "equip SwordIron", "wait 0.2", "inv", "remove SwordIron", "juggle" });
            Host.Game.Run("wait 0.1");
            Assert.False(File.Exists(commands));
            Assert.Contains(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "SwordIron" && i.m_equipped);
            Host.Game.Run("wait 0.2");
            Assert.DoesNotContain(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "SwordIron");
            string[] answers = File.ReadAllText(results).Substring((int)seen).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Substring(l.IndexOf("] ") + 2).TrimEnd()).ToArray();
            Assert.Equal(new[] { "give: SwordIron ok", "equip: SwordIron ok; right SwordIron left" }, answers.Take(2));
            Assert.StartsWith("inv: SwordIron*@", answers[2]);
            Assert.Equal(new[] { "remove: SwordIron x1", "juggle: unknown command" }, answers.Skip(3));
        }
    }
}
