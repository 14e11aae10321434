using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>
    /// Talismans given and worn through the console in the booted game: what each caller works out
    /// changes as the talisman's text says.
    /// </summary>
    [Collection("Host")]
    public class TalismanTests
    {
        public TalismanTests(BootedGame game) { }

        /// <summary>
        /// Runs the job with devcommands on (rs_talisman and spawn are cheats); afterwards the
        /// talismans are taken off and the cheats, if they were off, go off again.
        /// </summary>
        private static void Cheating(Action job)
        {
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            try { job(); }
            finally
            {
                Host.Game.Run("rs_talisman unequip all");
                if (!cheats) Host.Game.Run("devcommands");
            }
        }

        /// <summary>A Greydwarf spawned for the job, and gone after it.</summary>
        private static void WithGreydwarf(Action<Character> job) => Cheating(() =>
        {
            var before = new HashSet<Character>(Character.GetAllCharacters());
            Host.Game.Run("spawn Greydwarf");
            var greydwarf = Character.GetAllCharacters().First(c => !before.Contains(c));
            try { job(greydwarf); }
            finally { UnityEngine.Object.Destroy(greydwarf.gameObject); }
        });

        /// <summary>
        /// A skeleton 1.5 m in front for the job: it has no mind (it neither moves nor strikes), 1000 health and a
        /// body that arrows strike; gone after it.
        /// </summary>
        private static void WithSkeleton(Action<Character> job) => Cheating(() =>
        {
            var skeleton = Play.Spawn("Skeleton");
            skeleton.gameObject.AddComponent<CapsuleCollider>();
            skeleton.SetMaxHealth(1000f);
            skeleton.SetHealth(1000f);
            try { job(skeleton); }
            finally { Play.Remove(skeleton); }
        });

        /// <summary>
        /// The health the player's blow took from the creature, dealt with no skill in the weapon (so the skill adds
        /// no random share); the skill is back as it was after.
        /// </summary>
        private static float Blow(Character target, Skills.SkillType skill, Action blow)
        {
            var p = Player.m_localPlayer;
            var skills = p.GetSkills();
            float level = skills.GetSkillLevel(skill), health = target.GetHealth();
            skills.CheatResetSkill(skill.ToString());
            p.AddStamina(p.GetMaxStamina());
            try { blow(); }
            finally { skills.CheatResetSkill(skill.ToString()); skills.CheatRaiseSkill(skill.ToString(), level, false); }
            return health - target.GetHealth();
        }

        /// <summary>
        /// The seal in hand and a skeleton with 1000 health locked on for the job, the eitr staying as the job leaves it (no
        /// regeneration); after it, the skeleton is gone and the look, eitr and stamina are back as they were.
        /// </summary>
        private static void WithSeal(Action<Character> job)
        {
            var p = Player.m_localPlayer;
            var seal = Play.Equip(SacredSeals.WoodenCross);
            var skeleton = Play.Spawn("Skeleton");
            float regen = p.m_eiterRegen, eitr = p.GetEitr(), pitch = HarmonyLib.Traverse.Create(p).Field<float>("m_lookPitch").Value;
            Quaternion facing = p.transform.rotation;
            p.m_eiterRegen = 0f;
            try
            {
                skeleton.SetMaxHealth(1000f);
                skeleton.SetHealth(1000f);
                Host.Game.Run("press Q");               // lock on
                Assert.Same(skeleton, LockOn.Target);
                Cheating(() => job(skeleton));
            }
            finally
            {
                p.m_eiterRegen = regen;
                LockOn.Target = null;
                p.transform.rotation = facing;          // the lock turned the player and the look to the skeleton
                Play.LookDown(pitch);
                Play.Remove(skeleton);
                Play.Drop(seal);
                p.UseEitr(p.GetMaxEitr());
                p.AddEitr(eitr);
                p.AddStamina(p.GetMaxStamina());
            }
        }

        /// <summary>A cast with the attack key, waited out past its strike.</summary>
        private static void Cast()
        {
            Host.Game.Run("press Mouse0");
            Host.Game.Run("wait 1");
        }

        private static void Wear(string talisman)
        {
            Host.Game.Run("rs_talisman give " + talisman);
            Host.Game.Run("rs_talisman equip 1 " + talisman);
            Assert.True(Talismans.Has("RS_Tal_" + talisman));
        }

        [Fact]
        public void TurnipSeed_SneakingDrainsThirtyPercentLessStamina()
        {
            var p = Player.m_localPlayer;
            float Sneak()
            {
                p.AddStamina(p.GetMaxStamina());        // full: no regen comes in before the drain starts
                Host.Game.Run("press LeftControl");     // crouch: sneaking drains stamina every frame
                float before = p.GetStamina();
                Host.Game.Run("wait 1");
                float drained = before - p.GetStamina();
                Host.Game.Run("press LeftControl");
                return drained;
            }
            Cheating(() =>
            {
                float bare = Sneak();
                Wear("TurnipSeed");
                Assert.True(bare > 1f);
                Assert.Equal(bare * 0.7f, Sneak(), 3);
            });
        }

        [Fact]
        public void SeekerBrood_AFadingSummonStaggersAnEnemyBesideIt_OncePerSixSeconds()
        {
            var p = Player.m_localPlayer;
            WithGreydwarf(greydwarf =>
            {
                // The mimic rises 1.5 m behind the player and bursts where it fades.
                bool Burst()
                {
                    greydwarf.transform.position = p.transform.position - p.transform.forward * 1.5f;
                    Host.Game.Run("rs_mimic 0.2");
                    Host.Game.Run("wait 0.4");
                    bool staggered = greydwarf.IsStaggering();
                    Host.Game.Run("wait 1.2");          // the stagger is over
                    return staggered;
                }
                Assert.False(Burst());
                Wear("SeekerBrood");
                Assert.True(Burst());
                Assert.False(Burst());                  // the shared talisman stagger limit: 6 s
                Host.Game.Run("wait 3.5");
                Assert.True(Burst());
            });
        }

        [Fact]
        public void Magecap_ASealReachesAnEnemyTwentyPercentFurther()
        {
            var p = Player.m_localPlayer;
            var inventory = p.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab(SacredSeals.WoodenCross), 1);
            var seal = inventory.GetAllItems().Last();
            p.EquipItem(seal);
            try
            {
                WithGreydwarf(greydwarf =>
                {
                    Host.Game.Run("press Q");          // lock on
                    Assert.Equal(greydwarf, LockOn.Target);
                    // A cast at the locked enemy 22 m away: beyond the seal's 20 m, within 24 m.
                    bool Cast()
                    {
                        Host.Game.Run("wait 1");        // eitr for the cast
                        float health = greydwarf.GetHealth();
                        greydwarf.transform.position = p.transform.position + p.transform.forward * 22f;
                        // The game's attack, as the attack button starts it.
                        p.StartAttack(null, false);
                        Host.Game.Run("wait 1");
                        return greydwarf.GetHealth() < health;
                    }
                    Assert.False(Cast());
                    Wear("Magecap");
                    Assert.True(Cast());
                });
            }
            finally
            {
                p.UnequipItem(seal);
                inventory.RemoveItem(seal);
            }
        }

        [Fact]
        public void HildirsStitch_BelowAQuarterHealth_ARollStaysInvincibleSixFramesLonger()
        {
            var p = Player.m_localPlayer;
            // A roll forward in the engine (the dodge key with the move key held): how long the game sees the player
            // dodge-invincible, looked at every 0.02 s.
            float Roll()
            {
                float invincible = 0f;
                HostLoop.SetKey(KeyCode.W, true);
                HostLoop.Press(KeyCode.LeftAlt);
                for (int i = 0; i < 50; i++) { Host.Game.Run("wait 0.02"); if (p.IsDodgeInvincible()) invincible += 0.02f; }
                HostLoop.SetKey(KeyCode.W, false);
                Host.Game.Run("wait 0.5");
                return invincible;
            }
            var sword = Play.Equip("SwordIron");
            p.SetHealth(p.GetMaxHealth() * 0.2f);
            try
            {
                MadeUpData.With(() => Cheating(() =>
                {
                    Host.Game.Run("wait 0.1");
                    Assert.True(CaldeNia.Controller.Local.Active, CaldeNia.Controller.Local.Why);
                    float bare = Roll();
                    Wear("HildirStitch");
                    float worn = Roll();
                    Assert.True(bare > 0.2f, bare.ToString());
                    Assert.InRange(worn - bare, 0.15f, 0.25f);     // 6 frames at 30 a second
                }));
            }
            finally
            {
                HostLoop.SetKey(KeyCode.W, false);
                Play.Drop(sword);
                p.SetHealth(p.GetMaxHealth());
            }
        }

        /// <summary>Damage dealt: a mace's fully charged heavy deals 15% more with the Troll Knuckle worn.</summary>
        [Fact]
        public void TrollKnuckle_AChargedMaceHeavyDealsFifteenPercentMore()
        {
            var mace = Play.Equip("MaceIron");
            float Heavy(Character skeleton) => Blow(skeleton, Skills.SkillType.Clubs, () =>
            {
                HostLoop.SetKey(KeyCode.Mouse2, true);
                Host.Game.Run("wait 1.5");             // held to the full charge
                HostLoop.SetKey(KeyCode.Mouse2, false);
                Host.Game.Run("wait 1");
            });
            try
            {
                WithSkeleton(skeleton =>
                {
                    float bare = Heavy(skeleton);
                    Assert.True(bare > 1f);
                    Wear("TrollKnuckle");
                    Assert.Equal(bare * 1.15f, Heavy(skeleton), 2);
                });
            }
            finally
            {
                HostLoop.SetKey(KeyCode.Mouse2, false);
                Play.Drop(mace);
            }
        }

        /// <summary>Damage taken: with Petrified Tissue worn the next hit deals half, the one after it (within 20 s) all.</summary>
        [Fact]
        public void PetrifiedTissue_TheNextHitTakenDealsHalf_OnceEveryTwentySeconds()
        {
            var p = Player.m_localPlayer;
            WithSkeleton(skeleton =>
            {
                float Taken()
                {
                    p.SetHealth(p.GetMaxHealth());
                    Play.Hit(skeleton, 5f);
                    return p.GetMaxHealth() - p.GetHealth();
                }
                float bare = Taken();
                Assert.True(bare > 1f);
                Wear("PetrifiedTissue");
                Assert.Equal(bare * 0.5f, Taken(), 3);
                Assert.Equal(bare, Taken(), 3);
            });
            p.SetHealth(p.GetMaxHealth());
            Host.Game.Run("wait 1.1");                  // the stagger the hits gave passes
        }

        /// <summary>Perfect guard: a shield raised just before the blow costs its block's stamina, and none with the Stone Golem Heart worn.</summary>
        [Fact]
        public void GolemHeart_APerfectGuardWithAShieldGivesBackItsStamina()
        {
            var p = Player.m_localPlayer;
            var shield = Play.Equip("ShieldWood");
            float Guard(Character skeleton)
            {
                p.AddStamina(p.GetMaxStamina());
                HostLoop.SetKey(KeyCode.Mouse1, true);
                Host.Game.Run("wait 0.05");             // within the parry window
                float before = p.GetStamina();
                Play.Hit(skeleton, 5f, blockable: true);
                float spent = before - p.GetStamina();
                HostLoop.SetKey(KeyCode.Mouse1, false);
                Host.Game.Run("wait 0.1");
                return spent;
            }
            try
            {
                WithSkeleton(skeleton =>
                {
                    Assert.True(Guard(skeleton) > 1f);
                    Wear("GolemHeart");
                    Assert.Equal(0f, Guard(skeleton), 3);
                });
            }
            finally
            {
                HostLoop.SetKey(KeyCode.Mouse1, false);
                Play.Drop(shield);
                p.SetHealth(p.GetMaxHealth());
            }
        }

        /// <summary>Kill: the swing that kills a skeleton leaves the stamina it cost spent, and with Moder's Exultation worn refills it.</summary>
        [Fact]
        public void ModersExultation_AKillRefillsTheStamina()
        {
            var p = Player.m_localPlayer;
            var sword = Play.Equip("SwordIron");
            long runes = SoulsData.Runes, craftRunes = SoulsData.CraftRunes;
            float Kill()
            {
                var skeleton = Play.Spawn("Skeleton");
                skeleton.SetHealth(1f);
                p.AddStamina(p.GetMaxStamina());
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 0.8");
                Assert.True(skeleton == null || skeleton.IsDead());
                return p.GetMaxStamina() - p.GetStamina();
            }
            try
            {
                Cheating(() =>
                {
                    Assert.True(Kill() > 1f);
                    Wear("ModerExultation");
                    Assert.Equal(0f, Kill(), 3);
                });
            }
            finally
            {
                Play.Drop(sword);
                SoulsData.SpendRunes(Math.Max(0L, SoulsData.Runes - runes));     // the skeletons' runes
                SoulsData.SpendCraftRunes(Math.Max(0L, SoulsData.CraftRunes - craftRunes));
            }
        }

        /// <summary>Projectile: an arrow shot at a staggered skeleton deals a quarter more with the Skeleton Archer's Medallion worn.</summary>
        [Fact]
        public void SkeletonArcher_AnArrowOnAStaggeredEnemyDealsAQuarterMore()
        {
            var bow = Play.Equip("Bow");
            float Shoot(Character skeleton) => Blow(skeleton, Skills.SkillType.Bows, () =>
            {
                skeleton.Stagger(Vector3.forward);
                Host.Game.Run("press Mouse0");
                Host.Game.Run("wait 1");
            });
            try
            {
                WithSkeleton(skeleton =>
                {
                    float bare = Shoot(skeleton);
                    Assert.True(bare > 1f);
                    Wear("SkeletonArcher");
                    Assert.Equal(bare * 1.25f, Shoot(skeleton), 2);
                });
            }
            finally { Play.Drop(bow); }
        }

        /// <summary>
        /// Projectile: a crossbow bolt strikes a boss whose middle stands higher than a man's (Eikthyr's body is as wide), and
        /// deals 15% more from within 5 m with the Dvergr Extractor Charm worn; no shot, hit or missed, leaves its object
        /// behind the networked scene's back.
        /// </summary>
        [Fact]
        public void DvergrExtractor_ABoltAtABossWithinFiveMetresDealsFifteenPercentMore()
        {
            var p = Player.m_localPlayer;
            var crossbow = Play.Equip("CrossbowArbalest");
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BoltBone"), 3);
            string said = "";
            float Shoot(Character boss) => Blow(boss, Skills.SkillType.Crossbows, () => said += Play.Shown("wait 3.5", "press Mouse0", "wait 1"));
            try
            {
                Cheating(() =>
                {
                    var eikthyr = Play.Spawn("Eikthyr");
                    try
                    {
                        float bare = Shoot(eikthyr);
                        Assert.True(bare > 1f);
                        Wear("DvergrExtractor");
                        Assert.Equal(bare * 1.15f, Shoot(eikthyr), 2);
                    }
                    finally { Play.Remove(eikthyr); }
                    said += Play.Shown("wait 3.5", "press Mouse0", "wait 5");     // at nobody, to the end of its flight
                });
                Assert.Equal(0, p.GetInventory().CountItems("$item_bolt_bone"));
                Assert.DoesNotContain("Removed a destroyed networked object", said);
            }
            finally
            {
                Play.Drop(crossbow);
                p.GetInventory().RemoveItem("$item_bolt_bone", 3);
            }
        }

        /// <summary>Gjall Heart worn: a cast the eitr pays for takes no stamina as well.</summary>
        [Fact]
        public void GjallHeart_ACastPaidWithEitrLeavesTheStamina() => WithSeal(skeleton =>
        {
            var p = Player.m_localPlayer;
            Wear("GjallHeart");
            p.UseEitr(p.GetMaxEitr());
            p.AddEitr(1.5f * SacredSeals.StrikeEitr);   // enough for this cast, not for one more
            p.AddStamina(p.GetMaxStamina());
            Cast();
            Assert.Equal(0.5f * SacredSeals.StrikeEitr, p.GetEitr(), 3);
            Assert.Equal(p.GetMaxStamina(), p.GetStamina(), 3);
        });

        /// <summary>Gjall Heart worn: with the eitr empty the seal still strikes, its cost taken from the stamina.</summary>
        [Fact]
        public void GjallHeart_WithTheEitrEmpty_ACastTakesItsCostFromTheStamina() => WithSeal(skeleton =>
        {
            var p = Player.m_localPlayer;
            Wear("GjallHeart");
            p.UseEitr(p.GetMaxEitr());
            p.AddStamina(p.GetMaxStamina());
            float health = skeleton.GetHealth();
            Cast();
            Assert.True(skeleton.GetHealth() < health);
            Assert.Equal(p.GetMaxStamina() - SacredSeals.StrikeEitr, p.GetStamina(), 3);
        });

        /// <summary>Surtling Ember put on after two casts without it: the first cast with it deals 5% more, as a first cast does.</summary>
        [Fact]
        public void SurtlingEmber_CastsMadeWithoutItAddNothing() => WithSeal(skeleton =>
        {
            var p = Player.m_localPlayer;
            float Strike() => Blow(skeleton, p.GetCurrentWeapon().m_shared.m_skillType, () => { p.AddEitr(p.GetMaxEitr()); Cast(); });
            float bare = Strike();
            Assert.True(bare > 1f);
            Strike();
            Wear("SurtlingEmber");
            Assert.Equal(bare * 1.05f, Strike(), 2);
        });
    }
}
