using System.Diagnostics;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The main menu's "Build Elden Ring data" panel, made while the booted game stood on its main menu.</summary>
    [Collection("Host")]
    public class SoulsMenuBuildTests
    {
        public SoulsMenuBuildTests(BootedGame game) { }

        [Fact]
        public void MenuPanel_ShowedThatNoEldenRingIsInstalled_WithoutItsBuildButton_AndHidesInTheWorld()
        {
            var menu = Traverse.Create(Object.FindObjectOfType<SoulsMenuBuild>());
            var root = menu.Field<GameObject>("root").Value;
            Assert.NotNull(root);
            Assert.False(root.activeSelf);
            Assert.Equal("<color=#e08a7a>Elden Ring combat: no Elden Ring install found</color>", menu.Field<Text>("line").Value.text);
            Assert.False(menu.Field<Button>("build").Value.gameObject.activeSelf);   // nothing to build from
        }

        /// <summary>
        /// The pause menu's Logout takes the character to the main menu, where the panel's Build starts a build from a
        /// made-up install (which stops at its missing Oodle library); Start brings the character back with its runes.
        /// </summary>
        [Fact]
        public void LogoutToTheMainMenu_ItsBuildStartsTheBuild_StartBringsTheCharacterBack()
        {
            Assert.True(Plugin.Instance.Config.TryGetEntry("Elden Ring", "Game folder", out ConfigEntry<string> folder));
            var build = Traverse.Create(AccessTools.TypeByName("IxleVik.ErBuild"));
            string game = Path.Combine(Path.GetTempPath(), "ergame-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(game);
            foreach (string f in new[] { "eldenring.exe", "regulation.bin" }) File.WriteAllBytes(Path.Combine(game, f), new byte[16]);
            SoulsData.AddRunes(250);
            Host.Game.Run("wait 2.6");                          // the "+250" is over
            long runes = SoulsData.Runes;
            int level = SoulsData.Level;
            try
            {
                folder.Value = game;
                build.Method("Check", Plugin.Instance.gameObject).GetValue();      // as the boot reads the .cfg's folder
                Host.Game.Run("press Escape");
                string said = Play.Shown("click Logout", "wait 0.5");
                Assert.Null(Player.m_localPlayer);
                Assert.NotNull(FejdStartup.instance);
                Assert.Contains("Elden Ring combat:", said);
                said = Play.Shown(() =>
                {
                    Host.Game.Run("click Build");
                    var clock = Stopwatch.StartNew();
                    while (build.Property<bool>("Busy").Value && clock.Elapsed.TotalSeconds < 10) Host.Game.Run("wait 0.1");
                    Host.Game.Run("wait 0.3");
                });
                Assert.Contains("[ER] rebuild asked for", said);
                Assert.Contains("Elden Ring combat: the last build failed", said);

                Host.Game.Run("click Start");
                Host.Game.Run("wait 0.1");
                Assert.Null(FejdStartup.instance);
                Assert.NotNull(Player.m_localPlayer);
                Assert.Equal(runes, SoulsData.Runes);
                Assert.Equal(level, SoulsData.Level);
            }
            finally
            {
                folder.Value = "";
                Directory.Delete(game, true);
                if (FejdStartup.instance != null) Object.Destroy(FejdStartup.instance.gameObject);
                if (Player.m_localPlayer == null) global::Game.instance.RequestRespawn(0f);
                Host.Game.Run("wait 0.1");
                SoulsData.SpendRunes(250);
            }
        }
    }
}
