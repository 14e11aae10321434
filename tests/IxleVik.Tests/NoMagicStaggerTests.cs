using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The player's magic in the booted game: it hurts, but no longer staggers.</summary>
    [Collection("Host")]
    public class NoMagicStaggerTests
    {
        public NoMagicStaggerTests(BootedGame game) { }

        /// <summary>A heavy hit of the player's staff leaves the foe steady; the same hit of a club staggers it.</summary>
        [Fact]
        public void PlayersMagicHit_HurtsWithoutStaggering()
        {
            Character skeleton = Play.Spawn("Skeleton");
            HitData Hit(Skills.SkillType skill)
            {
                var hit = new HitData { m_point = skeleton.GetCenterPoint(), m_skill = skill, m_dir = skeleton.transform.forward };
                hit.m_damage.m_blunt = 150f;            // the world's difficulty takes much of it
                hit.SetAttacker(Player.m_localPlayer);
                skeleton.SetHealth(skeleton.GetMaxHealth());
                skeleton.Damage(hit);
                return hit;
            }
            try
            {
                Hit(Skills.SkillType.ElementalMagic);
                Assert.True(skeleton.GetHealth() < skeleton.GetMaxHealth());
                Assert.False(skeleton.IsStaggering());
                Hit(Skills.SkillType.Clubs);
                Assert.True(skeleton.IsStaggering());
            }
            finally
            {
                Play.Remove(skeleton);
            }
        }
    }
}
