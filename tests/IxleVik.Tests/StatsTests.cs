using System.Text.RegularExpressions;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Stat scaling in the booted game: a weapon's damage follows the stat it scales with and its requirement.</summary>
    [Collection("Host")]
    public class StatsTests
    {
        public StatsTests(BootedGame game) { }

        [Fact]
        public void IronSledge_BelowItsStrengthRequirementHitsWeaker_AtFortyStrengthHarder()
        {
            Player p = Player.m_localPlayer;
            int[] stats = (int[])SoulsData.StatValues.Clone();
            long runes = SoulsData.Runes, craftRunes = SoulsData.CraftRunes;
            ItemDrop.ItemData sledge = Play.Equip("SledgeIron");
            // One swing at a fresh skeleton: the damage it shows, overkill included.
            float Swing(int strength)
            {
                var s = (int[])stats.Clone();
                s[(int)Stat.Strength] = strength;
                SoulsData.SetStats(s);
                p.AddStamina(100f);
                UnityEngine.Random.InitState(1);     // the same roll of the skill's damage range for both swings
                Character skeleton = Play.Spawn("Skeleton");
                try { return float.Parse(Regex.Match(Play.Shown("press Mouse0", "wait 0.8"), @"\[Normal text\] (\d+)").Groups[1].Value); }
                finally { Play.Remove(skeleton); }
            }
            try
            {
                // 70 blunt asks for 10 + (70 - 20) / 4 = 22 Strength; 12 missing points cost 48%, capped at 40%.
                float weak = Swing(10);
                // 40 Strength: 30 points up to the first soft cap, 2% each at grade B (60%), and no penalty.
                float strong = Swing(40);
                Assert.Equal((1f + 30 * 0.02f * 0.6f) / (1f - 0.4f), strong / weak, 1);
            }
            finally
            {
                SoulsData.SetStats(stats);
                Play.Drop(sledge);
                SoulsData.SpendRunes(System.Math.Max(0L, SoulsData.Runes - runes));     // the skeletons' runes
                SoulsData.SpendCraftRunes(System.Math.Max(0L, SoulsData.CraftRunes - craftRunes));
            }
        }
    }
}
