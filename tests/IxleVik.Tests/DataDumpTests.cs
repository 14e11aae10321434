using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The data dump: a while after the world's scene wakes, the game's weapons and creatures are written as JSON.</summary>
    [Collection("Host")]
    public class DataDumpTests
    {
        public DataDumpTests(BootedGame game) { }

        [Fact]
        public void FiveSecondsAfterTheSceneWakes_WeaponsAndCreaturesAreWritten()
        {
            // The dump is written five seconds after the scene wakes. Waiting 5.1 s leaves a tenth
            // of a second past that before the file is read.
            Host.Game.Run("wait 5.1");
            using JsonDocument dump = JsonDocument.Parse(File.ReadAllText(DataDump.FilePath));
            JsonElement sword = dump.RootElement.GetProperty("weapons").EnumerateArray().Single(w => w.GetProperty("prefab").GetString() == "SwordIron");
            Assert.Equal("OneHandedWeapon", sword.GetProperty("type").GetString());
            Assert.Equal(55f, sword.GetProperty("damage").GetProperty("slash").GetSingle());
            // Wood is an item but not a weapon, so it must not appear under weapons.
            Assert.DoesNotContain(dump.RootElement.GetProperty("weapons").EnumerateArray(), w => w.GetProperty("prefab").GetString() == "Wood");
            JsonElement skeleton = dump.RootElement.GetProperty("creatures").EnumerateArray().Single(c => c.GetProperty("prefab").GetString() == "Skeleton");
            Assert.Equal(60f, skeleton.GetProperty("health").GetSingle());
            Assert.True(skeleton.GetProperty("immune").GetProperty("bleed").GetBoolean());     // the undead don't bleed
        }
    }
}
