using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Enemy scaling: with boss scaling on, each boss beaten in the world makes enemies tougher and harder hitting.</summary>
    [Collection("Host")]
    public class EnemyScalingTests
    {
        public EnemyScalingTests(BootedGame game) { }

        [Fact]
        public void BeatenBoss_WithBossScalingOn_MakesEnemiesTakeLessAndDealMore()
        {
            // The game asks these when a player's hit lands on a creature, and a creature's on a player.
            Vector3 at = Player.m_localPlayer.transform.position;
            EnemyScaling.Bosses.Value = true;
            try
            {
                float taken = Game.instance.GetDifficultyDamageScaleEnemy(at), dealt = Game.instance.GetDifficultyDamageScalePlayer(at);
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                Assert.Equal(taken / (1f + EnemyScaling.BossHealth.Value / 100f), Game.instance.GetDifficultyDamageScaleEnemy(at), 4);
                Assert.Equal(dealt + EnemyScaling.BossDamage.Value / 100f, Game.instance.GetDifficultyDamageScalePlayer(at), 4);
            }
            finally
            {
                EnemyScaling.Bosses.Value = false;
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            }
        }
    }
}
