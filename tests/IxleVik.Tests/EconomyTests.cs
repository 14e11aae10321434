using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The rune economy in the booted game: kills pay runes, death drops them, attributes raise the vitals.</summary>
    [Collection("Host")]
    public class EconomyTests
    {
        public EconomyTests(BootedGame game) { }

        [Fact]
        public void KillingACreature_PaysItsHealthInRunes()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            long before = SoulsData.Runes;
            try
            {
                for (int i = 0; i < 20 && !greydwarf.IsDead(); i++) { p.AddStamina(100f); Host.Game.Run("press Mouse0"); Host.Game.Run("wait 0.8"); }
                Assert.True(greydwarf.IsDead(), greydwarf.GetHealth() + " " + greydwarf.transform.position + " " + p.transform.position + " " + p.transform.forward + " " + sword.m_durability);
                Assert.Equal(Mathf.RoundToInt(40f * Plugin.RunesPerHealth.Value * Plugin.BiomeRuneMult[Heightmap.Biome.Meadows].Value), SoulsData.Runes - before);
            }
            finally
            {
                SoulsData.SpendRunes(SoulsData.Runes - before);
                p.SetHealth(p.GetMaxHealth());
                Play.Drop(sword);
                if (greydwarf) Play.Remove(greydwarf);
            }
        }

        [Fact]
        public void Death_DropsTheRunesWhereThePlayerFell_AndTheyComeBackThere()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            long before = SoulsData.Runes;
            SoulsData.AddRunes(100);
            try
            {
                Play.Hit(greydwarf, 100000f);
                Assert.True(p.IsDead());
                Assert.Equal(0L, SoulsData.Runes);
                Assert.True(SoulsData.TryGetLost(out Vector3 at, out long lost, out _));
                Assert.Equal(before + 100, lost);
                Assert.Equal(p.transform.position, at);
                global::Game.instance.RequestRespawn(0f, true);     // back at the start, where it fell
                Assert.Contains("Recovered " + (before + 100) + " runes", Play.Shown("wait 0.1"));
                Assert.NotSame(p, Player.m_localPlayer);
                Assert.Equal(before + 100, SoulsData.Runes);
            }
            finally
            {
                if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { global::Game.instance.RequestRespawn(0f, true); Host.Game.Run("wait 0.1"); }
                SoulsData.SpendRunes(SoulsData.Runes - before);
                Play.Remove(greydwarf);
            }
        }

        [Fact]
        public void Attributes_RaiseTheVitals()
        {
            Player p = Player.m_localPlayer;
            int[] stats = (int[])SoulsData.StatValues.Clone();
            float health = p.GetMaxHealth(), stamina = p.GetMaxStamina();
            int[] more = (int[])stats.Clone();
            more[0] = System.Math.Max(more[0], Stats.Base) + 10;      // Vigor
            more[2] = System.Math.Max(more[2], Stats.Base) + 10;      // Endurance
            try
            {
                SoulsData.SetStats(more);
                Host.Game.Run("wait 0.04");
                Assert.Equal(health + 10 * 3f, p.GetMaxHealth(), 2);      // 3 health a Vigor point above 10
                Assert.True(p.GetMaxStamina() > stamina);
            }
            finally
            {
                SoulsData.SetStats(stats);
                Host.Game.Run("wait 0.04");
                p.SetHealth(p.GetMaxHealth());
            }
            Assert.Equal(health, p.GetMaxHealth(), 2);
        }

        [Fact]
        public void WeaponTooltip_ShowsItsScalingDamageAndRequirement()
        {
            ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
            string tip = ItemDrop.ItemData.GetTooltip(sword, 1, false, 0f);
            Assert.Contains("Scaling</color>", tip);
            Assert.Contains("With your stats", tip);
            Assert.Contains("Slash <b>", tip);
            Assert.Contains("Requires</color>", tip);
            Assert.DoesNotContain("Scaling", ItemDrop.ItemData.GetTooltip(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData, 1, false, 0f));
        }

        [Fact]
        public void InEldenRingMode_DeathRespawnsAtTheGraceLastRestedAt_UntilABedIsSet()
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Player p = Player.m_localPlayer;
            Vector3 stood = p.transform.position;
            Plugin.EldenRingMode.Value = true;
            Host.Game.Run("spawn RS_SiteOfGraceWorld");
            SiteOfGrace grace = Object.FindObjectsOfType<SiteOfGrace>().OrderBy(g => Vector3.Distance(g.transform.position, stood)).First();
            Character greydwarf = null;
            try
            {
                Host.Game.Run("press E");               // found
                Host.Game.Run("wait 0.1");
                Host.Game.Run("press E");               // rested: the respawn point
                LevelScreen.Close();
                GraceRest.End();
                Assert.True(SoulsData.TryGetGrace(out Vector3 spawn));
                Assert.Equal(grace.SpawnPoint, spawn);
                greydwarf = Play.Spawn("Greydwarf");
                Play.Hit(greydwarf, 100000f);
                Assert.True(p.IsDead());
                Host.Game.Run("wait 10.5");
                Assert.NotSame(p, Player.m_localPlayer);
                Assert.Equal(grace.SpawnPoint, Player.m_localPlayer.transform.position);
                Assert.Equal(Flask.MaxCharges, Flask.Left);             // refilled on arrival
                global::Game.instance.GetPlayerProfile().SetCustomSpawnPoint(stood);    // slept in a bed
                Assert.False(SoulsData.TryGetGrace(out _));
            }
            finally
            {
                if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { global::Game.instance.RequestRespawn(0f, true); Host.Game.Run("wait 0.1"); }
                global::Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
                if (greydwarf != null) Play.Remove(greydwarf);
                LevelScreen.Close();
                GraceRest.End();
                Object.Destroy(grace.gameObject);
                SoulsData.ForgetGraces();
                SoulsData.ClearGrace();
                Plugin.EldenRingMode.Value = false;
                Player.m_localPlayer.transform.position = stood;
                Player.m_localPlayer.SetHealth(Player.m_localPlayer.GetMaxHealth());
                if (!cheats) Host.Game.Run("devcommands");
                Host.Game.Run("wait 2.1");              // the world's graces go with Elden Ring mode
            }
        }

        [Fact]
        public void Dexterity_QuickensTheSwingsOfWeaponsThatScaleWithIt()
        {
            Player p = Player.m_localPlayer;
            int[] stats = (int[])SoulsData.StatValues.Clone();
            ItemDrop.ItemData knife = Play.Equip("KnifeFlint");
            Animator animator = p.GetComponentInChildren<Animator>();
            float Swing()
            {
                p.AddStamina(p.GetMaxStamina());
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.1");
                Assert.True(p.InAttack());
                float speed = animator.speed;
                Host.Game.Run("wait 1");
                return speed;
            }
            try
            {
                Assert.True(Stats.ScalesWith(knife, Stat.Dexterity));
                var quick = (int[])stats.Clone();
                quick[(int)Stat.Dexterity] = 40;
                SoulsData.SetStats(quick);
                Assert.Equal(1.09f, Swing(), 3);        // 0.3% a Dexterity point above 10: 30 x 0.3% faster
                Assert.Equal(1f, animator.speed);       // back to normal after the swing
            }
            finally
            {
                SoulsData.SetStats(stats);
                Play.Drop(knife);
            }
        }
    }
}
