using System.Linq;
using CaldeNia.Sim;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Jobs of the Elden Ring engine and the mod beside it that no other test takes: the engine's jump effect,
    /// the running attack's bonus, the engine's event log and the grace guide's streams.</summary>
    [Collection("Host")]
    public class EngineStepsTests
    {
        public EngineStepsTests(BootedGame game) { }

        /// <summary>With the Elden Ring combat on, a jump in the engine (the made-up game's standing jump) plays the player's own jump effects;
        /// that jump never lifts, so it ends on the ground rather than holding the player in it.</summary>
        [Fact]
        public void EngineJump_PlaysThePlayersJumpEffects()
        {
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            int Effects() => Object.FindObjectsOfType<Transform>().Count(t => t.name == "sfx_jump(Clone)");
            try
            {
                MadeUpData.With(() =>
                {
                    Host.Game.Run("wait 0.1");
                    Assert.True(CaldeNia.Controller.Local.Active, CaldeNia.Controller.Local.Why);
                    int before = Effects();
                    HostLoop.Press(KeyCode.Space);
                    Host.Game.Run("wait 0.1");
                    Assert.Equal((StateKind.Ground, ActionTag.Jump), (CaldeNia.Controller.Local.Sim.State, CaldeNia.Controller.Local.Sim.Act.Id.Tag));
                    Assert.Equal(before + 1, Effects());
                    Host.Game.Run("wait 1.1");
                });
            }
            finally
            {
                foreach (var t in Object.FindObjectsOfType<Transform>().Where(t => t.name == "sfx_jump(Clone)")) Object.Destroy(t.gameObject);
                Play.Drop(sword);
            }
        }

        /// <summary>An attack started while sprinting deals the running attack's bonus on its hit, as the settings say.</summary>
        [Fact]
        public void AttackStartedWhileSprinting_HitsWithTheRunningBonus()
        {
            Player p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            Character skeleton = Play.Spawn("Skeleton");      // it stands where it is put
            skeleton.SetMaxHealth(1000f);
            skeleton.SetHealth(1000f);
            skeleton.transform.rotation = Quaternion.LookRotation(-p.transform.forward);
            try
            {
                Play.Mastered(Skills.SkillType.Swords, () =>
                {
                    float standing = Play.Swing(skeleton);
                    Assert.True(standing > 0f);
                    Host.Game.Run("wait 0.4");
                    HostLoop.SetKey(KeyCode.W, true);
                    HostLoop.SetKey(KeyCode.LeftShift, true);
                    Host.Game.Run("wait 0.2");
                    Assert.True(p.IsRunning());
                    // Where the sprint and the running attack's lunge carry the player by the time the blow lands.
                    skeleton.transform.position = p.transform.position + p.transform.forward * 4.5f;
                    Assert.Equal(standing * 1.1f, Play.Swing(skeleton), 0.01f);     // the setting's running bonus: 10%
                });
            }
            finally
            {
                HostLoop.SetKey(KeyCode.W, false);
                HostLoop.SetKey(KeyCode.LeftShift, false);
                Host.Game.Run("wait 1.2");
                p.transform.position = stood;
                Play.Remove(skeleton);
                Play.Drop(sword);
            }
        }

        /// <summary>With the engine's EventLog setting on, a fighter the engine takes up (a mimic called with rs_mimic) traces
        /// its pose mapping into the engine's results.log.</summary>
        [Fact]
        public void EventLogOn_TracesANewFightersPose_IntoResultsLog()
        {
            string results = System.IO.Path.Combine(BepInEx.Paths.CachePath, "IxleVik", "EldenRing", "results.log");
            bool was = CaldeNia.Settings.EventLog.Value, cheats = global::Console.instance.IsCheatsEnabled();
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            Player mimic = null;
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                CaldeNia.Settings.EventLog.Value = true;
                MadeUpData.With(() =>
                {
                    long from = new System.IO.FileInfo(results).Length;
                    Host.Game.Run("rs_mimic 10");
                    mimic = Player.GetAllPlayers().Single(CaldeNia.Fighters.Is);
                    Host.Game.Run("wait 0.1");
                    Assert.True(CaldeNia.Fighters.Of(mimic).Active, CaldeNia.Fighters.Of(mimic).Why);
                    Assert.Contains("] pose: mapped ", System.IO.File.ReadAllText(results).Substring((int)from));
                    CaldeNia.Fighters.Despawn(mimic);
                    mimic = null;
                });
            }
            finally
            {
                CaldeNia.Settings.EventLog.Value = was;
                if (mimic != null) CaldeNia.Fighters.Despawn(mimic);
                Play.Drop(sword);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
