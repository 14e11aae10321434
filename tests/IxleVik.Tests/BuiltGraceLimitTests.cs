using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>In Elden Ring mode a world has only so many built Sites of Grace: the server counts them, building checks.</summary>
    [Collection("Host")]
    public class BuiltGraceLimitTests
    {
        public BuiltGraceLimitTests(BootedGame game) { }

        [Fact]
        public void BuildingAGracePastTheLimit_IsRefused()
        {
            Player p = Player.m_localPlayer;
            int limit = Plugin.GraceBuildLimit.Value;
            long craftRunes = SoulsData.CraftRunes;
            Host.Game.Run("wait 5.1");              // the server's count of graces built so far
            int built = BuiltGraceLimit.Count();
            Plugin.EldenRingMode.Value = true;
            // Setting the limit one above the count lets exactly one more grace be built, so the
            // second press is refused.
            Plugin.GraceBuildLimit.Value = built + 1;
            SiteOfGrace.UpdateBuildable();
            Piece grace = ZNetScene.instance.GetPrefab(SiteOfGrace.PrefabName).GetComponent<Piece>();
            // Twice the cost is given so that the refused build fails on the limit, not on missing
            // materials.
            foreach (Piece.Requirement r in grace.m_resources) p.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount * 2);
            ItemDrop.ItemData hammer = Play.Equip("Hammer");
            Play.LookDown(0f);
            // Built graces (the world's own ones come with Elden Ring mode, and go with it).
            SiteOfGrace[] Built() => Object.FindObjectsOfType<SiteOfGrace>().Where(g => Utils.GetPrefabName(g.gameObject) == SiteOfGrace.PrefabName).ToArray();
            var before = Built();
            try
            {
                Play.Pick(grace.m_name);
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.04");
                // Only graces absent before the press count as built by it.
                Assert.Single(Built().Except(before));
                Host.Game.Run("wait 6.1");          // the server's count
                Assert.Equal(built + 1, BuiltGraceLimit.Count());
                // The message is singular only for a limit of 1. For example, 2 already built
                // gives "Only 3 Sites of Grace...".
                Assert.Contains(built == 0 ? "Only 1 Site of Grace can be built in this world" : "Only " + (built + 1) + " Sites of Grace can be built in this world",
                    Play.Shown("press Mouse0", "wait 0.04"));
                // The refused press leaves the one new grace as the only addition.
                Assert.Single(Built().Except(before));
            }
            finally
            {
                foreach (SiteOfGrace g in Built().Except(before)) ZNetScene.instance.Destroy(g.gameObject);
                Play.Drop(hammer);
                foreach (Piece.Requirement r in grace.m_resources) p.GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, p.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name));
                SoulsData.SpendCraftRunes(SoulsData.CraftRunes - craftRunes);     // building earned some
                Plugin.GraceBuildLimit.Value = limit;
                Plugin.EldenRingMode.Value = false;
                SiteOfGrace.UpdateBuildable();
                // Cleanup runs in this order: the limit and mode are restored before the buildable
                // state is refreshed, and the count is waited for again so the next test reads a
                // settled value.
                SoulsData.ForgetGraces();
                Host.Game.Run("wait 5.1");          // counted again
            }
        }
    }
}
