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
            var spear = ObjectDB.instance.GetItemPrefab("SpearFlint").GetComponent<ItemDrop>().m_itemData.Clone();
            var at = new Vector3(500f, 30f, 500f);
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), at, Quaternion.identity).GetComponent<Character>();
            var shot = new GameObject("spear_projectile").AddComponent<Projectile>();
            shot.transform.position = boar.GetCenterPoint() - Vector3.forward * 3f;
            shot.m_rayRadius = 0.2f;
            var hit = new HitData();
            hit.m_damage.m_pierce = 1f;
            shot.Setup(p, Vector3.forward * 20f, 0f, hit, spear, null);
            ItemDrop dropped = null;
            try
            {
                Host.Game.Run("wait 0.5");
                var landed = Array.Find(UnityEngine.Object.FindObjectsOfType<ItemDrop>(),
                    d => Utils.GetPrefabName(d.gameObject) == "SpearFlint" && Vector3.Distance(d.transform.position, at) < 3f);
                Assert.NotNull(landed);
                Assert.Equal(p.GetPlayerID(), landed.GetComponent<ZNetView>().GetZDO().GetLong("RS_ThrownBy", 0L));
                Assert.True(landed.m_autoPickup);                   // the thrower picks it up again
                UnityEngine.Object.Destroy(landed.gameObject);

                dropped = ItemDrop.DropItem(spear, 1, at, Quaternion.identity);
                Assert.Equal(0L, dropped.GetComponent<ZNetView>().GetZDO().GetLong("RS_ThrownBy", 0L));
            }
            finally
            {
                if (dropped != null) UnityEngine.Object.Destroy(dropped.gameObject);
                if (boar != null) UnityEngine.Object.Destroy(boar.gameObject);
            }
        }
    }
}
