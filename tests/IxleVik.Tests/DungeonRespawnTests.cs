using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Respawning dungeons: the server fills a dungeon again after its days, and a player inside then hears it.</summary>
    [Collection("Host")]
    public class DungeonRespawnTests
    {
        public DungeonRespawnTests(BootedGame game) { }

        [Fact]
        public void AfterItsDays_ADungeonFillsAgain_AndAPlayerInsideIsTold()
        {
            Player p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            double time = ZNet.instance.GetTimeSeconds();
            bool cheats = global::Console.instance.IsCheatsEnabled();
            // The Burial Chamber the world placed: its hall holds a skeleton.
            Vector3 hall = Object.FindObjectOfType<Room>().transform.position;
            // Dungeon interiors sit high above the world, so the one non-player above 4000 is the
            // dungeon's creature. SingleOrDefault throws if there are two.
            Character Inside() => Character.GetAllCharacters().SingleOrDefault(c => !c.IsPlayer() && c.transform.position.y > 4000f);
            var enabled = (BepInEx.Configuration.ConfigEntry<bool>)Plugin.Instance.Config["Dungeons", "Respawning dungeons"];
            int days = (int)Plugin.Instance.Config["Dungeons", "Days between respawns"].BoxedValue;
            enabled.Value = true;
            // skiptime is a dev command. Cheats are toggled on only if they were off, and toggled
            // back in finally.
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                Host.Game.Run("wait 3.1");      // its clock starts
                if (Inside() != null) ZNetScene.instance.Destroy(Inside().gameObject);     // cleared
                // This skips exactly the configured days of game time. For example, 3 days of a
                // 1800-second day is 5400 seconds.
                Host.Game.Run("skiptime " + days * EnvMan.instance.m_dayLengthSec);
                Host.Game.Run("wait 3.1");
                Character skeleton = Inside();
                Assert.NotNull(skeleton);
                // The respawned skeleton stands 6 m along z from the room's origin.
                Assert.Equal(hall + new Vector3(0f, 0f, 6f), skeleton.transform.position);
                ZNetScene.instance.Destroy(skeleton.gameObject);
                p.transform.position = hall;
                // With the player standing in the hall, the next 3.1 s wait must show the
                // dungeon's message.
                Assert.Contains("The Burial Chamber stirs again.", Play.Shown("wait 3.1"));
            }
            finally
            {
                enabled.Value = false;
                if (Inside() != null) ZNetScene.instance.Destroy(Inside().gameObject);
                // Net time is set back so the skipped days do not carry into later tests sharing
                // the host.
                ZNet.instance.SetNetTime(time);
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 0.1");
            }
        }
    }
}
