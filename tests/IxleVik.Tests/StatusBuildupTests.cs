using System;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Elden-Ring-style statuses in the booted game: hits build a meter, and a full meter bursts.</summary>
    [Collection("Host")]
    public class StatusBuildupTests
    {
        /// <summary>
        /// The fixture parameter makes the shared "Host" collection boot the game before this test
        /// runs. The parameter itself is not used.
        /// </summary>
        public StatusBuildupTests(BootedGame game) { }

        [Fact]
        public void BleedKnife_FourthHitOnABoar_BurstsInBloodLoss()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("KnifeSkollAndHati"), 1);
            var knife = inv.GetAllItems().Find(i => i.m_shared.m_name == "$item_knife_skollandhati");
            p.EquipItem(knife);
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + Vector3.forward * 2f, Quaternion.identity).GetComponent<Character>();
            // These are recorded so the finally block can take back any runes the test earns.
            long runes = SoulsData.Runes, craftRunes = SoulsData.CraftRunes;
            void Stab()
            {
                var hit = new HitData();
                // Each stab does so little damage that three of them keep the boar within 1 health
                // of full. That makes the drop from the burst easy to tell apart.
                hit.m_damage.m_slash = 0.1f;
                hit.SetAttacker(p);
                boar.Damage(hit);
            }
            try
            {
                // Three stabs add 90 bleed, which is short of the 100.8 meter, so there is no
                // burst yet.
                for (int i = 0; i < 3; i++) Stab();
                Assert.False(boar.IsDead());
                Assert.True(boar.GetHealth() > boar.GetMaxHealth() - 1f);
                float health = boar.GetHealth();
                string said = Play.Shown(Stab);        // 4 x 30 bleed fills the boar's meter of 100 + 10 x 0.08
                Assert.Contains("Status proc: Bleed on", said);
                Assert.True(health - boar.GetHealth() > 1f);     // the burst (15% of max health + 10), far more than the stab
            }
            finally
            {
                p.UnequipItem(knife);
                inv.RemoveItem(knife);
                if (boar != null) UnityEngine.Object.Destroy(boar.gameObject);
                SoulsData.SpendRunes(Math.Max(0L, SoulsData.Runes - runes));            // a burst that kills gives the kill's runes
                SoulsData.SpendCraftRunes(Math.Max(0L, SoulsData.CraftRunes - craftRunes));
            }
        }

        [Fact]
        public void EnemyFrostHit_FillsThePlayersFrostbiteBar_WhichDrainsAfterAWhile()
        {
            var p = Player.m_localPlayer;
            var greydwarf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), p.transform.position + Vector3.forward * 2f, Quaternion.identity).GetComponent<Character>();
            bool BarShown() => Array.Exists(UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>(), t => t.text == "Frostbite" && t.gameObject.activeInHierarchy);
            float health = p.GetHealth();
            try
            {
                Assert.False(BarShown());
                var hit = new HitData();
                hit.m_damage.m_frost = 5f;
                hit.SetAttacker(greydwarf);
                p.Damage(hit);
                // Waits a short while so the game can register the hit before the meter is read.
                Host.Game.Run("wait 0.1");
                // The expected value comes from the health actually lost, not the 5 frost sent,
                // because the player's resistances can change the damage.
                Assert.Equal(0.6f * (health - p.GetHealth()), StatusBuildup.PlayerMeter.Value[(int)StatusType.Frost], 3);  // 0.6 per frost damage taken
                Assert.True(BarShown());
                Host.Game.Run("wait 3");                                                          // 2 s before it drains, then 8% a second
                Assert.Equal(0f, StatusBuildup.PlayerMeter.Value[(int)StatusType.Frost]);
                Assert.False(BarShown());
            }
            finally
            {
                // Restores the player's health so later tests in the shared collection start from
                // the same state.
                p.Heal(health - p.GetHealth(), false);
                UnityEngine.Object.Destroy(greydwarf.gameObject);
            }
        }
    }
}
