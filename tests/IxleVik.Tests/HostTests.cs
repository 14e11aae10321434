using System;
using System.IO;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The game booted once through the host's own boot code, with what it printed meanwhile; its run folder goes at the end.</summary>
    public sealed class BootedGame : IDisposable
    {
        private readonly string run = Path.Combine(Path.GetTempPath(), "ixlevik-host-" + Guid.NewGuid().ToString("N"));

        public string Output { get; }

        public BootedGame()
        {
            Output = Play.Shown(() => Host.Game.Boot(run));
            // The creatures leave the player be (as in the game's ghost mode) unless a test lets them fight it.
            ZNetScene.instance.GetPrefab("Player").GetComponent<Player>().m_aiSkipTarget = true;
            Player.m_localPlayer.m_aiSkipTarget = true;
        }

        public void Dispose() => Directory.Delete(run, true);
    }

    /// <summary>Every test that needs the booted game: the engine and the game keep static state, so it boots once.</summary>
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<BootedGame> { }

    /// <summary>The start: the plug-in loads as BepInEx would, the game boots into a world, the console knows its commands.</summary>
    [Collection("Host")]
    public class HostTests
    {
        private readonly BootedGame game;

        public HostTests(BootedGame game) { this.game = game; }

        [Fact]
        public void Boot_LoadsThePluginWithItsPatchesRegistrationsAndEngine()
        {
            Assert.Contains("IxleVik 0.52.6 loaded.", game.Output);
            Assert.DoesNotContain("failed and was skipped", game.Output);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(SoulsItems.RuneArc));
            Assert.NotNull(ZNetScene.instance.GetPrefab(SiteOfGrace.PrefabName));
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("SE_IxleVik".GetStableHashCode()));
            foreach (string command in new[] { "rs_affinity", "rs_graces", "rs_runes", "rs_craftrunes", "rs_talisman", "rs_keepsake", "rs_mimic", "rs_spirit" })
                Assert.True(Terminal.commands.ContainsKey(command), command);
            Assert.Contains("engine started", File.ReadAllText(Path.Combine(BepInEx.Paths.CachePath, "IxleVik", "EldenRing", "results.log")));
            Assert.Null(FejdStartup.instance);
            Assert.NotNull(Player.m_localPlayer);
        }

        /// <summary>Escape that closes the inventory opens no pause menu with it: the next swing at a greydwarf lands.</summary>
        [Fact]
        public void EscapeClosingTheInventory_OpensNoPauseMenu_TheNextSwingLands()
        {
            Character greydwarf = Play.Spawn("Greydwarf");
            try
            {
                Host.Game.Run("press Tab");
                Assert.True(InventoryGui.IsVisible());
                Host.Game.Run("press Escape");
                Assert.False(InventoryGui.IsVisible());
                Assert.False(Menu.IsVisible());
                Assert.True(Play.Swing(greydwarf) > 0f);
            }
            finally { Play.Remove(greydwarf); }
        }
    }
}
