/*
 * Switches on the grace system and Elden Ring mode, then checks that more than ten world graces
 * appear. It checks that one of them carries the Meadows centre name, that one stands 2.5 m to the
 * right of Haldor, and that his camp's x,z are written to a per-world text file. It then checks
 * that switching the mode off removes the graces again. Both settings and the player's eitr regen
 * are restored afterwards, with a wait so the restored settings take effect.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>World graces in the booted game: the server spreads Sites of Grace over the world and beside its traders.</summary>
    [Collection("Host")]
    public class WorldGracesTests
    {
        public WorldGracesTests(BootedGame game) { }

        /// <summary>
        /// Only the world-grace prefab is counted, so other SiteOfGrace objects do not affect the
        /// counts.
        /// </summary>
        private static SiteOfGrace[] WorldGraces()
            => Array.FindAll(UnityEngine.Object.FindObjectsOfType<SiteOfGrace>(), g => Utils.GetPrefabName(g.gameObject) == IxleVik.WorldGraces.WorldPrefab);

        [Fact]
        public void EldenRingMode_SpawnsGracesAcrossTheWorldAndBesideHaldor_TurnedOffRemovesThem()
        {
            bool mode = Plugin.EldenRingMode.Value, system = Plugin.GraceSystem.Value;
            float eitrRegen = Player.m_localPlayer.m_eiterRegen;
            // Haldor's camp, where the world placed it.
            Vector3 camp = Array.Find(ZoneSystem.instance.m_locationInstances.Values.ToArray(), l => l.m_location.m_prefabName == "Vendor_BlackForest").m_position;
            // Haldor is taken to be the trader within 40 m of his camp's placed position.
            Trader haldor = Array.Find(UnityEngine.Object.FindObjectsOfType<Trader>(), t => Vector3.Distance(t.transform.position, camp) < 40f);
            try
            {
                Plugin.GraceSystem.Value = true;
                Plugin.EldenRingMode.Value = true;
                Host.Game.Run("wait 7");                 // planned at the first check, spawned once a spot's zone is loaded 4 s
                var graces = WorldGraces();
                Assert.True(graces.Length > 10);
                Assert.Contains(graces, g => IxleVik.WorldGraces.NameFor(g.transform.position) == "Meadows Grace (center)");
                var beside = haldor.transform.position + haldor.transform.right * 2.5f;
                // The match is made on x and z only, within 0.1 m, so the grace's height does not
                // matter.
                var byHaldor = Array.Find(graces, g => new Vector2(g.transform.position.x - beside.x, g.transform.position.z - beside.z).magnitude < 0.1f);
                Assert.NotNull(byHaldor);
                Assert.Equal("Grace of Haldor", IxleVik.WorldGraces.NameFor(byHaldor.transform.position));
                string saved = Path.Combine(BepInEx.Paths.ConfigPath, "IxleVik.Graces", ZNet.instance.GetWorldUID() + ".txt");
                // The camp's x and z are joined by a comma, each in float's default text form.
                Assert.Contains(camp.x + "," + camp.z, File.ReadAllText(saved));

                Plugin.EldenRingMode.Value = false;
                // The removal needs this much time before no world grace is left.
                Host.Game.Run("wait 2.5");
                Assert.Empty(WorldGraces());
            }
            finally
            {
                Plugin.EldenRingMode.Value = mode;
                Plugin.GraceSystem.Value = system;
                Host.Game.Run("wait 2.5");
                Player.m_localPlayer.m_eiterRegen = eitrRegen;     // the flasks stopped it, until the world is loaded again
            }
        }
    }
}
