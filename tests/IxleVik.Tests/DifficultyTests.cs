using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The difficulty tier (a server setting) writes the game's rates and owns the death modifiers.</summary>
    [Collection("Host")]
    public class DifficultyTests
    {
        public DifficultyTests(BootedGame game) { }

        [Fact]
        public void Tier_ScalesTheCreaturesHitsAndSize_AndOffGivesTheWorldsRatesBack()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            // What a greydwarf's blow takes off the player, through the game's own armour step.
            float Taken()
            {
                p.SetHealth(p.GetMaxHealth());
                Play.Hit(greydwarf, 1f);
                return p.GetMaxHealth() - p.GetHealth();
            }
            // The Elden damage model is switched off so the blow goes through the game's own
            // armour step. Its setting is put back in finally.
            bool model = CombatConfig2.EldenDamageModel.Value;
            CombatConfig2.EldenDamageModel.Value = false;
            // This world key is set before any tier change. The tests below show the active tier
            // clearing it and Off giving it back.
            var deathKey = (GlobalKeys)19;
            ZoneSystem.instance.SetGlobalKey(deathKey);
            try
            {
                Assert.Equal(Difficulty.Tier.Nightmare, Difficulty.Setting.Value);     // the default
                Assert.Equal(1.2f, greydwarf.transform.localScale.y, 3);
                float nightmare = Taken();
                Assert.False(ZoneSystem.instance.GetGlobalKey(deathKey));
                Difficulty.Setting.Value = Difficulty.Tier.Story;
                // Story takes half of the base rate, and Nightmare is the base times 1.75. For
                // example, 17.5 taken at Nightmare is a base of 10, so 5 at Story.
                Assert.Equal(nightmare * 0.5f / 1.75f, Taken(), 3);
                Difficulty.Setting.Value = Difficulty.Tier.Off;
                Assert.Equal(nightmare / 1.75f, Taken(), 3);
                Assert.True(ZoneSystem.instance.GetGlobalKey(deathKey));
            }
            finally
            {
                Difficulty.Setting.Value = Difficulty.Tier.Nightmare;
                ZoneSystem.instance.RemoveGlobalKey(deathKey);
                CombatConfig2.EldenDamageModel.Value = model;
                p.SetHealth(p.GetMaxHealth());
                Play.Remove(greydwarf);
            }
            // Once finally has restored Nightmare, the game's enemy damage rate is 1.75 again.
            Assert.Equal(1.75f, Game.m_enemyDamageRate);
        }
    }
}
