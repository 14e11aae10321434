using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Weapon greases: used from the bag, a grease coats the held weapon, and its hits build the grease's ailment.</summary>
    [Collection("Host")]
    public class GreasesTests
    {
        public GreasesTests(BootedGame game) { }

        [Fact]
        public void FreezingGrease_CoatsTheHeldWeapon_AndEachHitBuildsTwentyFrost()
        {
            Player p = Player.m_localPlayer;
            Inventory bag = p.GetInventory();
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Host.Game.Run("spawn Boar");
            Character boar = Character.GetAllCharacters().Last(c => c.name.StartsWith("Boar"));
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            ItemDrop.ItemData club = bag.GetAllItems().Last(i => i.m_shared.m_name == "$item_club");
            try
            {
                bag.AddItem(ObjectDB.instance.GetItemPrefab("RS_Grease_Frost"), 1);
                ItemDrop.ItemData grease = bag.GetAllItems().Single(i => i.m_dropPrefab.name == "RS_Grease_Frost");
                // With no weapon held, the grease must refuse and put no coat on.
                Assert.Contains("[Center] Hold a weapon to coat it.", Play.Shown(() => p.UseItem(bag, grease, true)));
                Assert.Null(Greases.Coat(p));

                p.EquipItem(club);
                p.UseItem(bag, grease, true);
                Host.Game.Run("wait 0.1");
                Assert.Equal("Frost", Greases.Coat(p)?.Key);
                // A successful coat uses up the grease.
                Assert.DoesNotContain(grease, bag.GetAllItems());

                var hit = new HitData { m_point = boar.transform.position };
                hit.m_damage.m_blunt = 1f;
                hit.SetAttacker(p);
                boar.Damage(hit);
                // One 1-point blunt hit from the player must add exactly one hit's buildup to the
                // boar's frost meter.
                Assert.Equal(Greases.BuildupPerHit, StatusBuildup.Meters[boar].Value[(int)StatusType.Frost]);
            }
            finally
            {
                // Strips the coat so the next test's weapon is uncoated.
                p.GetSEMan().RemoveStatusEffect(Greases.All.Single(d => d.Key == "Frost").Se.NameHash(), true);
                p.UnequipItem(club);
                bag.RemoveItem(club);
                ZNetScene.instance.Destroy(boar.gameObject);
                if (!cheats) Host.Game.Run("devcommands");
            }
        }
    }
}
