using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>With the flasks off, the flask upgrades can't be had: those on the ground and in the bag go.</summary>
    [Collection("Host")]
    public class FlaskUpgradePurgeTests
    {
        public FlaskUpgradePurgeTests(BootedGame game) { }

        private static int OnGround() => Object.FindObjectsOfType<ItemDrop>().Count(d => Utils.GetPrefabName(d.gameObject) == "RS_GoldenSeed");

        private static bool IsSeed(ItemDrop.ItemData i) => i.m_dropPrefab != null && i.m_dropPrefab.name == "RS_GoldenSeed";

        [Fact]
        public void FlasksOff_RemoveTheGoldenSeedsOnTheGround_AndInTheBagWhenTheModeGoesOff()
        {
            // The purge on the ground is only meaningful with flasks off, so this is a
            // precondition.
            Assert.False(Flask.Enabled);
            bool cheats = global::Console.instance.IsCheatsEnabled();
            // devcommands toggles, so it is run only when cheats were off, and run again at the
            // end to turn them back off.
            if (!cheats) Host.Game.Run("devcommands");
            Inventory bag = Player.m_localPlayer.GetInventory();
            try
            {
                Host.Game.Run("spawn RS_GoldenSeed");
                Assert.Equal("Spawning object RS_GoldenSeed", Play.LastLine);
                Host.Game.Run("wait 0.1");
                // A spawned seed must be gone from the ground within 0.1 s.
                Assert.Equal(0, OnGround());

                Plugin.EldenRingMode.Value = true;
                bag.AddItem(ObjectDB.instance.GetItemPrefab("RS_GoldenSeed"), 1);
                Assert.Contains(bag.GetAllItems(), IsSeed);
                // Switching the mode off is what must clear the seed from the bag.
                Plugin.EldenRingMode.Value = false;
                Assert.DoesNotContain(bag.GetAllItems(), IsSeed);
            }
            finally
            {
                // Repeated here so a failed assert cannot leave the mode on for later tests.
                Plugin.EldenRingMode.Value = false;
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
