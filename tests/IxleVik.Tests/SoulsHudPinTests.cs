using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The HUD's map pins across deaths: the local player is gone until the respawn, the map stays.</summary>
    [Collection("Host")]
    public class SoulsHudPinTests
    {
        public SoulsHudPinTests(BootedGame game) { }

        /// <summary>
        /// Two deaths and respawns must leave exactly one pin per grace and one lost-runes pin, not
        /// one per death.
        /// </summary>
        [Fact]
        public void DeathsAndRespawns_LeaveOnePinPerGraceAndOneLostRunesPin()
        {
            Vector3 start = Player.m_localPlayer.transform.position;
            long runes = SoulsData.Runes, craft = SoulsData.CraftRunes;
            // Grace pins are shown only in Elden Ring mode.
            Plugin.EldenRingMode.Value = true;
            SoulsData.DiscoverGrace(start + new Vector3(0f, 0f, 50f));
            try
            {
                for (int death = 0; death < 2; death++)
                {
                    // Each death carries the 100 runes just added, which is the count the
                    // remaining pin must show.
                    SoulsData.AddRunes(100);
                    Player.m_localPlayer.transform.position = start + new Vector3(30f, 0f, 0f);
                    var hit = new HitData();
                    // Damage this large kills whatever the player's health.
                    hit.m_damage.m_damage = 100000f;
                    Player.m_localPlayer.Damage(hit);
                    Host.Game.Run("wait 0.1");                      // no local player until the respawn
                    global::Game.instance.RequestRespawn(0f, true);
                    Host.Game.Run("wait 2.1");                      // the grace pins are rebuilt every 2 s
                }
                // m_pins is private to Minimap, so Traverse reads it by name.
                var pins = HarmonyLib.Traverse.Create(Minimap.instance).Field<List<Minimap.PinData>>("m_pins").Value;
                Assert.Single(pins, pin => pin.m_icon == GraceIcon.Sprite);
                Assert.Single(pins, pin => pin.m_name == "Lost runes (100)");
            }
            finally
            {
                // If a failure left the player dead, respawn before the state below is restored.
                if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { global::Game.instance.RequestRespawn(0f, true); Host.Game.Run("wait 0.1"); }
                Plugin.EldenRingMode.Value = false;
                SoulsData.ForgetGraces();
                // Clearing the balance and adding the saved amount puts the runes back to their
                // start.
                SoulsData.LoseAllRunes();
                SoulsData.AddRunes(runes);
                SoulsData.AddCraftRunes(craft);
                Player.m_localPlayer.transform.position = start;
                Host.Game.Run("wait 2.1");
            }
        }
    }
}
