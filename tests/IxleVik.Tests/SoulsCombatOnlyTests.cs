using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RuneheimCore;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The Souls Combat Only mode's settings rows, in the booted world.</summary>
    [Collection("Host")]
    public class SoulsCombatOnlyTests
    {
        public SoulsCombatOnlyTests(BootedGame game) { }

        /// <summary>
        /// Ticking only arms the change with its warning; Cancel drops it; Confirm in a world saves it for the next game
        /// start and leaves the live mode as it was.
        /// </summary>
        [Fact]
        public void Toggle_WarnsThenConfirmInAWorld_SavesForTheNextStart()
        {
            RhSettings.Row[] rows = Play.Page("rs_systems").Rows.ToArray();
            int at = System.Array.FindIndex(rows, r => r.Title == "Souls Combat Only" && r.Kind == RhSettings.Kind.Toggle);
            RhSettings.Row toggle = rows[at], warning = rows[at + 1];
            RhSettings.Row confirm = rows.Skip(at).First(r => r.Title == "Confirm"), cancel = rows.Skip(at).First(r => r.Title == "Cancel");
            try
            {
                toggle.Set(true);
                Assert.True(toggle.Get());
                Assert.False(CombatOnly.Setting.Value);
                Assert.Contains("turns OFF everything", warning.Shown);
                cancel.Click();
                Assert.False(toggle.Get());
                Assert.False(confirm.Active());

                toggle.Set(true);
                confirm.Click();
                Assert.True(CombatOnly.Setting.Value);
                Assert.False(CombatOnly.Active);
                Assert.Contains("Restart the game to turn Souls Combat Only on.", warning.Shown);
            }
            finally
            {
                toggle.Set(false);
                if (confirm.Active()) confirm.Click();
            }
            Assert.False(CombatOnly.Setting.Value);
            Assert.Equal("", warning.Shown);
        }

        /// <summary>
        /// Saved on, Souls Combat Only rules the next start (the host program run afresh): the plug-in loads in that
        /// mode, the HUD stays away and a Site of Grace does nothing.
        /// </summary>
        [Fact]
        public void SavedOn_TheNextStartRunsOnlyTheCombat()
        {
            string run = Path.Combine(Path.GetTempPath(), "ixlevik-combatonly-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(run, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(run, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Systems]\nSouls Combat Only = true\n");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(typeof(Host.Game).Assembly.Location);
            start.ArgumentList.Add(run);
            using Process host = Process.Start(start);
            host.StandardInput.Write("devcommands\nspawn RS_SiteOfGraceWorld\nwait 1\npress E\nwait 0.1\n");
            host.StandardInput.Close();
            string shown = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Directory.Delete(run, true);
            Assert.Contains("loaded (Souls Combat Only).", shown);
            Assert.Contains("Spawning object RS_SiteOfGraceWorld", shown);
            Assert.DoesNotContain("[hud] Runes", shown);
            Assert.DoesNotContain("LOST GRACE DISCOVERED", shown);
        }
    }
}
