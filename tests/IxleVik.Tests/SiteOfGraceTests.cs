using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>A Site of Grace in the booted game, used as the player uses it: the Use key, and Alt+Use.</summary>
    [Collection("Host")]
    public class SiteOfGraceTests
    {
        public SiteOfGraceTests(BootedGame game) { }

        /// <summary>
        /// Use touches a lost grace (discovered), then rests at it (full health, the class pick opens), but not
        /// while an alerted enemy is near; Alt+Use renames it.
        /// </summary>
        [Fact]
        public void UseKey_DiscoversThenRestsAndAltUseRenames()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            var p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            Plugin.EldenRingMode.Value = true;              // the world's graces are Elden Ring mode's
            SiteOfGrace grace = Play.Spawn<SiteOfGrace>("RS_SiteOfGraceWorld");
            Character enemy = null;
            try
            {
                Vector3 at = grace.transform.position;
                Assert.False(grace.Built);
                Assert.False(SoulsData.GraceDiscovered(at));
                Host.Game.Run("press E");
                Assert.True(SoulsData.GraceDiscovered(at));
                Assert.True(grace.Discovered);

                p.SetHealth(p.GetMaxHealth() / 2f);
                p.m_aiSkipTarget = false;
                enemy = Play.Spawn<Character>("Greydwarf");
                Host.Game.Run("wait 0.2");                  // it sees the player (its first blow comes later)
                Host.Game.Run("press E");
                Assert.Equal(p.GetMaxHealth() / 2f, p.GetHealth(), 1);
                Object.Destroy(enemy.gameObject);
                Host.Game.Run("wait 0.1");

                p.SetHealth(p.GetMaxHealth() / 2f);
                Host.Game.Run("press E");
                Assert.Equal(p.GetMaxHealth(), p.GetHealth(), 1);
                Assert.True(ClassScreen.IsOpen);
                Host.Game.Run("press Escape");              // "decide later"; the pause menu opens with it
                Assert.False(ClassScreen.IsOpen);
                if (Menu.IsVisible()) Host.Game.Run("press Escape");

                HostLoop.SetKey(KeyCode.LeftShift, true);
                Host.Game.Run("press E");
                HostLoop.SetKey(KeyCode.LeftShift, false);
                Assert.True(TextInput.IsVisible());
                TextInput.instance.m_inputField.text = "Firelink";     // typed
                Host.Game.Run("press Return");
                Assert.Equal("Firelink", SoulsData.GraceName(at));
                Assert.Equal("Firelink", grace.DisplayName);
            }
            finally
            {
                if (enemy != null) Object.Destroy(enemy.gameObject);
                p.m_aiSkipTarget = true;
                Play.CloseMenu();                           // the pause menu the Escape opened
                Object.Destroy(grace.gameObject);
                SoulsData.ForgetGraces();
                SoulsData.ClearGrace();
                Plugin.EldenRingMode.Value = false;
                GraceRest.End();
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 1");                    // the camera pans back
            }
        }

        /// <summary>A world grace that stands under the ground is lifted onto it a few seconds after it appears.</summary>
        [Fact]
        public void BuriedWorldGrace_IsLiftedOntoTheGround()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Plugin.EldenRingMode.Value = true;
            SiteOfGrace grace = Play.Spawn<SiteOfGrace>("RS_SiteOfGraceWorld");
            try
            {
                Vector3 at = grace.transform.position;
                float ground = ZoneSystem.instance.GetGroundHeight(at);
                grace.transform.position = new Vector3(at.x, ground - 2f, at.z);
                Host.Game.Run("wait 6.2");
                Assert.Equal(ground, grace.transform.position.y, 3);
                Assert.Equal(ground, grace.GetComponent<ZNetView>().GetZDO().GetPosition().y, 3);
            }
            finally
            {
                Object.Destroy(grace.gameObject);
                Plugin.EldenRingMode.Value = false;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 0.02");
            }
        }

        /// <summary>
        /// The hammer's grace costs a portal's price in Elden Ring mode, and isn't buildable where the world allows no
        /// built graces; out of the mode it is buildable for stone and wood.
        /// </summary>
        [Fact]
        public void GracePiece_FollowsTheModeAndTheWorldsLimit()
        {
            Piece piece = ZNetScene.instance.GetPrefab(SiteOfGrace.PrefabName).GetComponent<Piece>();
            int limit = Plugin.GraceBuildLimit.Value;
            try
            {
                Plugin.GraceBuildLimit.Value = 0;                   // no built graces in this world
                Plugin.EldenRingMode.Value = true;
                Assert.False(piece.m_enabled);
                Assert.Equal(new[] { "FineWood20", "GreydwarfEye10", "SurtlingCore2" }, piece.m_resources.Select(r => r.m_resItem.name + r.m_amount));

                Plugin.EldenRingMode.Value = false;
                Assert.True(piece.m_enabled);
                Assert.Equal(new[] { "Stone10", "Wood10" }, piece.m_resources.Select(r => r.m_resItem.name + r.m_amount));
            }
            finally
            {
                Plugin.EldenRingMode.Value = false;
                Plugin.GraceBuildLimit.Value = limit;
                SiteOfGrace.UpdateBuildable();
            }
        }
    }
}
