using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CaldeNia;
using CaldeNia.Sim;
using IxleVik.ErPort;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>
    /// The engine's data, made by the mod's own exporter and baker from ErExtractTests' made-up game: loaded for a job,
    /// then unloaded, so the game is back as it booted (no Elden Ring data, the Elden Ring combat waiting for it).
    /// </summary>
    internal static class MadeUpData
    {
        private static string Dir => Path.Combine(BepInEx.Paths.CachePath, "IxleVik", "EldenRing");

        internal static void With(Action job)
        {
            var files = (Dictionary<string, byte[]>)typeof(ErExtractTests).GetMethod("Game", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var source = new ErExtract.Source(files);
            var gathered = ErExtract.Gather(source, null);
            File.WriteAllBytes(Path.Combine(Dir, "eldenheim_data.bin"), ErExport.Export(ErExtract.Generate(source, gathered)));
            using (var anims = File.Create(Path.Combine(Dir, "eldenheim_anims_all.bin")))
                ErBake.WriteLean(source, ErBake.ClipNames(source, gathered), anims);
            try
            {
                Assert.True(CaldeNia.Plugin.LoadData());
                job();
            }
            finally
            {
                File.WriteAllText(Path.Combine(Dir, "eldenheim_data.bin"), "not data");
                CaldeNia.Plugin.LoadData();
                ErData.Loaded = false;
                Controller.Clips = null;
                File.Delete(Path.Combine(Dir, "eldenheim_data.bin"));
                File.Delete(Path.Combine(Dir, "eldenheim_anims_all.bin"));
                Host.Game.Run("wait 0.1");
            }
        }
    }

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
            if (Menu.IsVisible()) Host.Game.Run("press Escape");   // a pause menu another test left open
            MadeUpData.With(() =>
            {
                try
                {
                    Host.Game.Run("wait 1.1");                      // the layout is checked each second
                    Assert.True(ErPad.On);
                    Tap("<Gamepad>/start");
                    Assert.True(RuneheimCore.RhPad.Using);
                    Assert.True(InventoryGui.IsVisible());
                    Tap("<Gamepad>/start");
                    Assert.False(InventoryGui.IsVisible());
                }
                finally { BackToMouse(); }
                Assert.False(RuneheimCore.RhPad.Using);
            });
        }

        private static bool Shows(string text) =>
            Array.Exists(UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>(), t => t.text == text && t.gameObject.activeInHierarchy);

        [Fact]
        public void EquipmentHud_ShowsTheChosenFlask_AndThePadsItemButtonDrinksIt()
        {
            if (UnityEngine.InputSystem.Gamepad.current == null) HostLoop.ConnectGamepad();
            if (Menu.IsVisible()) Host.Game.Run("press Escape");   // a pause menu another test left open
            Player p = Player.m_localPlayer;
            Plugin.EldenRingMode.Value = true;
            MadeUpData.With(() =>
            {
                try
                {
                    Flask.Refill();
                    Host.Game.Run("wait 1.1");
                    Assert.True(Shows("Flask of Crimson Tears"));
                    string left = Flask.Left.ToString();
                    Assert.True(Shows(left));
                    Tap(PadLayout.Path(PadLayout.Act.UseItem));
                    Assert.True(Flask.Drinking);
                    Host.Game.Run("wait 1");
                    Assert.True(Shows((Flask.Left).ToString()));
                    Assert.NotEqual(left, Flask.Left.ToString());
                }
                finally
                {
                    BackToMouse();
                    Flask.Refill();
                    Plugin.EldenRingMode.Value = false;
                    p.SetHealth(p.GetMaxHealth());
                }
            });
            Assert.False(Shows("Flask of Crimson Tears"));
        }
    }
}
