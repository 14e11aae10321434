using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Fall damage: the game's fall hits on players are scaled to the configured share.</summary>
    [Collection("Host")]
    public class FallDamageTests
    {
        public FallDamageTests(BootedGame game) { }

        [Fact]
        public void FallHitOnThePlayer_TakesTheConfiguredShare()
        {
            Player p = Player.m_localPlayer;
            float max = p.GetMaxHealth();
            try
            {
                var fall = new HitData { m_hitType = HitData.HitType.Fall, m_point = p.transform.position };
                fall.m_damage.m_damage = 40f;
                p.Damage(fall);
                // With Percent at 50, a 40 hit costs 20 health; checked to 2 decimals.
                Assert.Equal(max - 40f * FallDamage.Percent.Value / 100f, p.GetHealth(), 2);
            }
            finally { p.SetHealth(max); }
        }
    }
}
