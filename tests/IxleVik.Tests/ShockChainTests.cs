using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The player hitting with a greased club until the grease's ailment bursts on the foe.</summary>
    internal static class Greased
    {
        public static void HitUntilProc(string grease, Character foe, Func<bool> burst)
        {
            Player p = Player.m_localPlayer;
            Inventory bag = p.GetInventory();
            ItemDrop.ItemData club = Play.Equip("Club");
            bag.AddItem(ObjectDB.instance.GetItemPrefab("RS_Grease_" + grease), 1);
            p.UseItem(bag, bag.GetAllItems().Single(i => i.m_dropPrefab.name == "RS_Grease_" + grease), true);
            try
            {
                for (int i = 0; i < 30 && !burst(); i++)
                {
                    foe.SetHealth(foe.GetMaxHealth());
                    p.AddStamina(100f);
                    Host.Game.Run("press Mouse0");
                    Host.Game.Run("wait 0.5");
                }
            }
            finally
            {
                p.GetSEMan().RemoveStatusEffect(Greases.All.Single(d => d.Key == grease).Se.NameHash(), true);
                Play.Drop(club);
            }
        }
    }

    /// <summary>Shock's chain in the booted game.</summary>
    [Collection("Host")]
    public class ShockChainTests
    {
        public ShockChainTests(BootedGame game) { }

        /// <summary>Shock bursting on a foe jumps to the foe beside it and strikes it for 5% of its max health.</summary>
        [Fact]
        public void ShockBurst_JumpsToTheNextFoeForAShareOfItsHealth()
        {
            Character first = Play.Spawn("Skeleton");
            Character next = Play.Spawn("Skeleton");
            next.transform.position = first.transform.position + Vector3.ProjectOnPlane(Player.m_localPlayer.transform.forward, Vector3.up).normalized * 3f;
            try
            {
                Greased.HitUntilProc("Shock", first, () => next.GetHealth() < next.GetMaxHealth());
                // The world's difficulty scales the strike, as any of the player's hits.
                float scale = Game.m_playerDamageRate * Game.instance.GetDifficultyDamageScaleEnemy(next.transform.position);
                Assert.Equal(next.GetMaxHealth() * (1f - StatusBuildup.ShockChainPercent.Value / 100f * scale), next.GetHealth(), 2);
            }
            finally
            {
                Play.Remove(first);
                Play.Remove(next);
            }
        }
    }
}
