using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Holy damage in the booted game: Banish built up on the undead keeps them from healing for a while.</summary>
    [Collection("Host")]
    public class HolyDamageTests
    {
        public HolyDamageTests(BootedGame game) { }

        [Fact]
        public void BanishProcOnTheUndead_BlocksHealingForTheNoHealTime()
        {
            var p = Player.m_localPlayer;
            bool cheats = global::Console.instance.IsCheatsEnabled();
            float noHeal = StatusBuildup.HolyNoHealSeconds.Value, beam = StatusBuildup.BanishSeconds.Value;
            if (!cheats) Host.Game.Run("devcommands");
            Host.Game.Run("spawn Skeleton");
            var skeleton = Character.GetAllCharacters().Last(c => c.m_name == "$enemy_skeleton");
            try
            {
                StatusBuildup.HolyNoHealSeconds.Value = 1f;
                StatusBuildup.BanishSeconds.Value = 1f;         // its burning ground is gone by the end
                float max = skeleton.GetMaxHealth();
                // Spirit hits build Banish; each is healed back until the burst lands and the heal no longer takes.
                int hits = 0;
                do
                {
                    var hit = new HitData { m_point = skeleton.transform.position };
                    hit.m_damage.m_spirit = 10f;
                    hit.SetAttacker(p);
                    skeleton.Damage(hit);
                    skeleton.Heal(max);
                    hits++;
                } while (skeleton.GetHealth() >= max && hits < 30);
                Assert.InRange(hits, 2, 29);
                Assert.False(skeleton.IsDead());

                Host.Game.Run("wait 1.1");
                skeleton.Heal(max);
                Assert.Equal(max, skeleton.GetHealth());
            }
            finally
            {
                StatusBuildup.HolyNoHealSeconds.Value = noHeal;
                StatusBuildup.BanishSeconds.Value = beam;
                ZNetScene.instance.Destroy(skeleton.gameObject);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
