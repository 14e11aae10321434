using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Enemy scaling: with boss scaling on, each boss beaten in the world makes enemies tougher and harder hitting.</summary>
    [Collection("Host")]
    public class EnemyScalingTests
    {
        public EnemyScalingTests(BootedGame game) { }

        private static HitData Blow(Character from, Character to, float damage)
        {
            var hit = new HitData { m_point = to.transform.position };
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(from);
            return hit;
        }

        [Fact]
        public void BeatenBoss_WithBossScalingOn_MakesEnemiesTakeLessAndDealMore()
        {
            Player p = Player.m_localPlayer;
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Host.Game.Run("spawn Boar");
            Character boar = Character.GetAllCharacters().Last(c => c.name.StartsWith("Boar"));
            EnemyScaling.Bosses.Value = true;
            try
            {
                (float Taken, float Dealt) Exchange()
                {
                    float boarHealth = boar.GetHealth(), health = p.GetHealth();
                    boar.Damage(Blow(p, boar, 10f));
                    p.Damage(Blow(boar, p, 2f));
                    return (boarHealth - boar.GetHealth(), health - p.GetHealth());
                }
                var before = Exchange();
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                var after = Exchange();
                Assert.Equal(before.Taken / (1f + EnemyScaling.BossHealth.Value / 100f), after.Taken, 3);
                Assert.True(after.Dealt > before.Dealt);     // the Elden Ring damage model's armour curve bends the player's side
            }
            finally
            {
                EnemyScaling.Bosses.Value = false;
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                p.SetHealth(p.GetMaxHealth());
                ZNetScene.instance.Destroy(boar.gameObject);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
