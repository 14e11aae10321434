using RuneheimCore;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The mouse wheel under lock-on in the booted game.</summary>
    [Collection("Host")]
    public class LockScrollTests
    {
        public LockScrollTests(BootedGame game) { }

        private static void Scroll()
        {
            // A wheel delta of (0, 1) is one notch. The wait lets a frame read it.
            HostLoop.SetMouse(Vector2.zero, Vector2.zero, new Vector2(0f, 1f));
            Host.Game.Run("wait 0.02");
        }

        /// <summary>
        /// The wheel zooms the camera; locked on, it switches to the enemy on the right and leaves the zoom, unless its
        /// settings row turns that off.
        /// </summary>
        [Fact]
        public void LockedOn_WheelSwitchesTargetInsteadOfZooming_AsItsSettingsRowSays()
        {
            var p = Player.m_localPlayer;
            GameCamera cam = GameCamera.instance;
            // The point 8 m ahead is taken along the ground plane, so the camera's pitch doesn't
            // tilt it.
            Vector3 ahead8 = p.transform.position + Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized * 8f;
            GameObject skeleton = ZNetScene.instance.GetPrefab("Skeleton");
            var ahead = Object.Instantiate(skeleton, ahead8, Quaternion.identity).GetComponent<Character>();
            // The second skeleton stands 3 m to the camera's right, so it is the next target to
            // the right.
            var right = Object.Instantiate(skeleton, ahead8 + cam.transform.right * 3f, Quaternion.identity).GetComponent<Character>();
            RhSettings.Row row = Play.Row("rs_systems", "Scroll wheel switches lock-on target");
            float start = cam.m_distance, zoom = start;
            try
            {
                Host.Game.Run("wait 0.1");
                Scroll();
                Assert.NotEqual(zoom, cam.m_distance);

                zoom = cam.m_distance;
                Host.Game.Run("press " + CombatConfig.LockOnKey.Value.MainKey);
                // Locking on picks the enemy straight ahead first.
                Assert.Same(ahead, LockOn.Target);
                Scroll();
                Assert.Same(right, LockOn.Target);
                // While switching targets, the wheel leaves the zoom unchanged.
                Assert.Equal(zoom, cam.m_distance);

                Assert.True(row.Get());
                row.Set(false);
                Assert.False(LockScroll.Enabled.Value);
                Host.Game.Run("wait 0.2");
                Scroll();
                // With the row off, the wheel zooms again and the target stays put.
                Assert.Same(right, LockOn.Target);
                Assert.NotEqual(zoom, cam.m_distance);
            }
            finally
            {
                row.Set(true);
                LockOn.Target = null;
                Object.Destroy(ahead.gameObject);
                Object.Destroy(right.gameObject);
                // The zoom is restored directly, since scrolling changed it.
                cam.m_distance = start;
                Host.Game.Run("wait 0.02");
            }
        }
    }
}
