using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Elden Ring controls in the booted game: backstep, feint and the locked flask.</summary>
    [Collection("Host")]
    public class CombatERTests
    {
        public CombatERTests(BootedGame game) { }

        [Fact]
        public void RollWithNoDirection_HopsBackwardsForLessStamina()
        {
            Player p = Player.m_localPlayer;
            // Full stamina lets the backstep's cost be read off the drop.
            p.AddStamina(p.GetMaxStamina());
            Vector3 from = p.transform.position;
            float stamina = p.GetStamina();
            Host.Game.Run("press LeftAlt");
            Host.Game.Run("wait 0.04");
            Assert.True(p.InDodge());
            // The backstep costs 10 times BackstepStamina. For example, 0.5 costs 5.
            Assert.Equal(stamina - 10f * CombatConfig3.BackstepStamina.Value, p.GetStamina(), 2);
            // The player has moved more than 1 m against the look direction.
            Assert.True(Vector3.Dot(p.transform.position - from, p.GetLookDir()) < -1f);
            Host.Game.Run("wait 1");
            // The player is put back where they stood for the tests after.
            p.transform.position = from;
        }

        [Fact]
        public void BlockWhileChargingAHeavy_FeintsIt()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            p.AddStamina(p.GetMaxStamina());
            try
            {
                HostLoop.SetKey(KeyCode.Mouse2, true);
                Host.Game.Run("wait 0.3");
                Assert.True(AttackState.Charging);
                // Pressing block while the heavy charges ends both the charge and the attack.
                string shown = Play.Shown("press Mouse1", "wait 0.04");
                Assert.Contains("Feint", shown);
                Assert.False(AttackState.Charging);
                Assert.False(p.InAttack());
            }
            finally
            {
                HostLoop.SetKey(KeyCode.Mouse2, false);
                Host.Game.Run("wait 1");
                Play.Drop(sword);
            }
        }

        [Fact]
        public void WhileDrinkingTheFlask_NoAttack()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            p.AddStamina(p.GetMaxStamina());
            // The flask is drunk with Elden Ring mode on, and the mode is turned off again in the
            // finally block.
            Plugin.EldenRingMode.Value = true;
            try
            {
                Flask.Refill();
                Host.Game.Run("press " + Plugin.FlaskKey.Value.MainKey);
                // Drinking starts on the key press itself, with no wait.
                Assert.True(Flask.Drinking);
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.04");
                Assert.False(p.InAttack());
            }
            finally
            {
                // This waits out the drink time plus 0.2 s, so the drink is over before the flask
                // is refilled and the mode goes back off.
                Host.Game.Run("wait " + (Plugin.FlaskDrinkTime.Value + 0.2f).ToString(System.Globalization.CultureInfo.InvariantCulture));
                Flask.Refill();
                Plugin.EldenRingMode.Value = false;
                p.SetHealth(p.GetMaxHealth());
                Play.Drop(sword);
            }
        }
    }
}
