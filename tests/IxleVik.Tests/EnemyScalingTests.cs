/*
 * Checks boss scaling on enemies: with the bosses option on and the "defeated_eikthyr" global key
 * set, a 1-slash sword blow must take less health off a greydwarf, and the greydwarf's 1-blunt hit
 * must take more off the player. Each result is compared to the same blow measured before the key
 * was set, divided or multiplied by one plus the configured percentage.
 */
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
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            // The health the player's blow takes off the greydwarf, and the greydwarf's off the player (the game's own armour step).
            float Taken()
            {
                var hit = new HitData { m_point = greydwarf.GetCenterPoint(), m_skill = Skills.SkillType.Swords };
                hit.m_damage.m_slash = 1f;
                hit.SetAttacker(p);
                // Restoring full health first means the difference from the maximum counts this
                // one blow only.
                greydwarf.SetHealth(greydwarf.GetMaxHealth());
                greydwarf.Damage(hit);
                return greydwarf.GetMaxHealth() - greydwarf.GetHealth();
            }
            float Dealt()
            {
                p.SetHealth(p.GetMaxHealth());
                Play.Hit(greydwarf, 1f);
                return p.GetMaxHealth() - p.GetHealth();
            }
            // The Elden model is switched off so Dealt goes through the game's own armour step,
            // and the saved value is put back in finally.
            bool model = CombatConfig2.EldenDamageModel.Value;
            CombatConfig2.EldenDamageModel.Value = false;
            EnemyScaling.Bosses.Value = true;
            try
            {
                // These baselines are taken before the key exists. If BossHealth were 50, the next
                // blow would have to take taken / 1.5, matching to four decimals.
                float taken = Taken(), dealt = Dealt();
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                Assert.Equal(taken / (1f + EnemyScaling.BossHealth.Value / 100f), Taken(), 4);
                Assert.Equal(dealt * (1f + EnemyScaling.BossDamage.Value / 100f), Dealt(), 4);
            }
            finally
            {
                // The bosses option is set off, whatever it was before, and the key is removed, so
                // later tests in the Host collection meet unscaled enemies.
                EnemyScaling.Bosses.Value = false;
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                CombatConfig2.EldenDamageModel.Value = model;
                p.SetHealth(p.GetMaxHealth());
                Play.Remove(greydwarf);
            }
        }
    }
}
