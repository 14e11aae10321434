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
            // What reaches the armour step: the Meadows creature's hit x2, at the world's enemy damage rate.
            float Reaching(float blunt) => blunt * CombatConfig2.DmgMeadows.Value * Game.m_enemyDamageRate;
            float Taken(float blunt)
            {
                p.SetHealth(p.GetMaxHealth());
                float before = p.GetHealth();
                Play.Hit(greydwarf, blunt);
                return before - p.GetHealth();
            }
            try
            {
                float weak = Reaching(1f), strong = Reaching(10f);
                Assert.Equal(weak * EldenDamage.Curve(weak, EldenDamage.Defense()), Taken(1f), 3);
                Assert.Equal(strong * EldenDamage.Curve(strong, EldenDamage.Defense()), Taken(10f), 3);
                Assert.True(Taken(10f) / strong > Taken(1f) / weak);     // weak hits do little, strong ones cut through
                chest = Play.Wear(1f, 60f);
                Assert.Equal(strong * EldenDamage.Curve(strong, EldenDamage.Defense()) * (1f - 60f / (60f + CombatConfig2.PhysicalNegationK.Value)), Taken(10f), 3);
            }
            finally
            {
                p.SetHealth(p.GetMaxHealth());
                if (chest != null) Play.Drop(chest);
                Play.Remove(greydwarf);
            }
        }
    }
}
