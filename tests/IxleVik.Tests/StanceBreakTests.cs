/*
 * Checks, in the running game, that a player hit which staggers a boss makes the Morgen Heart
 * talisman raise the next hits' bleed buildup. The test equips a knife, spawns Eikthyr 1.5 m ahead
 * and wears the talisman through console cheats. Stab deals one slash hit and returns how far it
 * raised the boss's bleed meter. Hits sized just under and then past the stagger share are
 * expected to add the plain buildup, and the hit after the stagger 1.5 times it.
 */
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Stance breaks in the booted game: the player's hit that staggers an enemy counts as one.</summary>
    [Collection("Host")]
    public class StanceBreakTests
    {
        public StanceBreakTests(BootedGame game) { }

        [Fact]
        public void KnifeHitThatStaggersABoss_BreaksItsStance_SoMorgenHeartRaisesTheNextHitsBleed()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("KnifeSkollAndHati"), 1);
            var knife = inv.GetAllItems().Find(i => i.m_shared.m_name == "$item_knife_skollandhati");
            p.EquipItem(knife);
            var boss = Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), p.transform.position + p.transform.forward * 1.5f, Quaternion.identity).GetComponent<Character>();
            bool cheats = global::Console.instance.IsCheatsEnabled();
            // devcommands toggles cheats, which rs_talisman needs; the finally block toggles them
            // back only if they started off.
            if (!cheats) Host.Game.Run("devcommands");
            float Stab(float slash)
            {
                var hit = new HitData { m_skill = Skills.SkillType.Knives };
                hit.m_damage.m_slash = slash;
                hit.SetAttacker(p);
                // A boss with no meter yet counts from 0; the return line indexes Meters[boss]
                // directly, so the hit must have made its entry.
                float before = StatusBuildup.Meters.TryGetValue(boss, out var m) ? m.Value[(int)StatusType.Bleed] : 0f;
                boss.Damage(hit);
                return StatusBuildup.Meters[boss].Value[(int)StatusType.Bleed] - before;
            }
            try
            {
                Host.Game.Run("rs_talisman give MorgenHeart");
                Host.Game.Run("rs_talisman equip 1 MorgenHeart");
                float health = boss.GetHealth();
                float plain = Stab(0.1f);
                // Example: if 0.1 slash took 0.2 health, slashPerHealth is 0.5, so a health amount
                // times it gives the slash that removes that much.
                float slashPerHealth = 0.1f / (health - boss.GetHealth());     // the world's difficulty scales the hit
                // The health that staggering hits take: the boss's stagger share of its health, times its stance resistance.
                float staggering = boss.GetMaxHealth() * boss.m_staggerDamageFactor * CombatConfig2.EnemyStaggerResist.Value;
                Assert.False(boss.IsStaggering());
                Assert.Equal(plain, Stab(staggering * 0.5f * slashPerHealth), 3);    // half of it: no stagger
                Assert.False(boss.IsStaggering());
                // 0.6 alone stays under the stagger share; only added to the earlier 0.5, making
                // 1.1 of it, does it stagger.
                Assert.Equal(plain, Stab(staggering * 0.6f * slashPerHealth), 3);    // this one staggers
                Assert.True(boss.IsStaggering());
                Assert.Equal(plain * 1.5f, Stab(0.1f), 3);     // stance broken: +50% for 3 s
            }
            finally
            {
                Host.Game.Run("rs_talisman unequip all");
                if (!cheats) Host.Game.Run("devcommands");
                p.UnequipItem(knife);
                inv.RemoveItem(knife);
                Object.Destroy(boss.gameObject);
            }
        }
    }
}
