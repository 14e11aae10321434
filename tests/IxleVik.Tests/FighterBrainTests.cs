using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The summons' brain: a mimic in Elden Ring combat picks the enemy near its leader and locks onto it.</summary>
    [Collection("Host")]
    public class FighterBrainTests
    {
        public FighterBrainTests(BootedGame game) { }

        [Fact]
        public void Mimic_PicksTheEnemyNearItsLeader_AndLocksOntoIt()
        {
            Player owner = Player.m_localPlayer;
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            Player mimic = null;
            Character enemy = null;
            try
            {
                MadeUpData.With(() =>
                {
                    enemy = Play.Spawn("Greydwarf");
                    mimic = IxleVik.Mimic.Summon(owner, 10f);
                    CaldeNia.Controller self = CaldeNia.Fighters.Of(mimic);
                    var brain = (FighterBrain)self.Brain;
                    Host.Game.Run("wait 1.5");                  // it rises from the ground, then picks twice a second
                    Assert.Same(enemy, brain.Target);
                    Assert.Same(enemy, self.LockTarget);
                });
            }
            finally
            {
                if (mimic != null) CaldeNia.Fighters.Despawn(mimic);
                if (enemy != null) Play.Remove(enemy);
                Play.Drop(sword);
            }
        }
    }
}
