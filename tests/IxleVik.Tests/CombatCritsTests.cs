using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Critical hits and attack bonuses in the booted game.</summary>
    [Collection("Host")]
    public class CombatCritsTests
    {
        public CombatCritsTests(BootedGame game) { }

        /// <summary>A master's sword swings on a skeleton: one as it comes, the first on it staggered (a critical, half
        /// the critical damage of 3), the next in that stagger (halved); and on another, a swing at its back.</summary>
        [Fact]
        public void CritPatch_StaggeredFirstHitAndBackstabAreCritical_LaterStaggerHitsHalved()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            Character skeleton = null, other = null;
            // The skeleton gets 1000 health so that no swing kills it and the damage readings stay
            // comparable.
            Character Skeleton(Quaternion facing)
            {
                Character c = Play.Spawn("Skeleton");
                c.SetMaxHealth(1000f);
                c.SetHealth(1000f);
                c.transform.rotation = facing;
                return c;
            }
            try
            {
                Play.Mastered(Skills.SkillType.Swords, () =>
                {
                    skeleton = Skeleton(Quaternion.LookRotation(-p.transform.forward));     // facing the player
                    float plain = Play.Swing(skeleton);
                    Assert.True(plain > 0f);
                    skeleton.Stagger(Vector3.forward);
                    float first = 0f;
                    // The first swing on the staggered skeleton is a critical, at 1.5 times the
                    // plain hit.
                    Assert.Contains("Critical", Play.Shown(() => first = Play.Swing(skeleton)));
                    skeleton.Stagger(Vector3.forward);
                    // It is staggered again, and this later hit is halved. For example, a plain 20
                    // gives 30 first and then 10.
                    float second = Play.Swing(skeleton);
                    Assert.Equal(plain * 1.5f, first, 0.01f);
                    Assert.Equal(plain * 0.5f, second, 0.01f);

                    Play.Remove(skeleton);
                    other = Play.Spawn("Lox");                  // a skeleton would turn to face the player
                    other.transform.rotation = p.transform.rotation;     // its back to the player
                    // A swing at the back takes the full critical of 3. For example, a plain 20
                    // gives 60.
                    Assert.Equal(plain * 3f, Play.Swing(other), 0.01f);
                });
            }
            finally { Play.Remove(skeleton); Play.Remove(other); Play.Drop(sword); }
        }

        [Fact]
        public void HeavyAttack_HeldChargesUpToItsFullBonus()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            p.AddStamina(p.GetMaxStamina());
            try
            {
                // Holding middle mouse keeps the heavy attack in its wind-up, charging, until the
                // key is released.
                HostLoop.SetKey(KeyCode.Mouse2, true);
                Host.Game.Run("wait 0.5");
                Assert.True(p.InAttack());              // held in its wind-up
                HostLoop.SetKey(KeyCode.Mouse2, false);
                Host.Game.Run("wait 0.02");
                AttackState.Bonuses(out float damage, out float stance);
                Assert.InRange(damage, 1.2f, 1.26f);    // about half the full hold: +0.25
                // The stance bonus tracks the damage bonus while charging.
                Assert.Equal(damage, stance);
                Host.Game.Run("wait 1");
                Assert.False(p.InAttack());
                p.AddStamina(p.GetMaxStamina());
                HostLoop.SetKey(KeyCode.Mouse2, true);
                // A 1.5 s hold reaches the cap, so the damage bonus is exactly 1 + ChargeMaxBonus.
                Host.Game.Run("wait 1.5");
                HostLoop.SetKey(KeyCode.Mouse2, false);
                AttackState.Bonuses(out damage, out _);
                Assert.Equal(1f + CombatConfig2.ChargeMaxBonus.Value, damage, 3);
                Host.Game.Run("wait 1");
            }
            finally { HostLoop.SetKey(KeyCode.Mouse2, false); Play.Drop(sword); }
        }

        [Fact]
        public void ParryPatch_BucklersParryLate_TowerShieldsNever_OtherShieldsInATighterWindow()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            // The shield is raised for raisedFor seconds, then a blockable hit lands. A parry
            // counts as one only if the greydwarf ends up staggered.
            bool Parried(string shield, float raisedFor)
            {
                ItemDrop.ItemData item = Play.Equip(shield);
                p.AddStamina(p.GetMaxStamina());
                try
                {
                    HostLoop.SetKey(KeyCode.Mouse1, true);
                    // Invariant culture writes the wait with a decimal point whatever the
                    // machine's locale.
                    Host.Game.Run("wait " + raisedFor.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    System.IO.File.AppendAllText("/tmp/dbg.txt", $"{shield} st {p.GetStamina()} blk {p.IsBlocking()} stag {p.IsStaggering()} att {p.InAttack()} h {p.GetHealth()}\n"); Assert.True(p.IsBlocking());
                    Play.Hit(greydwarf, 5f, blockable: true);
                    return greydwarf.IsStaggering();
                }
                finally
                {
                    HostLoop.SetKey(KeyCode.Mouse1, false);
                    // This waits for the guard to come down, so the next shield starts from the
                    // same state.
                    Host.Game.Run("wait 1.2");
                    Play.Drop(item);
                }
            }
            try
            {
                Assert.True(Parried("ShieldWood", 0.1f));
                Assert.False(Parried("ShieldWood", 0.26f));     // the guard is up about 0.23 s: a vanilla parry, not here
                // The buckler still parries at 0.3 s, past the wooden shield's window.
                Assert.True(Parried("ShieldBronzeBuckler", 0.3f));
                // The tower shield never parries, even as early as 0.1 s.
                Assert.False(Parried("ShieldBlackmetalTower", 0.1f));
            }
            finally { p.SetHealth(p.GetMaxHealth()); Play.Remove(greydwarf); }
        }

        [Fact]
        public void HeavyRightAfterABlock_IsAGuardCounter()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            p.AddStamina(p.GetMaxStamina());
            try
            {
                HostLoop.SetKey(KeyCode.Mouse1, true);
                Host.Game.Run("wait 0.3");
                Play.Hit(greydwarf, 2f, blockable: true);      // a light blow: what the sword lets through doesn't stagger
                HostLoop.SetKey(KeyCode.Mouse1, false);
                // The heavy is pressed straight after the block is let go, while still inside the
                // counter's window.
                Host.Game.Run("press Mouse2");
                Host.Game.Run("wait 0.04");
                Assert.True(AttackState.GuardCounter);
                AttackState.Bonuses(out float damage, out float stance);
                Assert.Equal(1f + CombatConfig2.GuardCounterBonus.Value, damage, 3);
                Assert.Equal(2f, stance, 3);            // double stance damage
                Host.Game.Run("wait 1.5");
                p.AddStamina(p.GetMaxStamina());
                Host.Game.Run("press Mouse2");          // long after the block: a plain heavy
                Host.Game.Run("wait 0.04");
                Assert.False(AttackState.GuardCounter);
                Host.Game.Run("wait 1");
            }
            finally
            {
                HostLoop.SetKey(KeyCode.Mouse1, false);
                p.SetHealth(p.GetMaxHealth());
                Play.Drop(sword);
                Play.Remove(greydwarf);
            }
        }
    }
}
