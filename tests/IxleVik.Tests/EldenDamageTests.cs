using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Damage the player takes: Elden Ring's defence curve and armour negation, on a creature's hit scaled by its biome.</summary>
    [Collection("Host")]
    public class EldenDamageTests
    {
        public EldenDamageTests(BootedGame game) { }

        [Fact]
        public void CreaturesHit_IsScaledByItsBiome_ThenCutByTheDefenceCurveAndArmour()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            ItemDrop.ItemData chest = null;
            int[] stats = (int[])SoulsData.StatValues.Clone();
            float Taken(float blunt)
            {
                p.SetHealth(p.GetMaxHealth());
                float before = p.GetHealth();
                Play.Hit(greydwarf, blunt);
                return before - p.GetHealth();
            }
            try
            {
                // At level 0 the defence is 10 + 1 x 0.6 = 10.6; the Meadows doubles a creature's hit and Nightmare (the
                // default tier) makes it 1.75 times harder. 1 blunt reaches the curve as 3.5, 0.330 of the defence:
                // 0.4 - 0.3 x ((1 - 0.330) / 0.875)^2 = 0.224, under the floor of a quarter, so 0.875 is taken. 6 reaches
                // it as 21, 1.981 of the defence: 0.7 - 0.3 x ((2.5 - 1.981) / 1.5)^2 = 0.6641 of it, 13.946, is taken.
                SoulsData.SetStats(new int[8]);             // no point above a class's base: level 0
                Assert.Equal(0, SoulsData.Level);
                Assert.Equal(0.875f, Taken(1f), 3);
                Assert.Equal(13.946f, Taken(6f), 3);
                chest = Play.Wear(1f, 60f);
                Assert.Equal(6.973f, Taken(6f), 3);       // armour 60 takes off 60 / (60 + 60), half
            }
            finally
            {
                SoulsData.SetStats(stats);
                p.SetHealth(p.GetMaxHealth());
                if (chest != null) Play.Drop(chest);
                Play.Remove(greydwarf);
            }
        }
    }
}
