using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The mimic and the Death Blight rebirth in the booted game.</summary>
    [Collection("Host")]
    public class MimicRebornTests
    {
        public MimicRebornTests(BootedGame game) { }

        /// <summary>rs_mimic calls a spectral copy of the player with the player's health, gone when its time is up.</summary>
        [Fact]
        public void RsMimic_SummonsASpectralCopyThatEndsWithItsTime()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                var owner = Player.m_localPlayer;
                Host.Game.Run("rs_mimic 1");
                Assert.Equal("Mimic summoned.", global::Console.instance.m_chatBuffer[^1]);
                Player mimic = Player.GetAllPlayers().Single(p => p.GetComponent<Spectral>() != null);
                Assert.True(CaldeNia.Fighters.Is(mimic));
                Assert.Equal(owner.GetPlayerName(), mimic.GetPlayerName());
                Assert.Equal(owner.GetMaxHealth(), mimic.GetMaxHealth());
                Assert.True(UnityEngine.Vector3.Distance(owner.transform.position, mimic.transform.position) < 3f);
                Host.Game.Run("wait 1.5");
                Assert.True(mimic == null);
                Assert.DoesNotContain(Player.GetAllPlayers(), p => p.GetComponent<Spectral>() != null);
            }
            finally
            {
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
