using System.Text.RegularExpressions;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>rs_graces: counts the world's planned graces, and discovers them near the player, all, or forgets them.</summary>
    [Collection("Host")]
    public class GracesCommandTests
    {
        public GracesCommandTests(BootedGame game) { }

        private static string Said(string line)
        {
            Host.Game.Run(line);
            return Play.LastLine;
        }

        /// <summary>
        /// Throws if the pattern does not match, because group 1 is then empty, so a changed
        /// message fails the test.
        /// </summary>
        private static int Count(string text, string pattern) => int.Parse(Regex.Match(text, pattern).Groups[1].Value);

        [Fact]
        public void RsGraces_CountsDiscoversNearbyOrAllAndForgets()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                // Starts from nothing discovered, so the list must report 0.
                Assert.Equal("Forgot every discovered grace in this world.", Said("rs_graces forget"));
                string list = Said("rs_graces list");
                int planned = Count(list, @"^(\d+) world graces planned, 0 discovered");
                Assert.True(planned > 10);

                // "Sites?" accepts the singular when only one grace is in range.
                int near = Count(Said("rs_graces nearby 2000"), @"^Discovered (\d+) Sites? of Grace\.$");
                // At least one grace must be close, but not most of the world's.
                Assert.InRange(near, 1, planned / 2);
                Assert.StartsWith($"{planned} world graces planned, {near} discovered", Said("rs_graces"));
                Assert.Equal($"Discovered {planned - near} Sites of Grace.", Said("rs_graces discover"));
                // A second discover finds nothing new, so discovering twice never double-counts.
                Assert.Equal("Discovered 0 Sites of Grace.", Said("rs_graces discover"));
                Assert.Equal(planned, SoulsData.DiscoveredGraces().Count);
            }
            finally
            {
                Host.Game.Run("rs_graces forget");
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
