using System.IO;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Respawning dungeons: the server fills a dungeon again after its days, and a player inside then hears it.</summary>
    [Collection("Host")]
    public class DungeonRespawnTests
    {
        public DungeonRespawnTests(BootedGame game) { }

        [Fact]
        public void AfterItsDays_ADungeonFillsAgain_AndAPlayerInsideIsTold()
        {
            Player p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            double time = ZNet.instance.GetTimeSeconds();
            // A crypt as the generator leaves it: one room (its prefab holds a Greydwarf) placed far above the world.
            var prefabs = new GameObject("test rooms");
            prefabs.SetActive(false);
            var room = new GameObject("TestCryptRoom");
            room.transform.SetParent(prefabs.transform, false);
            room.AddComponent<Room>();
            GameObject inhabitant = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), room.transform);
            inhabitant.transform.localPosition = new Vector3(0f, 0f, 2f);
            DungeonDB.instance.AddRoom(new DungeonDB.RoomData { m_prefab = new SoftReference<GameObject>(room) });
            var crypt = new GameObject("TestSunkenCrypt");
            crypt.AddComponent<ZNetView>();
            crypt.AddComponent<DungeonGenerator>();
            var rooms = new MemoryStream();
            using (var w = new BinaryWriter(rooms))
            {
                w.Write(1);
                w.Write("TestCryptRoom".GetStableHashCode());
                foreach (float f in new[] { 0f, 5000f, 0f, 0f, 0f, 0f }) w.Write(f);
            }
            crypt.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_roomData, rooms.ToArray());
            Character Inside() => Character.GetAllCharacters().SingleOrDefault(c => !c.IsPlayer() && c.transform.position.y > 4000f);
            var enabled = (BepInEx.Configuration.ConfigEntry<bool>)Plugin.Instance.Config["Dungeons", "Respawning dungeons"];
            int days = (int)Plugin.Instance.Config["Dungeons", "Days between respawns"].BoxedValue;
            enabled.Value = true;
            try
            {
                Host.Game.Run("wait 6.1");      // its clock starts
                Assert.Null(Inside());
                ZNet.instance.SetNetTime(time + days * EnvMan.instance.m_dayLengthSec);
                Host.Game.Run("wait 3.1");
                Character greydwarf = Inside();
                Assert.NotNull(greydwarf);
                Assert.Equal(new Vector3(0f, 5000f, 2f), greydwarf.transform.position);
                Object.Destroy(greydwarf.gameObject);
                p.transform.position = new Vector3(0f, 5000f, -5f);
                Assert.Contains("The Sunken Crypt stirs again.", Play.Shown("wait 3.1"));
            }
            finally
            {
                enabled.Value = false;
                Object.Destroy(crypt);
                Object.Destroy(prefabs);
                if (Inside() != null) Object.Destroy(Inside().gameObject);
                ZNet.instance.SetNetTime(time);
                p.transform.position = stood;
                Host.Game.Run("wait 0.1");
            }
        }
    }
}
