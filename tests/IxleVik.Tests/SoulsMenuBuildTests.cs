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
    }
}
