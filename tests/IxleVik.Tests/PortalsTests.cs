using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The portal ban of Elden Ring mode in the booted game.</summary>
    [Collection("Host")]
    public class PortalsTests
    {
        public PortalsTests(BootedGame game) { }

        /// <summary>With Elden Ring mode on, portals leave the build menu and a built one doesn't send the player; off, both come back.</summary>
        [Fact]
        public void EldenRingMode_BansPortalsAndOffLetsThemWork()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            var p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            // Snapshot of the portals already there, so only the two spawned here are used.
            var before = Object.FindObjectsOfType<TeleportWorld>();
            Host.Game.Run("spawn portal_wood 2");
            TeleportWorld[] portals = Object.FindObjectsOfType<TeleportWorld>().Where(t => !before.Contains(t)).ToArray();
            portals[0].transform.position = new Vector3(portals[0].transform.position.x, stood.y, portals[0].transform.position.z);    // on the ground
            // 100 m apart along x, so arriving at the second cannot be mistaken for standing at
            // the first.
            portals[1].transform.position = portals[0].transform.position + new Vector3(100f, 0f, 0f);
            Piece buildable = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
            try
            {
                // m_enabled is read from the shared portal prefab, so the mode must be switched
                // off again in finally.
                Plugin.EldenRingMode.Value = true;
                Assert.False(buildable.m_enabled);
                p.transform.position = portals[0].transform.position;
                // After 3 s inside a banned portal the player must not have moved.
                Host.Game.Run("wait 3");
                Assert.True(Vector3.Distance(p.transform.position, portals[0].transform.position) < 1f);

                Plugin.EldenRingMode.Value = false;
                Assert.True(buildable.m_enabled);
                // The player steps out for a moment so the second try starts from outside the
                // portal.
                p.transform.position = stood;
                Host.Game.Run("wait 0.1");
                p.transform.position = portals[0].transform.position;
                Host.Game.Run("wait 3");
                // Within 3 m of the far portal means it sent the player.
                Assert.True(Vector3.Distance(p.transform.position, portals[1].transform.position) < 3f);
            }
            finally
            {
                Plugin.EldenRingMode.Value = false;
                foreach (var t in portals) Object.Destroy(t.gameObject);
                p.transform.position = stood;
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 0.1");
            }
        }
    }
}
