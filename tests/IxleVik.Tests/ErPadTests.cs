using IxleVik;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The Elden Ring controller layout: with a pad connected and in use, the mod reads its buttons.</summary>
    [Collection("Host")]
    public class ErPadTests
    {
        public ErPadTests(BootedGame game) { }

        /// <summary>Holds a pad button for a frame, then lets it go for a frame.</summary>
        internal static void Tap(string path)
        {
            HostLoop.SetControl(path, 1f);
            Host.Game.Run("wait 0.02");
            HostLoop.SetControl(path, 0f);
            Host.Game.Run("wait 0.02");
        }

        /// <summary>The mouse moves: the player is back on keyboard and mouse, as the other tests expect.</summary>
        internal static void BackToMouse()
        {
            HostLoop.SetMouse(Vector2.zero, Vector2.one, Vector2.zero);
            Host.Game.Run("wait 0.02");
        }

        [Fact]
        public void PadStartTap_OpensTheInventory_OnTheEldenRingLayout()
        {
            if (UnityEngine.InputSystem.Gamepad.current == null) HostLoop.ConnectGamepad();
            try
            {
                Host.Game.Run("wait 1.1");
                Assert.True(ErPad.On);
                Tap("<Gamepad>/start");
                Assert.True(RuneheimCore.RhPad.Using);
                Assert.True(InventoryGui.IsVisible());
                Tap("<Gamepad>/start");
                Assert.False(InventoryGui.IsVisible());
            }
            finally { BackToMouse(); }
            Assert.False(RuneheimCore.RhPad.Using);
        }
    }
}
