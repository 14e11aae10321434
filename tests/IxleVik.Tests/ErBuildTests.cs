using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>"Build Elden Ring data", pressed on the IxleVik settings page, on this machine that has no Elden Ring.</summary>
    [Collection("Host")]
    public class ErBuildTests
    {
        public ErBuildTests(BootedGame game) { }

        [Fact]
        public void BuildButton_StopsWithItsOwnError_WithoutAnInstall_AndAtTheOodleDllOfAMadeUpOne()
        {
            var page = Play.Page("rs_systems");
            var build = page.Rows.Single(r => r.Kind == RuneheimCore.RhSettings.Kind.Button && r.Title == "Build Elden Ring data");
            // This row shows the combat status, and its text is read again after each click.
            var status = page.Rows.First(r => r.Shown != null && r.Shown.Contains("Elden Ring combat:"));
            Assert.True(IxleVik.Plugin.Instance.Config.TryGetEntry("Elden Ring", "Game folder", out ConfigEntry<string> folder));
            // A fresh folder name that does not exist yet, so the first click finds no install.
            string game = Path.Combine(Path.GetTempPath(), "ergame-" + Guid.NewGuid().ToString("N"));
            string stampFile = Path.Combine(BepInEx.Paths.CachePath, "IxleVik", "EldenRing", "build.stamp");
            // The stamp of any earlier build, kept to show that the failed build leaves it
            // untouched.
            string stamp = File.Exists(stampFile) ? File.ReadAllText(stampFile) : null;
            TextWriter console = System.Console.Out;
            var log = new StringWriter();
            // Console output is captured to check the build's log lines, and it is restored in
            // finally.
            System.Console.SetOut(log);
            try
            {
                folder.Value = game;
                build.Click();
                Assert.Contains("no Elden Ring install found", status.Shown);
                Assert.Contains("[ER] no Elden Ring install found", log.ToString());

                // The two files that make a folder an install, an archive pair and the params: the build reads no
                // further than the game's Oodle library, which is not there.
                Directory.CreateDirectory(game);
                foreach (string f in new[] { "eldenring.exe", "regulation.bin", "Data0.bhd", "Data0.bdt" })
                    File.WriteAllBytes(Path.Combine(game, f), new byte[16]);
                // The failure shows only after a while, so the status is polled for up to 10
                // seconds, 0.1 s of game time at a time.
                build.Click();
                var clock = Stopwatch.StartNew();
                while (!status.Shown.Contains("the build failed") && clock.Elapsed.TotalSeconds < 10) Host.Game.Run("wait 0.1");
                Assert.Contains("the build failed", status.Shown);
                Assert.Contains("Oodle DLL not found in the Elden Ring folder", log.ToString());
                // A failed build writes no stamp, so the file is as it was before, or still
                // missing.
                Assert.Equal(stamp, File.Exists(stampFile) ? File.ReadAllText(stampFile) : null);
            }
            finally
            {
                System.Console.SetOut(console);
                folder.Value = "";
                // The made-up install exists only once the first half of the test has created it.
                if (Directory.Exists(game)) Directory.Delete(game, true);
            }
        }
    }
}
