using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Named effects played on the player: discovering a Site of Grace plays the game's activation effect.</summary>
    [Collection("Host")]
    public class EffectCatalogTests
    {
        public EffectCatalogTests(BootedGame game) { }

        [Fact]
        public void DiscoveringAGrace_PlaysItsEffectAtThePlayerForFifteenSeconds()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Player p = Player.m_localPlayer;
            // spawn needs dev commands, which are turned on above only when they were off.
            SiteOfGrace grace = Play.Spawn<SiteOfGrace>("RS_SiteOfGraceWorld");
            GameObject[] Effects() => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == "fx_GP_Activation(Clone)").ToArray();
            GameObject[] before = Effects();        // another test's, still playing
            // Effects that were already there are left out, so only the one played by this
            // discovery counts.
            GameObject Effect() => Effects().Except(before).SingleOrDefault();
            try
            {
                // E discovers the grace, and discovery alone plays the effect.
                Host.Game.Run("press E");
                Assert.True(grace.Discovered);
                GameObject fx = Effect();
                Assert.NotNull(fx);
                Assert.Equal(p.transform.position, fx.transform.position);
                Assert.Null(fx.GetComponent<ZNetView>()?.GetZDO());     // local only
                // The effect lasts fifteen seconds, and 15.1 is just past that.
                Host.Game.Run("wait 15.1");
                Assert.Null(Effect());
            }
            finally
            {
                Object.Destroy(grace.gameObject);
                SoulsData.ForgetGraces();
                // Cheats are toggled back only if this test turned them on.
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 0.1");
            }
        }
    }
}
