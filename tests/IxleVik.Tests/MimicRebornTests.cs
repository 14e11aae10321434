using System.Linq;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The mimic and the Death Blight rebirth in the booted game.</summary>
    [Collection("Host")]
    public class MimicRebornTests
    {
        public MimicRebornTests(BootedGame game) { }

        /// <summary>rs_mimic calls a spectral copy of the player with the player's health, gone when its time is up.</summary>
        [Fact]
        public void RsMimic_SummonsASpectralCopyThatEndsWithItsTime()
        {
            // devcommands is a toggle: it is run here only if cheats were off, and again in
            // finally to restore that state.
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            try
            {
                var owner = Player.m_localPlayer;
                Host.Game.Run("rs_mimic 1");
                Assert.Equal("Mimic summoned.", Play.LastLine);
                // Single fails if a spectral player left by another test is still around.
                Player mimic = Player.GetAllPlayers().Single(p => p.GetComponent<Spectral>() != null);
                Assert.True(CaldeNia.Fighters.Is(mimic));
                Assert.Equal(owner.GetPlayerName(), mimic.GetPlayerName());
                Assert.Equal(owner.GetMaxHealth(), mimic.GetMaxHealth());
                Assert.True(UnityEngine.Vector3.Distance(owner.transform.position, mimic.transform.position) < 3f);
                // The wait is longer than the 1 given to rs_mimic, so the copy must be gone by its
                // end.
                Host.Game.Run("wait 1.5");
                // Unity's == on a destroyed object is true, so this checks that the copy was
                // destroyed.
                Assert.True(mimic == null);
                Assert.DoesNotContain(Player.GetAllPlayers(), p => p.GetComponent<Spectral>() != null);
            }
            finally
            {
                if (!cheats) Host.Game.Run("devcommands");
            }
        }

        /// <summary>
        /// A monster the player's Death Blight marked rises again when it dies: tamed, spectral, at the player's heel. A mark
        /// that runs out leaves the monster's meter empty, so the next hit doesn't mark it again.
        /// </summary>
        [Fact]
        public void DeathBlightMarkedMonster_RisesTamedToFollowThePlayer()
        {
            var p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            // High health keeps the monster alive through the swings that build up the mark.
            greydwarf.SetMaxHealth(1000f);
            greydwarf.SetHealth(1000f);
            ItemDrop.ItemData club = Play.Equip("Club");
            Inventory bag = p.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("RS_Grease_Blight"), 1);
            p.UseItem(bag, bag.GetAllItems().Single(i => i.m_dropPrefab.name == "RS_Grease_Blight"), true);
            Character reborn = null;
            // Stamina is refilled before each swing so none fails for lack of it; 0.8 s lets the
            // swing land.
            void Swing() { p.AddStamina(100f); Host.Game.Run("press Mouse0"); Host.Game.Run("wait 0.8"); }
            try
            {
                // At most 20 swings, stopping as soon as the mark takes hold.
                for (int i = 0; i < 20 && !StatusEffects.IsMarked(greydwarf); i++) Swing();
                Assert.True(StatusEffects.IsMarked(greydwarf));
                p.SetHealth(p.GetMaxHealth());
                // Waits out the full mark so it expires on its own.
                Host.Game.Run("wait " + StatusBuildup.BlightMarkSeconds.Value);
                Assert.False(StatusEffects.IsMarked(greydwarf));
                float health = greydwarf.GetHealth();
                // Right after an expired mark, a hit must still deal damage yet not mark again,
                // since the meter was left empty.
                Swing();
                Assert.True(greydwarf.GetHealth() < health);
                Assert.False(StatusEffects.IsMarked(greydwarf));
                for (int i = 0; i < 20 && !StatusEffects.IsMarked(greydwarf); i++) Swing();
                Assert.True(StatusEffects.IsMarked(greydwarf));
                // At 1 health the next swing kills while the mark is on.
                greydwarf.SetHealth(1f);
                p.AddStamina(100f);
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.8");
                Assert.True(greydwarf == null || greydwarf.IsDead());
                // Gives the rebirth time to happen before it is looked for.
                Host.Game.Run("wait 1");
                reborn = Character.GetAllCharacters().Single(c => c.GetComponent<Spectral>() != null && c.name.StartsWith("Greydwarf"));
                Assert.True(reborn.IsTamed());
                Assert.Same(p.gameObject, ((MonsterAI)reborn.GetBaseAI()).GetFollowTarget());
            }
            finally
            {
                // reborn stays null if the test failed before the monster rose.
                p.GetSEMan().RemoveStatusEffect(Greases.All.Single(d => d.Key == "Blight").Se.NameHash(), true);
                Play.Drop(club);
                Play.Remove(greydwarf);
                Play.Remove(reborn);
                p.SetHealth(p.GetMaxHealth());
            }
        }
    }
}
