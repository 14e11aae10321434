using System;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Thrown spears in the booted game: the spear left where it hit carries its thrower.</summary>
    [Collection("Host")]
    public class ThrownSpearsTests
    {
        public ThrownSpearsTests(BootedGame game) { }

        [Fact]
        public void SpearThrownAtABoar_LandsTaggedWithTheThrower_ADroppedOneIsNot()
        {
            var p = Player.m_localPlayer;
            ItemDrop.ItemData spear = Play.Equip("SpearFlint");
            Character boar = Play.Spawn("Boar");
            boar.transform.position = p.transform.position + p.transform.forward * 4f;     // where the spear lands is out of the pickup range
            ItemDrop dropped = null;
            try
            {
                p.AddStamina(p.GetMaxStamina());
                Host.Game.Run("press Mouse2");                      // the spear's secondary attack throws it
                Host.Game.Run("wait 1");
                Assert.False(p.GetInventory().ContainsItem(spear));
                var landed = Array.Find(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => Utils.GetPrefabName(d.gameObject) == "SpearFlint");
                Assert.NotNull(landed);
                Assert.Equal(p.GetPlayerID(), landed.GetComponent<ZNetView>().GetZDO().GetLong("RS_ThrownBy", 0L));
                Assert.True(landed.m_autoPickup);                   // the thrower picks it up again
                UnityEngine.Object.Destroy(landed.gameObject);

                dropped = ItemDrop.DropItem(spear, 1, boar.transform.position, Quaternion.identity);
                Assert.Equal(0L, dropped.GetComponent<ZNetView>().GetZDO().GetLong("RS_ThrownBy", 0L));
            }
            finally
            {
                if (dropped != null) UnityEngine.Object.Destroy(dropped.gameObject);
                if (p.GetInventory().ContainsItem(spear)) Play.Drop(spear);
                Play.Remove(boar);
            }
        }
    }
}
