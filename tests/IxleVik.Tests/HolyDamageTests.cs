using System.Linq;
using UnityEngine;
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
    

        /// <summary>
        /// Spirit on a seal's hit counts as holy: it becomes plain damage scaled by the target's poison weakness
        /// (Immune still takes half) and builds Banish by what lands.
        /// </summary>
        [Fact]
        public void Convert_TurnsSpiritIntoDamageByThePoisonWeakness_AndBuildsBanish()
        {
            var skeleton = Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), Player.m_localPlayer.transform.position + Vector3.forward * 3f, Quaternion.identity).GetComponent<Character>();
            try
            {
                foreach (var (modifier, landed) in new[] { (HitData.DamageModifier.Weak, 30f), (HitData.DamageModifier.Immune, 10f) })
                {
                    skeleton.m_damageModifiers.m_poison = modifier;
                    StatusBuildup.Meters.Remove(skeleton);
                    var hit = new HitData();
                    hit.m_damage.m_spirit = 20f;
                    Assert.Equal(landed, HolyDamage.Convert(skeleton, hit));
                    Assert.Equal(0f, hit.m_damage.m_spirit);
                    Assert.Equal(landed, hit.m_damage.m_damage);
                    Assert.Equal(landed * StatusBuildup.ElementPerDamage.Value, StatusBuildup.Meters[skeleton].Value[(int)StatusType.Banish]);
                }
            }
            finally
            {
                StatusBuildup.Meters.Remove(skeleton);
                Object.Destroy(skeleton.gameObject);
            }
        }
    }
}
