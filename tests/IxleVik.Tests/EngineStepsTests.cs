using System.Linq;
using System.Reflection;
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

        /// <summary>With the Elden Ring combat on, a jump in the engine plays the player's own jump effects.</summary>
        [Fact]
        public void EngineJump_PlaysThePlayersJumpEffects()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            var was = p.m_jumpEffects.m_effectPrefabs;
            var puff = new GameObject("vfx_test_jump");
            int Puffs() => Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("vfx_test_jump("));
            try
            {
                // The player here carries no effects of its own: a made-up puff is its jump effect.
                p.m_jumpEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = puff } };
                MadeUpData.With(() =>
                {
                    Host.Game.Run("wait 0.1");
                    Assert.True(CaldeNia.Controller.Local.Active, CaldeNia.Controller.Local.Why);
                    // The made-up game has no jump: its roll stands in for the standing jump.
                    var actions = (System.Collections.Generic.Dictionary<int, ActionDef>)typeof(ErData).GetField("Actions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    int jump = ActionId.Jump(JumpKind.Stand).Key;
                    actions[jump] = ErData.Action(ActionId.Roll(Load.Light, Dir.Front));
                    int before = Puffs();
                    try
                    {
                        HostLoop.Press(KeyCode.Space);
                        Host.Game.Run("wait 0.1");
                        Assert.Equal((StateKind.Act, ActionTag.Jump), (CaldeNia.Controller.Local.Sim.State, CaldeNia.Controller.Local.Sim.Act.Id.Tag));
                        Assert.Equal(before + 1, Puffs());
                        Host.Game.Run("wait 1.1");
                    }
                    finally { actions.Remove(jump); }
                });
            }
            finally
            {
                p.m_jumpEffects.m_effectPrefabs = was;
                foreach (var t in Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("vfx_test_jump"))) Object.Destroy(t.gameObject);
                Play.Drop(sword);
            }
        }
    }
}
