using Xunit;

namespace IxleVik.Tests
{
    /// <summary>rs_affinity typed in the console gives the equipped weapon an affinity, or takes it off.</summary>
    [Collection("Host")]
    public class AffinityCommandTests
    {
        public AffinityCommandTests(BootedGame game) { }

        [Fact]
        public void RsAffinity_SetsAndRemovesTheEquippedWeaponsAffinity()
        {
            // The sword is dropped in the finally block, so later tests on the shared host start
            // without it.
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            try
            {
                Host.Game.Run("rs_affinity Blood");
                Assert.Equal("$item_sword_iron now has the Blood affinity.", Play.LastLine);
                Assert.Equal("Blood", sword.m_customData[StatusBuildup.AffinityKey]);
                // Holy is not accepted as an affinity, so the command replies with the list of
                // affinities it does take.
                Host.Game.Run("rs_affinity Holy");
                Assert.StartsWith("Affinities: Blood, Cold", Play.LastLine);
                Host.Game.Run("rs_affinity none");
                Assert.Equal("Affinity removed.", Play.LastLine);
                Assert.False(sword.m_customData.ContainsKey(StatusBuildup.AffinityKey));
            }
            finally { Play.Drop(sword); }
        }
    }
}
