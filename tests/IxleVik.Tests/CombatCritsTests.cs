using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Critical hits and attack bonuses in the booted game.</summary>
    [Collection("Host")]
    public class CombatCritsTests
    {
        public CombatCritsTests(BootedGame game) { Play.CloseMenu(); }

        /// <summary>The player's sword hit of 10 slash on the creature, as the swing deals it; the health it took.</summary>
        private static float Strike(Character target)
        {
            var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = target.transform.position - Player.m_localPlayer.transform.position, m_skill = Skills.SkillType.Swords };
            hit.m_damage.m_slash = 10f;
            hit.SetAttacker(Player.m_localPlayer);
            float before = target.GetHealth();
            target.Damage(hit);
            return before - target.GetHealth();
        }

        [Fact]
        public void CritPatch_StaggeredFirstHitAndBackstabAreCritical_LaterStaggerHitsHalved()
        {
            Character greydwarf = Play.Spawn("Greydwarf");
            Character other = Play.Spawn("Greydwarf");
            try
            {
                float plain = Strike(greydwarf);
                greydwarf.Stagger(Vector3.forward);
                float first = 0f;
                Assert.Contains("Critical", Play.Shown(() => first = Strike(greydwarf)));
                float second = Strike(greydwarf);
                Assert.Equal(plain * 1.5f, first, 2);
                Assert.Equal(plain * 0.5f, second, 2);

                other.transform.rotation = Quaternion.LookRotation(Vector3.forward);     // its back to the player
                Assert.Equal(plain * 3f, Strike(other), 2);
            }
            finally { Play.Remove(greydwarf); Play.Remove(other); }
        }
    }
}
