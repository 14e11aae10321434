using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The seal's numpad tuning keys in the booted game (the seal's model isn't in the bundle here).</summary>
    [Collection("Host")]
    public class SealTuningTests
    {
        public SealTuningTests(BootedGame game) { }

        /// <summary>With the keys on, a tuning key wants the seal in hand; with it, 0 turns to the next axis and a move key finds no model to move.</summary>
        [Fact]
        public void TuningKeys_AnswerWithTheSealInHand()
        {
            var p = Player.m_localPlayer;
            Inventory bag = p.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab(SacredSeals.WoodenCross), 1);
            ItemDrop.ItemData seal = bag.GetAllItems().Single(i => SealStrike.IsSeal(i));
            try
            {
                Assert.DoesNotContain("Seal tuning", Play.Shown("press Keypad4"));
                Plugin.SealTuningKeys.Value = true;
                Assert.Contains("Seal tuning: equip the seal first", Play.Shown("wait 0.05", "press Keypad4"));
                p.UseItem(bag, seal, true);
                Assert.Contains("Seal tuning: turn keys now turn around Z", Play.Shown("wait 0.05", "press Keypad0"));
                Assert.Contains("Seal tuning: the seal model isn't in the bundle yet", Play.Shown("wait 0.05", "press Keypad4"));
                for (int i = 0; i < 2; i++) Play.Shown("wait 0.05", "press Keypad0");   // back to turning around Y
            }
            finally
            {
                Plugin.SealTuningKeys.Value = false;
                Play.Drop(seal);
            }
        }
    }
}
