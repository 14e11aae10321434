using HarmonyLib;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The combat core in the booted game: lock-on, equip load, poise and the durability refund.</summary>
    [Collection("Host")]
    public class CombatCoreTests
    {
        /// <summary>
        /// This reads and resets the player's private accumulated stagger, so each hit's share can
        /// be measured from zero.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> StaggerDamage = AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");

        public CombatCoreTests(BootedGame game) { }

        [Fact]
        public void LockOnKey_LocksOntoTheEnemyInFront_AFlickSwitches_AndItReleases()
        {
            Player p = Player.m_localPlayer;
            Character ahead = Play.Spawn("Greydwarf"), right = Play.Spawn("Greydwarf");
            // The second greydwarf stands 4 ahead and 2 to the right, so a right flick has a
            // target beside the first.
            right.transform.position = p.transform.position + p.transform.forward * 4f + p.transform.right * 2f;
            try
            {
                Host.Game.Run("press Q");
                Assert.Same(ahead, LockOn.Target);
                Assert.True(GameObject.Find("IxleVik_LockOn").activeSelf);     // the reticle on it
                // A 40-unit horizontal mouse move flicks the lock right, and -40 flicks it back.
                HostLoop.SetMouse(Vector2.zero, new Vector2(40f, 0f), Vector2.zero);
                Host.Game.Run("wait 0.02");
                Assert.Same(right, LockOn.Target);
                HostLoop.SetMouse(Vector2.zero, new Vector2(-40f, 0f), Vector2.zero);
                Host.Game.Run("wait 0.02");
                Assert.Same(ahead, LockOn.Target);
                Host.Game.Run("press Q");
                Host.Game.Run("wait 0.1");      // a key pressed again goes down once it has been up a frame
                Assert.Null(LockOn.Target);
            }
            finally { Play.Remove(ahead); Play.Remove(right); LockOn.Target = null; }
        }

        [Fact]
        public void EquipLoad_OverloadedCantRollAndAHeavyRollLosesItsInvincibilityEarly()
        {
            Player p = Player.m_localPlayer;
            float max = EquipLoad.Max(SoulsData.EffStats);
            // A chest weighing twice the maximum load overloads the player, so the roll is
            // refused.
            ItemDrop.ItemData chest = Play.Wear(max * 2f, 0f);
            p.AddStamina(p.GetMaxStamina());
            try
            {
                Assert.Contains("Too heavy to roll", Play.Shown("press LeftAlt", "wait 0.1"));
                Assert.False(p.InDodge());
                // At 85% of the maximum load the roll happens, but its invincibility is already
                // over by 0.2 s.
                chest.m_shared.m_weight = max * 0.85f;
                Host.Game.Run("press LeftAlt");
                Host.Game.Run("wait 0.04");     // the controls reach the player in the next physics step
                Assert.True(p.IsDodgeInvincible());
                Host.Game.Run("wait 0.2");
                Assert.False(p.IsDodgeInvincible());
                Host.Game.Run("wait 1");
                chest.m_shared.m_weight = max * 0.5f;   // a medium roll keeps the whole window
                p.AddStamina(p.GetMaxStamina());
                Host.Game.Run("press LeftAlt");
                Host.Game.Run("wait 0.2");
                Assert.True(p.IsDodgeInvincible());
                Host.Game.Run("wait 1");
            }
            finally { Play.Drop(chest); }
        }

        [Fact]
        public void Poise_ArmourDividesTheStaggerAndTwoHandersMidSwingTakeAQuarter()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            ItemDrop.ItemData chest = Play.Wear(1f, 40f), sword = null;
            float factor = p.m_staggerDamageFactor;
            p.m_staggerDamageFactor = 10f;      // no stagger happens meanwhile
            StaggerDamage(p) = 0f;
            try
            {
                HitData hit = Play.Hit(greydwarf, 5f);
                // With the chest worn here, the stagger is the damage divided by 1.8. For example,
                // 9 damage stacks 5.
                Assert.Equal(hit.GetTotalDamage() / 1.8f, StaggerDamage(p), 3);
                StaggerDamage(p) = 0f;
                sword = Play.Equip("THSwordKrom");
                p.AddStamina(p.GetMaxStamina());
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.04");
                Assert.True(p.InAttack());
                hit = Play.Hit(greydwarf, 5f);
                // A two-hander in mid-swing then takes a quarter of that. For example, 9 damage
                // stacks 1.25.
                Assert.Equal(hit.GetTotalDamage() / 1.8f * 0.25f, StaggerDamage(p), 3);
                Host.Game.Run("wait 1");
            }
            finally
            {
                p.m_staggerDamageFactor = factor;
                StaggerDamage(p) = 0f;
                p.SetHealth(p.GetMaxHealth());
                Play.Drop(chest);
                if (sword != null) Play.Drop(sword);
                Play.Remove(greydwarf);
            }
        }

        [Fact]
        public void DurabilityRefund_GivesBackAQuarterOfWhatASwingAndAHitWearOff()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            ItemDrop.ItemData sword = Play.Equip("SwordIron"), chest = Play.Wear(1f, 10f);
            try
            {
                float before = sword.m_durability;
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 1");
                // The swing loses only three quarters of its drain. For example, a drain of 1
                // costs 0.75.
                Assert.Equal(before - sword.m_shared.m_useDurabilityDrain * 0.75f, sword.m_durability, 3);
                before = chest.m_durability;
                Play.Hit(greydwarf, 4f);        // a Meadows creature hits twice as hard, and at the world's enemy damage rate
                // A 4 damage blow lands as 8. At an enemy damage rate of 1 the chest loses 0.75 ×
                // 8, which is 6.
                Assert.Equal(before - 0.75f * 8f * Game.m_enemyDamageRate, chest.m_durability, 3);
            }
            finally
            {
                p.SetHealth(p.GetMaxHealth());
                Play.Drop(sword);
                Play.Drop(chest);
                Play.Remove(greydwarf);
            }
        }
    }
}
