using System.IO;
using System.Linq;
using RuneheimCore;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Hardcore death in the booted game: turned on through its settings rows, then the player dies.</summary>
    [Collection("Host")]
    public class HardDeathTests
    {
        public HardDeathTests(BootedGame game) { }

        /// <summary>
        /// Reads the config entry itself, so the check sees what was saved, not what the row shows.
        /// </summary>
        private static bool Hardcore => (bool)Plugin.Instance.Config["Death", "Hardcore death"].BoxedValue;

        private static RhSettings.Row Row(string title) => RhSettings.Pages.SelectMany(p => p.Rows).Single(r => r.Title == title);

        [Fact]
        public void Hardcore_TurnedOnOnlyByConfirm_DeathLeavesNoGraveAndTakesEverything()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            var p = Player.m_localPlayer;
            try
            {
                var check = Row("Hardcore death");
                var confirm = Row("Confirm Hardcore death");
                check.Set(true);
                // Ticking alone leaves the setting off until the confirm row is clicked.
                Assert.False(Hardcore);         // ticking only arms the confirm
                Assert.True(confirm.Active());
                confirm.Click();
                Assert.True(Hardcore);
                Assert.False(confirm.Active());

                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 5);
                Host.Game.Run("rs_runes give 500");
                int graves = Object.FindObjectsOfType<TombStone>().Length;
                var hit = new HitData();
                hit.m_damage.m_damage = 100000f;
                p.Damage(hit);
                Assert.True(p.IsDead());
                Assert.Equal(0, p.GetInventory().NrOfItems());
                // A hardcore death must drop no grave: the count of tombstones stays as it was.
                Assert.Equal(graves, Object.FindObjectsOfType<TombStone>().Length);
                Assert.Equal(0L, SoulsData.Runes);
            }
            finally
            {
                Row("Hardcore death").Set(false);
                if (p.IsDead())
                {
                    global::Game.instance.RequestRespawn(0f, true);
                    Host.Game.Run("wait 0.1");
                }
                if (!cheats) Host.Game.Run("devcommands");
            }
            // The unticked row must have switched the setting off again.
            Assert.False(Hardcore);
            // A new local player shows the respawn was allowed, unlike under permadeath.
            Assert.NotEqual(p, Player.m_localPlayer);
        }
    

        /// <summary>
        /// Permadeath: the death is written down, respawning is refused, the game logs out after 5 s (saving the
        /// character and the world), and back at the main menu the character's save and the player's own world's,
        /// backups included, are deleted (the logout's own saves among them).
        /// </summary>
        [Fact]
        public void Permadeath_LogsOutThenTheMenuDeletesTheCharacterAndTheOwnWorld()
        {
            string pending = Path.Combine(BepInEx.Paths.ConfigPath, "IxleVik.Permadeath.txt");
            string characters = Path.Combine(SaveSystem.SaveRoot, "characters"), worlds = Path.Combine(SaveSystem.SaveRoot, "worlds");
            Directory.CreateDirectory(characters);
            Directory.CreateDirectory(worlds);
            string[] saves = { Path.Combine(characters, "player.fch"), Path.Combine(worlds, "world.db"), Path.Combine(worlds, "world.fwl"), Path.Combine(worlds, "world.db.1") };
            string other = Path.Combine(worlds, "elsewhere.db");
            // The backup must be deleted with its world, while a different world's save must
            // survive. The other save files come from the logout's own saves.
            foreach (string f in new[] { saves[3], other }) File.WriteAllText(f, "save");   // a backup, another world
            var p = Player.m_localPlayer;
            try
            {
                Row("Permadeath").Set(true);
                Row("Confirm Permadeath").Click();
                var hit = new HitData();
                hit.m_damage.m_damage = 100000f;
                p.Damage(hit);
                Assert.True(p.IsDead());
                // Written at death, before the logout: character name, its location, world name,
                // its location.
                Assert.Equal(new[] { "player", "Local", "world", "Local" }, File.ReadAllLines(pending));
                // Just past the 5 s delay before logging out.
                string said = Play.Shown("wait 5.1");
                Assert.Null(Player.m_localPlayer);              // logged out, and no respawn
                Assert.NotNull(FejdStartup.instance);           // back at the main menu
                Assert.Contains("Permadeath: deleted Character 'player' (1 file sets", said);
                Assert.Contains("Permadeath: deleted World 'world' (2 file sets", said);
                Assert.All(saves, f => Assert.False(File.Exists(f), f));
                Assert.True(File.Exists(other));
                // The pending record is removed once the deletions are done.
                Assert.False(File.Exists(pending));
            }
            finally
            {
                Row("Permadeath").Set(false);
                File.Delete(pending);
                foreach (string f in saves.Append(other)) File.Delete(f);
                // Leaves the main menu and respawns, so later tests get back a running game with a
                // player.
                if (FejdStartup.instance != null) Object.Destroy(FejdStartup.instance.gameObject);
                if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) global::Game.instance.RequestRespawn(0f, true);
                Host.Game.Run("wait 0.1");
            }
            Assert.NotNull(Player.m_localPlayer);
        }
    }
}
