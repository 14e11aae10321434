using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using AttackKind = CaldeNia.Sim.AttackKind;
using StateKind = CaldeNia.Sim.StateKind;

namespace IxleVik
{
    /// <summary>
    /// What the worn talismans do. Each member is one hook that the combat, stamina, seal, status
    /// and summon code calls at its moment, or one patch on the game's own moment (a hit dealt or
    /// taken, a block, a death, a projectile, a staff's cost, a frame); it applies the talismans
    /// (<see cref="Talismans.Has"/>) whose text in <see cref="TalismanDetails"/> names that moment,
    /// with the numbers the text gives.
    /// </summary>
    public static class TalismanEffects
    {
        // Time.time stamps of the talismans that remember a moment or run on a cooldown. They
        // start far in the past so every talisman is ready on the first use.
        private static float springUpAt = -999f, crystalUsedAt = -999f, bogWitchAt = -999f;
        private static float hitTakenAt = -999f, asksvinAt = -999f, mirrorAt = -999f;
        private static float emberUntil = -999f;
        private static int emberStacks;
        private static bool lastCastFull;
        private static float lastCastEitr;
        private static float lastRollCost;
        private static bool rollRefunded = true;

        // Per creature: when a talisman last staggered it (the shared 6 s limit) and when my hit
        // last broke its stance (Morgen Heart).
        private static readonly Dictionary<int, float> staggeredAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> brokenAt = new Dictionary<int, float>();

        // By a talisman's id, or a moment's name ("roll", "guard" for a perfect guard, "kill",
        // "dodged", "attack"): when it last happened or was used, and the stacks it holds (1 for
        // one that waits armed for its next hit).
        private static readonly Dictionary<string, float> stamps = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> stacks = new Dictionary<string, int>();
        // Per talisman and creature (0 for the player's own): a run of hits, its last hit's time
        // and its length; and a mark's time (a first hit, a freeze, a hold on attacking).
        private static readonly Dictionary<(string, int), (float, int)> runs = new Dictionary<(string, int), (float, int)>();
        private static readonly Dictionary<(string, int), float> marks = new Dictionary<(string, int), float>();
        // Banked: Yggdrasil's Pact's eitr, Troll's Spite's and Moder's Wing's damage for the
        // heavy, and Yagluth's Exultation's health to win back.
        private static float pactBank, spiteBank, wingBank, yagluthBank;
        // What the frames saw: when the sprint began and was last seen, when a light attack was
        // last seen, the attack under way, whether it had come down from a jump, and the hand that
        // struck last (Hexen and Krigen).
        private static float sprintFrom = -999f, sprintSeen = -999f, lightSeen = -999f;
        private static AttackKind? seenKind;
        private static bool landed;
        private static int lastHand;
        // The hit that is a backstab, the projectile whose hit lands now, the hit the player
        // takes now, the last hit that met a guard.
        private static HitData backstab, taking, guarded;
        private static Projectile projectile;

        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = RhSafe.FieldRef<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Humanoid, float> SinceAttack = RhSafe.FieldRef<Humanoid, float>("m_timeSinceLastAttack");
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = RhSafe.FieldRef<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target = RhSafe.FieldRef<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<Projectile, Character> ShotBy = RhSafe.FieldRef<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Projectile, Vector3> ShotVel = RhSafe.FieldRef<Projectile, Vector3>("m_vel");
        private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> ShotWeapon = RhSafe.FieldRef<Projectile, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackBy = RhSafe.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = RhSafe.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly System.Reflection.MethodInfo Blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        private static readonly System.Reflection.MethodInfo LoadWeapon = AccessTools.Method(typeof(Player), "SetWeaponLoaded");
        private static readonly System.Reflection.MethodInfo StaggerDamage = AccessTools.Method(typeof(Character), "AddStaggerDamage");

        /// <summary>
        /// The talismans that raise the damage and the stance damage of the attacks their move map
        /// lists, with the weapons their text names.
        /// </summary>
        private static readonly (string id, float damage, float stance)[] ByKind =
        {
            (Talismans.GreydwarfPebble, 1.1f, 1f), (Talismans.NeckScale, 1.1f, 1f), (Talismans.EikthyrAntler, 1.15f, 1f),
            (Talismans.TrollKnuckle, 1.15f, 1f), (Talismans.HuginFeather, 1.15f, 1f), (Talismans.LeechFang, 1.12f, 1f),
            (Talismans.DraugrBlade, 1.12f, 1f), (Talismans.SeekerChitin, 1.15f, 1f), (Talismans.BlackMetalAtgeir, 1.2f, 1f),
            (Talismans.BlackMetalTwin, 1.4f, 1f), (Talismans.IronMaul, 1f, 1.2f),
            (Talismans.SilverOre, 1f, 1.2f), (Talismans.Porcupine, 1f, 1.2f), (Talismans.LoxHide, 1f, 1.2f),
        };

        /// <summary>
        /// Extra seconds a charged heavy may be held past its full charge. No talisman lengthens
        /// the hold, so the charge ends where the move's own charge window does.
        /// </summary>
        public static float ChargeHoldExtra => 0f;

        /// <summary>
        /// Animation frames (30 a second) added to a roll's or backstep's i-frames. Hildir's Last
        /// Stitch adds 6 (0.2 s) below 25% health; Bat Wing adds 4 to backsteps only; Moder's
        /// Exultation doubles a roll started within 3 s of a kill.
        /// </summary>
        public static float ExtraIframes(CaldeNia.Sim.Player sim)
        {
            // Other fighters run the same simulation; only the local player's wears talismans.
            if (!Mine(sim)) return 0f;
            float extra = 0f;
            var p = Player.m_localPlayer;
            if (Talismans.Has(Talismans.HildirStitch) && p.GetHealth() < 0.25f * p.GetMaxHealth()) extra += 6f;
            if (Talismans.Has(Talismans.BatWing) && sim.State == StateKind.Act
                && sim.Act.Id.Tag == CaldeNia.Sim.ActionTag.Backstep) extra += 4f;
            if (Talismans.Has(Talismans.ModerExultation) && Armed(Talismans.ModerExultation) && sim.State == StateKind.Act && sim.Act.Id.IsRollLike)
                extra += sim.DodgeIframes > 0 ? sim.DodgeIframes : sim.Act.Id.Def().IframesTo - sim.Act.Id.Def().IframesFrom;
            return extra;
        }

        /// <summary>
        /// True when the heavy starting now begins fully charged: The Elder's Brand, once after a
        /// perfect guard.
        /// </summary>
        public static bool TakeFullCharge(CaldeNia.Sim.Player sim) =>
            Mine(sim) && Talismans.Has(Talismans.ElderBrand) && Take(Talismans.ElderBrand) > 0;

        /// <summary>
        /// Multiplier on the local player's poise, which divides the stagger a hit deals.
        /// <paramref name="charging"/> is true while a heavy is being charged (Troll Hide), as is
        /// the game's own charged heavy; Troll's Spite then lets nothing stagger.
        /// </summary>
        public static float PoiseMult(bool charging)
        {
            charging |= AttackState.Charging;
            if (charging && Talismans.Has(Talismans.TrollSpite)) return float.PositiveInfinity;
            // Crystal Golem: the guarded hit takes no stagger at all.
            return CrystalGuard() ? float.PositiveInfinity : Poise(charging, 0f);
        }

        /// <summary>
        /// True when a knife hit lands from the target's side: Rancid Remains then lets it count as
        /// a backstab. The caller still checks the rest of the backstab rules.
        /// </summary>
        public static bool KnifeSide(Character target, Character attacker, Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Knives && Talismans.Has(Talismans.RancidRemains)
                && target != null && attacker != null && NotFacing(target, attacker);
        }

        /// <summary>
        /// The player's <paramref name="hit"/> is a backstab on <paramref name="target"/>; the
        /// multiplier the talismans add to it. Draugr Shiv: +5% for each knife backstab within 10 s
        /// of the last, up to +20%; Hugin and Munin's Pact: enemies within 20 m lose track of the
        /// player for 2 s (once every 2 s); The Fallen Valkyrie's Pact stores a feather.
        /// </summary>
        public static float Backstab(Character target, HitData hit)
        {
            var p = Player.m_localPlayer;
            backstab = hit;
            if (Talismans.Has(Talismans.HuginMuninPact) && Ready(Talismans.HuginMuninPact, 2f))
                foreach (var c in EnemiesNear(p.transform.position, 20f))
                    if (c.GetBaseAI() is MonsterAI ai && Target(ai) == p) Target(ai) = null;
            if (Talismans.Has(Talismans.FallenValkyriePact)) Stack(Talismans.FallenValkyriePact, 1, 3);
            return Fits(Talismans.DraugrShiv, hit.m_skill) ? 1f + 0.05f * Mathf.Min(4, Streak(Talismans.DraugrShiv, 0, 10f) - 1) : 1f;
        }

        /// <summary>
        /// Bog Witch's Charm: once every 30 s a status about to fill on the player is shrugged off.
        /// True means this one is, and starts the 30 s over.
        /// </summary>
        public static bool ShrugOff()
        {
            if (!Talismans.Has(Talismans.BogWitch) || Time.time - bogWitchAt < 30f) return false;
            bogWitchAt = Time.time;
            return true;
        }

        /// <summary>
        /// Multiplier on the bleed a weapon builds. No talisman raises bleed on its own.
        /// </summary>
        public static float BleedMult(ItemDrop.ItemData weapon) => 1f;

        /// <summary>
        /// Scales the buildup of the player's hit, whatever the target. Ooze: poison +15%.
        /// </summary>
        public static void Buildup(float[] buildup)
        {
            // Multiplying keeps a zero at zero, so a weapon that builds no poison gains none.
            if (Talismans.Has(Talismans.Ooze)) buildup[(int)StatusType.Poison] *= 1.15f;
        }

        /// <summary>
        /// The talismans' statuses against the creature the player's hit lands on: buildup raised
        /// on a staggered one (Bilebag +20%), one recently stance-broken by the player (Morgen Heart
        /// +50% for 3 s) or one not facing the player (Eyeless One +20%), then shared with
        /// creatures around it (Nornathread Weave, 30% within 3 m); Abomination Root's heavy
        /// atgeir hits root it, Iron Knuckle's punches hold its stagger and Jotun Bane's fifth axe
        /// hit staggers it. The hit itself pays: Long Claw 3 stamina on a staggered enemy, Bloodbag
        /// 1% health on one building bleed (once a second), Fenring Claw 2% health each 5th punch
        /// in a row, Yggdrasil's Pact 3 eitr (banked) for a melee hit.
        /// </summary>
        public static void BuildupOn(Character target, float[] buildup)
        {
            var p = Player.m_localPlayer;
            if (target == null || p == null) return;
            int id = target.GetInstanceID();
            float mult = 1f;
            if (Talismans.Has(Talismans.Bilebag) && target.IsStaggering()) mult *= 1.2f;
            if (Talismans.Has(Talismans.MorgenHeart) && brokenAt.TryGetValue(id, out float broke) && Time.time - broke <= 3f) mult *= 1.5f;
            if (Talismans.Has(Talismans.EyelessOne) && NotFacing(target, p)) mult *= 1.2f;
            for (int i = 0; i < buildup.Length; i++) buildup[i] *= mult;

            if (Talismans.Has(Talismans.NornathreadWeave))
                foreach (var c in EnemiesNear(target.transform.position, 3f))
                {
                    if (c == target) continue;
                    for (int i = 0; i < buildup.Length; i++)
                        if (buildup[i] > 0f) StatusBuildup.AddBuildup(c, (StatusType)i, buildup[i] * 0.3f);
                }

            var skill = p.GetCurrentWeapon()?.m_shared.m_skillType;
            if (Talismans.Has(Talismans.AbominationRoot) && skill == Skills.SkillType.Polearms && Kind() is { } k && Listed(Talismans.AbominationRoot, k))
                Slow.Apply(target, 0.6f, 1.5f);
            if (Talismans.Has(Talismans.IronKnuckle) && skill == Skills.SkillType.Unarmed && target.IsStaggering())
            {
                // StaggerHold caps the hold at 1.2 s per stagger; applied at once, since the hit's
                // own pause is already set when this runs.
                StaggerHold.Extend(target, 0.3f);
                StaggerHold.Tick();
            }
            // A gap over 3 s starts the run over; every fifth hit staggers.
            if (Fits(Talismans.JotunBane, skill) && Streak(Talismans.JotunBane, id, 3f) % 5 == 0) Stagger(target, p.transform.position);

            if (Talismans.Has(Talismans.LongClaw) && target.IsStaggering()) p.AddStamina(3f);
            bool bleeding = buildup[(int)StatusType.Bleed] > 0f
                || StatusBuildup.Meters.TryGetValue(target, out var meter) && meter.Value[(int)StatusType.Bleed] > 0f;
            if (Talismans.Has(Talismans.Bloodbag) && bleeding && Ready(Talismans.Bloodbag, 1f)) p.Heal(0.01f * p.GetMaxHealth());
            if (Fits(Talismans.FenringClaw, skill) && Streak(Talismans.FenringClaw, 0, 3f) % 5 == 0) p.Heal(0.02f * p.GetMaxHealth());
            if (Talismans.Has(Talismans.YggdrasilPact) && skill != null && !(skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows
                or Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic))
            {
                p.AddEitr(3f);
                pactBank = Mathf.Min(pactBank + 3f, p.GetMaxEitr());
            }
        }

        /// <summary>
        /// Attack stamina of a weapon, in the game's combat and in the engine's. Frozen Drake Heart: -30% below 30% stamina;
        /// Fletcher's Charm: -15% for a drawn bow; Zil and Thungr's Pact: free for 4 s after it
        /// triggers.
        /// </summary>
        public static void AttackStamina(ref float staminaUse)
        {
            var p = Player.m_localPlayer;
            if (Talismans.Has(Talismans.ZilThungrPact) && Time.time - springUpAt < 4f) staminaUse = 0f;
            if (Talismans.Has(Talismans.FrozenDrakeHeart) && p != null && p.GetStaminaPercentage() < 0.3f) staminaUse *= 0.7f;
            var w = p?.GetCurrentWeapon();
            // A bow's stamina is the draw; crossbows have their own skill and are not touched.
            if (Talismans.Has(Talismans.Fletcher) && w != null && w.m_shared.m_skillType == Skills.SkillType.Bows)
                staminaUse *= 0.85f;
        }

        /// <summary>Guck Sac: every jump costs 15% less stamina.</summary>
        public static void JumpStamina(ref float staminaUse)
        {
            if (Talismans.Has(Talismans.GuckSac)) staminaUse *= 0.85f;
        }

        /// <summary>Turnip Seed: sneaking drains 30% less stamina.</summary>
        public static void SneakStamina(ref float staminaUse)
        {
            if (Talismans.Has(Talismans.TurnipSeed)) staminaUse *= 0.7f;
        }

        /// <summary>
        /// Stamina a block costs. Abomination Grip: -30% while two-handing. The Stone Golem's Oath:
        /// standing still, the block never takes stamina below 10, so the guard can't break.
        /// </summary>
        public static void BlockStamina(ref float staminaUse)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (Talismans.Has(Talismans.AbominationGrip) && TwoHanding(p)) staminaUse *= 0.7f;
            if (Talismans.Has(Talismans.GolemOath) && StandingStill(p))
                staminaUse = Mathf.Min(staminaUse, Mathf.Max(0f, p.GetStamina() - 10f));
        }

        /// <summary>
        /// Multiplier on stamina regen while guarding, from the setting's
        /// <paramref name="baseRegen"/>. Mountain Cave Bat: at least half the normal speed.
        /// </summary>
        public static float GuardRegen(float baseRegen)
        {
            return Talismans.Has(Talismans.CaveBat) ? Mathf.Max(baseRegen, 0.5f) : baseRegen;
        }

        /// <summary>Moose Sinew: sprinting drains 12% less stamina.</summary>
        public static float SprintStamina => Talismans.Has(Talismans.MooseSinew) ? 0.88f : 1f;

        /// <summary>
        /// Eitr a sacred seal spell costs. Refined Eitr: -8%. Burial Candle (within 1 s of a roll)
        /// and Yggdrasil Sap (within 2 s of a perfect guard): free. Gjall Heart: 0 when the eitr
        /// falls short and the stamina can pay instead (<see cref="OnSpellCast"/> takes it).
        /// </summary>
        public static float SealEitr => FreeCast() || GjallPays() ? 0f : SealCost();

        /// <summary>Reach of a sacred seal spell and its aim. Magecap: 20% further.</summary>
        public static float SealRange => SacredSeals.StrikeRange * (Talismans.Has(Talismans.Magecap) ? 1.2f : 1f);

        /// <summary>
        /// Multiplier on a seal's holy (spirit) damage. Surtling Ember: +5% a cast in the last 10
        /// s, up to +20%; Fuling Shaman's Charm: +15% when the spell was cast with full eitr;
        /// Yggdrasil's Pact: +20% for 4 s after a cast paid with its banked eitr.
        /// </summary>
        public static float HolyMult
        {
            get
            {
                float mult = 1f;
                if (Talismans.Has(Talismans.SurtlingEmber) && Time.time < emberUntil) mult += 0.05f * emberStacks;
                if (Talismans.Has(Talismans.FulingShaman) && lastCastFull) mult *= 1.15f;
                if (Talismans.Has(Talismans.YggdrasilPact) && Since(Talismans.YggdrasilPact) <= 4f) mult *= 1.2f;
                return mult;
            }
        }

        /// <summary>
        /// The local player casts a seal spell, its eitr not yet spent; <paramref name="atFullEitr"/>
        /// says the eitr was full before it.
        /// </summary>
        public static void OnSpellCast(bool atFullEitr)
        {
            var p = Player.m_localPlayer;
            lastCastFull = atFullEitr;
            // Gjall Heart's cast was let through at no eitr; its stamina is taken here.
            if (GjallPays()) { p.UseStamina(SealCost()); lastCastEitr = 0f; }
            else lastCastEitr = SealEitr;
            PaidFromPact(lastCastEitr);
            // Surtling Ember: each cast made with it refreshes the 10 s; a cast after they ran out
            // starts the count over.
            if (!Talismans.Has(Talismans.SurtlingEmber)) return;
            emberStacks = Time.time < emberUntil ? Mathf.Min(4, emberStacks + 1) : 1;
            emberUntil = Time.time + 10f;
        }

        /// <summary>Cultist's Hood: a seal spell that kills gives back half the eitr it cost.</summary>
        public static void OnSpellHit(Player p, Character target)
        {
            if (p != null && target != null && target.IsDead() && Talismans.Has(Talismans.CultistHood))
                p.AddEitr(lastCastEitr * 0.5f);
        }

        /// <summary>
        /// Seeker Brood: a summon of the player's that dies or fades at <paramref name="at"/>
        /// staggers the enemies within 3 m.
        /// </summary>
        public static void SummonBurst(Vector3 at)
        {
            if (!Talismans.Has(Talismans.SeekerBrood)) return;
            foreach (var c in EnemiesNear(at, 3f)) Stagger(c, at);
        }

        /// <summary>
        /// The player's hit has just broken <paramref name="target"/>'s stance. Morgen Heart
        /// raises the buildup on it for the next 3 s; Thungr's Club, when a charged club heavy did
        /// it, raises the player's damage on it for 3 s; Tar Pit holds its allies within 8 m from
        /// attacking the player for 1.5 s.
        /// </summary>
        public static void OnStanceBreak(Character target)
        {
            if (target == null) return;
            brokenAt[target.GetInstanceID()] = Time.time;
            if (brokenAt.Count > 200) brokenAt.Clear();
            if (Doing(Talismans.ThungrsClub, Player.m_localPlayer?.GetCurrentWeapon()?.m_shared.m_skillType, Kind())) MarkOn(Talismans.ThungrsClub, target);
            if (Talismans.Has(Talismans.TarPit))
                foreach (var c in EnemiesNear(target.transform.position, 8f))
                    if (c != target) MarkOn("hold", c, Time.time + 1.5f);
        }

        /// <summary>Grausten Bulwark: while the guard is up, hits from behind are blocked too.</summary>
        public static bool GuardAllAround => Talismans.Has(Talismans.GraustenBulwark);

        /// <summary>
        /// An attack of <paramref name="attacker"/> passed through the player's i-frames. Wraith
        /// Step gives back the roll's stamina once per roll; The Morgen's Mirror staggers the
        /// attacker once every 10 s; Ghost Light's 3 s start; The Fallen Valkyrie's Pact stores a
        /// feather.
        /// </summary>
        public static void OnDodged(Character attacker)
        {
            var p = Player.m_localPlayer;
            // Fighters dodge through the same hook; only the local player's i-frames count.
            if (p == null || !p.IsDodgeInvincible()) return;
            if (Talismans.Has(Talismans.WraithStep) && !rollRefunded)
            {
                rollRefunded = true;
                p.AddStamina(lastRollCost);
            }
            if (Talismans.Has(Talismans.MorgenMirror) && attacker != null && Time.time - mirrorAt >= 10f
                && Stagger(attacker, p.transform.position))
                mirrorAt = Time.time;
            Mark("dodged");
            if (Talismans.Has(Talismans.FallenValkyriePact)) Stack(Talismans.FallenValkyriePact, 1, 3);
        }

        /// <summary>
        /// Zil and Thungr's Pact: once every 30 s a knockdown becomes a stumble, and attacks cost
        /// no stamina for the next 4 s. True when this knockdown is the one.
        /// </summary>
        public static bool SpringUp()
        {
            if (!Talismans.Has(Talismans.ZilThungrPact) || Time.time - springUpAt < 30f) return false;
            springUpAt = Time.time;
            return true;
        }

        /// <summary>
        /// The local player's poise against the knockdown of a hit that took
        /// <paramref name="lost"/> health; 0 means it can't knock down. Troll's Spite: a hit taken
        /// while charging a heavy can't, and 30% of it is banked for the heavy.
        /// </summary>
        public static float KnockdownScale(CaldeNia.Sim.Player sim, float lost)
        {
            if (!Mine(sim)) return 1f;
            bool charging = sim.State == StateKind.Act && CaldeNia.Sim.Player.IsChargeKind(sim.Act.Id);
            if (charging && Talismans.Has(Talismans.TrollSpite)) { spiteBank += 0.3f * lost; return 0f; }
            if (CrystalGuard()) return 0f;
            return Poise(charging, lost);
        }

        /// <summary>
        /// Stamina a roll or backstep costs. Deer Hide: -12%; Asksvin Tail: a roll -40% within 1 s of
        /// being hit, once every 10 s; Jade Scale: a roll within 2 s of a perfect guard is free.
        /// The savings multiply. It is also where a dodge starts: a backstep arms Mistwalker, a roll after a kill gets Moder's Exultation's i-frames and a
        /// roll right after an attack Brenna's Ember's free roll attack.
        /// </summary>
        public static float DodgeCost(float cost)
        {
            // The local player's own roll or backstep (fighters dodge through here too).
            var s = Engine();
            bool roll = s != null && s.State == StateKind.Act && s.Act.Id.IsRollLike;
            bool backstep = s != null && s.State == StateKind.Act && s.Act.Id.Tag == CaldeNia.Sim.ActionTag.Backstep;
            if (Talismans.Has(Talismans.DeerHide)) cost *= 0.88f;
            if (roll && Talismans.Has(Talismans.AsksvinTail) && Time.time - hitTakenAt <= 1f && Time.time - asksvinAt >= 10f)
            {
                asksvinAt = Time.time;
                cost *= 0.6f;
            }
            if (roll && Talismans.Has(Talismans.JadeScale) && Since("guard") <= 2f && Take(Talismans.JadeScale) > 0) cost = 0f;
            if (backstep && Talismans.Has(Talismans.Mistwalker)) Stack(Talismans.Mistwalker, 1, 1);
            if (roll || backstep)
            {
                stacks[Talismans.ModerExultation] = roll && Since("kill") <= 3f ? 1 : 0;
                stacks[Talismans.BrennaEmber] = roll && Since("attack") <= 0.5f ? 1 : 0;
            }
            // Kept for Wraith Step, which can give this roll's stamina back once.
            lastRollCost = cost;
            rollRefunded = false;
            return cost;
        }

        /// <summary>
        /// Stamina one hit of an Elden Ring attack costs. The talismans that name a kind of attack
        /// (Talismans' move map) lower it for that kind; Zil and Thungr's Pact makes it free.
        /// </summary>
        public static float AttackHitCost(CaldeNia.Sim.ActionId id, float cost)
        {
            var kind = id.Kind;
            if (Reaches(Talismans.BarleySheaf, kind)) cost *= 0.85f;
            if (Reaches(Talismans.WitheredBone, kind)) cost *= 0.8f;
            if (Reaches(Talismans.Timberwood, kind)) cost *= 0.85f;
            if (Reaches(Talismans.Ashwood, kind)) cost *= 0.88f;
            if (Reaches(Talismans.VoltureFeather, kind)) cost *= 0.8f;
            if (Reaches(Talismans.MoltenCore, kind)) cost *= 0.8f;
            if (Reaches(Talismans.Lingonberry, kind)) cost *= 0.85f;
            // Black Metal Blade is a sword talisman: every other light attack of a sword is free.
            if (Reaches(Talismans.BlackMetalBlade, kind)
                && Player.m_localPlayer?.GetCurrentWeapon()?.m_shared.m_skillType == Skills.SkillType.Swords) cost = 0f;
            // Brenna's Ember: the roll attack of a roll taken right after attacking.
            if (Reaches(Talismans.BrennaEmber, kind) && Armed(Talismans.BrennaEmber)) cost = 0f;
            // The weapon's part of the cost already went through AttackStamina, so Frozen Drake
            // Heart is not taken twice. A free attack there only drops to the move's own cost,
            // so the pact's free window is kept here too.
            if (Talismans.Has(Talismans.ZilThungrPact) && Time.time - springUpAt < 4f) cost = 0f;
            return cost;
        }

        // ---- the game's moments ---------------------------------------------------------------

        /// <summary>
        /// The player's hit on <paramref name="target"/> before it lands (a summon's too, for
        /// Charred Mage's Charm): the talismans that raise its damage or stance damage for its
        /// attack, weapon, elements, shot, the target's state, the time, the player's health and
        /// eitr, and the runs and stacks built before it; then the blows some of them add.
        /// </summary>
        private static void Dealt(Character target, HitData hit)
        {
            var p = Player.m_localPlayer;
            if (p == null || hit == null || target == p || target.IsDead() || StatusBuildup.Proccing) return;
            if (hit.GetAttacker() != p)
            {
                if (Talismans.Has(Talismans.CharredMage) && Summoned(hit.GetAttacker())) hit.m_damage.Modify(1.2f);
                return;
            }
            var skill = hit.m_skill;
            bool shot = projectile != null, staggered = target.IsStaggering();
            var kind = shot ? null : Kind();
            float dmg = 1f, stance = 1f, flat = 0f;
            foreach (var (id, d, s) in ByKind)
                if (Doing(id, skill, kind)) { dmg *= d; stance *= s; }

            // The grip, the stance, the player's state and the time.
            if (Fits(Talismans.CoreWood, skill) && TwoHanding(p)) dmg *= 1.12f;
            if (Talismans.Has(Talismans.FlametalShard) && TwoHanding(p)) stance *= 1.15f;
            if (Talismans.Has(Talismans.GreydwarfBrute) && PowerStance(p)) dmg *= 1.1f;
            if (Talismans.Has(Talismans.BonemassExultation) && (StatusBuildup.PlayerMeter.Value[(int)StatusType.Poison] > 0f
                || Time.time < StatusBuildup.PlayerPoisonUntil || p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison))) dmg *= 1.2f;
            if (Talismans.Has(Talismans.FulingBerserker)) dmg *= 1f + Mathf.Min(0.16f, 0.02f * Mathf.Floor(10f * (1f - p.GetHealth() / p.GetMaxHealth())));
            if (Talismans.Has(Talismans.Nornathread) && p.GetMaxEitr() > 0f && p.GetEitr() >= p.GetMaxEitr()) dmg *= 1.08f;
            if (Talismans.Has(Talismans.ElakingLantern) && Night()) dmg *= 1.08f;
            if (Talismans.Has(Talismans.FenringPact) && Night() && (staggered || CritPatch.Behind(target, p)))
            {
                dmg *= 1.2f;
                if (Ready(Talismans.FenringPact, 1f)) p.Heal(0.1f * p.GetMaxHealth());
            }

            // The target's state.
            var ai = target.GetBaseAI();
            if (Talismans.Has(Talismans.SunkenCrypt) && ai != null && !ai.IsAlerted()) dmg *= 1.2f;
            if (Talismans.Has(Talismans.HexenCharm) && ai?.GetTargetCreature() != p) dmg *= 1.15f;
            if (Talismans.Has(Talismans.DeathsquitoSwarm) && staggered) dmg *= 1.12f;
            if (Talismans.Has(Talismans.FulingTotem) && target.InAttack()) dmg *= 1.12f;
            if (Fits(Talismans.CharredTwitcher, skill) && target.InAttack()) stance *= 1.2f;
            if (Talismans.Has(Talismans.Grausten) && target.IsBlocking()) stance *= 1.15f;
            if (Talismans.Has(Talismans.UlvFang) && target is Humanoid h && !h.InAttack() && SinceAttack(h) <= 1f) dmg *= 1.15f;
            if (Talismans.Has(Talismans.ThungrsClub) && SinceOn(Talismans.ThungrsClub, target) <= 3f) dmg *= 1.3f;
            if (Talismans.Has(Talismans.DeathsquitoNeedle) && !marks.ContainsKey((Talismans.DeathsquitoNeedle, target.GetInstanceID())))
            {
                dmg *= 1.15f;
                MarkOn(Talismans.DeathsquitoNeedle, target);
            }
            if (Talismans.Has(Talismans.UlvPack)) dmg *= 1f + 0.05f * Mathf.Min(4, EnemiesNear(p.transform.position, 8f).Count(c => c.GetBaseAI()?.GetTargetCreature() == p));
            if (Talismans.Has(Talismans.NorthernVengeance)) MarkOn(Talismans.NorthernVengeance, target);

            // Runs of hits and what the moments before this hit armed.
            if (Talismans.Has(Talismans.BloodgoldInsignia) && Streak(Talismans.BloodgoldInsignia, target.GetInstanceID(), 3f) % 4 == 0) dmg *= 1.5f;
            if (Fits(Talismans.BjornClaw, skill)) dmg *= 1f + 0.03f * Mathf.Min(5, Streak(Talismans.BjornClaw, 0, 3f) - 1);
            if (Doing(Talismans.DraugrElite, skill, kind) && Streak(Talismans.DraugrElite, 0, 3f) % 4 == 0) stance *= 1.25f;
            // Fenring Twin: a paired move strikes with both weapons; the second within 0.5 s on the same enemy.
            if (Doing(Talismans.FenringTwin, skill, kind))
            {
                if (SinceOn(Talismans.FenringTwin, target) <= 0.5f) stance *= 1.25f;
                MarkOn(Talismans.FenringTwin, target);
            }
            if (Talismans.Has(Talismans.HexenKrigenPact) && PowerStance(p))
            {
                // Alternating (a paired move counts) within 3 s adds 10%; the same hand twice ends it.
                int hand = Hand(kind), n = Since(Talismans.HexenKrigenPact) <= 3f && (hand == 0 || hand != lastHand) ? 1 : -9;
                dmg *= 1f + 0.1f * Stack(Talismans.HexenKrigenPact, n, 3);
                lastHand = hand;
                Mark(Talismans.HexenKrigenPact);
            }
            if (Talismans.Has(Talismans.FulingBanner)) dmg *= 1f + 0.06f * Mathf.Min(5, Streak(Talismans.FulingBanner, 0, 10f, false));
            if (Talismans.Has(Talismans.GhostLight) && Since("dodged") <= 3f) dmg *= 1.1f;
            if (Talismans.Has(Talismans.CultistHand) && Since(Talismans.CultistHand) <= 2f && Take(Talismans.CultistHand) > 0) dmg *= 1.2f;
            if (Talismans.Has(Talismans.AshenEffigy) && Since(Talismans.AshenEffigy) <= 5f && Take(Talismans.AshenEffigy) > 0) dmg *= 1.5f;
            if (Talismans.Has(Talismans.GolemOath)) dmg *= 1f + 0.05f * Take(Talismans.GolemOath);
            if (Talismans.Has(Talismans.BlackMetalShield) && kind == AttackKind.GuardCounter) dmg *= 1f + 0.1f * Take(Talismans.BlackMetalShield);
            if (Talismans.Has(Talismans.BarkaBark)) stance *= 1f + 0.05f * Take(Talismans.BarkaBark);
            if (Talismans.Has(Talismans.HaldorDice) && kind is { } light && IsLight(light) && Take(Talismans.HaldorDice) > 0) stance *= 1.15f;
            if (Fits(Talismans.SilverSword, skill) && kind is { } next && IsLight(next) && Take(Talismans.SilverSword) > 0) dmg *= 1.3f;
            if (Fits(Talismans.SilverSword, skill) && kind == AttackKind.GuardCounter) Stack(Talismans.SilverSword, 1, 1);
            if (Fits(Talismans.Mistwalker, skill) && Take(Talismans.Mistwalker) > 0) dmg *= 1.25f;
            if (Talismans.Has(Talismans.WraithVeil) && kind == AttackKind.CrouchAttack && Take(Talismans.WraithVeil) > 0) dmg *= 2f;
            if (Talismans.Has(Talismans.ZilsTorch) && Take(Talismans.ZilsTorch) > 0) dmg *= 1.25f;
            if (Doing(Talismans.DyrnwynEmber, skill, kind) && Armed(Talismans.DyrnwynEmber)) dmg *= 1.2f;
            if (Doing(Talismans.FallenValkyriePact, skill, kind)) dmg *= 1f + 0.25f * Take(Talismans.FallenValkyriePact);
            if (Doing(Talismans.TrollSpite, skill, kind)) { flat += spiteBank; spiteBank = 0f; }
            if (Doing(Talismans.ModerWing, skill, kind)) { flat += wingBank; wingBank = 0f; }
            if (Doing(Talismans.SilverWolf, skill, kind)
                && EnemiesNear(p.transform.position, (p.GetCurrentWeapon()?.m_shared.m_attack.m_attackRange ?? 2f) + 1f).Count() >= 3) dmg *= 1.2f;

            // Staffs (not seals), bows, crossbows and thrown spears.
            bool staff = skill is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic && !SealStrike.IsSeal(p.GetCurrentWeapon());
            if (staff && Talismans.Has(Talismans.YggdrasilPact) && Since(Talismans.YggdrasilPact) <= 4f) dmg *= 1.2f;
            if (staff && skill == Skills.SkillType.ElementalMagic && Talismans.Has(Talismans.DvergrMage))
                dmg *= 1f + 0.04f * Mathf.Min(5, Streak(Talismans.DvergrMage, 0, 3f) - 1);
            float distance = Vector3.Distance(p.transform.position, target.transform.position);
            if (skill == Skills.SkillType.Bows)
            {
                if (Talismans.Has(Talismans.SkeletonArcher) && shot && staggered) dmg *= 1.25f;
                if (Talismans.Has(Talismans.DraugrArcher) && distance >= 20f) dmg *= 1.08f;
                // Spinesnap: an arrow flying the way its target faces strikes its back.
                if (Talismans.Has(Talismans.Spinesnap) && shot && !target.IsBoss()
                    && Vector3.Angle(target.transform.forward, hit.m_dir) < CombatConfig2.BackstabAngle.Value)
                    dmg *= CombatConfig2.CritMultiplier.Value * Backstab(target, hit);
            }
            if (skill == Skills.SkillType.Crossbows)
            {
                if (Talismans.Has(Talismans.DvergrExtractor) && distance <= 5f) dmg *= 1.15f;
                if (Talismans.Has(Talismans.Ripper) && shot && staggered) LoadWeapon?.Invoke(p, new object[] { p.GetCurrentWeapon() });
            }
            if (shot && Fits(Talismans.ModerEggshell, skill))
            {
                p.AddStamina(ShotWeapon(projectile)?.m_shared.m_secondaryAttack.m_attackStamina ?? 0f);
                if (staggered) dmg *= 1.25f;
            }
            // Wolf Pelt: after Spinesnap, whose arrow may be a backstab.
            if (Talismans.Has(Talismans.WolfPelt) && hit != backstab && NotFacing(target, p)) dmg *= 1.12f;
            // Elements: only what the hit already carries.
            ref var damage = ref hit.m_damage;
            if (Talismans.Has(Talismans.Sulfur)) damage.m_fire *= 1.1f;
            if (Talismans.Has(Talismans.FrozenBranch)) damage.m_frost *= 1.1f;
            if (Talismans.Has(Talismans.ThunderbloodCharm)) damage.m_lightning *= 1.12f;
            if (Talismans.Has(Talismans.FrostfireInsignia) && (damage.m_fire > 0f ? 1 : 0) + (damage.m_frost > 0f ? 1 : 0)
                + (damage.m_lightning > 0f ? 1 : 0) + (damage.m_poison > 0f ? 1 : 0) + (damage.m_spirit > 0f ? 1 : 0) >= 2)
            {
                damage.m_fire *= 1.1f; damage.m_frost *= 1.1f; damage.m_lightning *= 1.1f; damage.m_poison *= 1.1f; damage.m_spirit *= 1.1f;
            }

            damage.Modify(dmg);
            float total = damage.GetTotalDamage();
            if (flat > 0f && total > 0f) damage.Modify(1f + flat / total);
            hit.m_staggerMultiplier *= stance;

            // What follows the hit: a heal, a pull, and the blows the talismans add.
            if (Talismans.Has(Talismans.YagluthExultation) && Since(Talismans.YagluthExultation) <= 5f && yagluthBank > 0f)
            {
                float back = Mathf.Min(yagluthBank, 0.04f * p.GetMaxHealth());
                yagluthBank -= back;
                p.Heal(back);
            }
            if (Doing(Talismans.SeekerSoldier, skill, kind) && TwoHanding(p))
            {
                Vector3 pull = p.transform.position - target.transform.position;
                pull.y = 0f;
                if (pull.magnitude > 1.5f) target.transform.position += pull.normalized * Mathf.Min(1f, pull.magnitude - 1.5f);
            }
            if (Doing(Talismans.GoblinKingBrand, skill, kind) && Ready(Talismans.GoblinKingBrand, 1f))
                foreach (var c in EnemiesNear(p.transform.position, 3f))
                    if (c != target) Strike(c, damage, 0.3f);
            if (Doing(Talismans.Bonemaw, skill, kind))
            {
                Vector3 line = target.transform.position - p.transform.position;
                line.y = 0f;
                if (Nearest(target.transform.position + line.normalized * 1.5f, 1.5f, target) is { } behind) Strike(behind, damage, 0.5f);
            }
            if (Talismans.Has(Talismans.ThunderbloodHeart) && damage.m_lightning > 0f && Nearest(target.transform.position, 4f, target) is { } arc
                && Ready(Talismans.ThunderbloodHeart, 0.5f))
                Strike(arc, new HitData.DamageTypes { m_lightning = damage.m_lightning }, 0.25f);
            // Royal Jelly: a guard counter that lands heals, once an attack.
            if (Doing(Talismans.RoyalJelly, skill, kind) && Ready(Talismans.RoyalJelly, 1f)) p.Heal(0.03f * p.GetMaxHealth());
        }

        /// <summary>
        /// A hit on the local player, after armor, before it lands: the talismans that lower or
        /// raise it, pass a share to a summon or to stamina, or keep it from killing. A fall is no
        /// hit; Moder's Wing banks half of one taken in a jump attack instead.
        /// </summary>
        private static void Taking(Player p, HitData hit)
        {
            float total = hit.GetTotalDamage();
            if (total <= 0f) return;
            if (hit.m_hitType == HitData.HitType.Fall)
            {
                if (Doing(Talismans.ModerWing, p.GetCurrentWeapon()?.m_shared.m_skillType, Kind())) { wingBank = 0.5f * total; hit.m_damage.Modify(0f); }
                return;
            }
            var attacker = hit.GetAttacker();
            float mult = 1f;
            if (Talismans.Has(Talismans.FrozenDrakeHeart) && p.GetStaminaPercentage() < 0.3f) mult *= 1.1f;
            if (Talismans.Has(Talismans.DrakeScale)) mult *= 1f - 0.04f * Mathf.Min(5, Streak(Talismans.DrakeScale, 0, 5f, false));
            if (Talismans.Has(Talismans.BlackMarble) && p.InAttack()) mult *= 0.9f;
            if (Talismans.Has(Talismans.CelestialFeather) && InAir(p)) mult *= 0.85f;
            if (Talismans.Has(Talismans.PetrifiedTissue) && Ready(Talismans.PetrifiedTissue, 20f)) mult *= 0.5f;
            if (Talismans.Has(Talismans.NorthernVengeance) && attacker != null && SinceOn(Talismans.NorthernVengeance, attacker) <= 3f) mult *= 0.9f;
            if (Talismans.Has(Talismans.SpiritCallerMedallion))
                foreach (var c in Character.GetAllCharacters())
                    if (Summoned(c) && Vector3.Distance(c.transform.position, p.transform.position) <= 20f)
                    {
                        var share = hit.Clone();
                        share.m_damage.Modify(0.2f * mult);
                        c.ApplyDamage(share, true, false);
                        mult *= 0.8f;
                        break;
                    }
            hit.m_damage.Modify(mult);
            total *= mult;
            // Leech's Thirst: a quarter comes off the stamina, as far as the stamina goes.
            if (Talismans.Has(Talismans.LeechThirst) && total > 0f)
            {
                float drunk = Mathf.Min(0.25f * total, p.GetStamina());
                p.UseStamina(drunk);
                hit.m_damage.Modify((total - drunk) / total);
                total -= drunk;
            }
            if (Talismans.Has(Talismans.WishboneHeirloom) && total > 0f && total >= p.GetHealth() && Ready(Talismans.WishboneHeirloom, 120f))
                hit.m_damage.Modify(Mathf.Max(0f, p.GetHealth() - 1f) / total);
        }

        /// <summary>
        /// The hit took the local player from <paramref name="before"/> health: the talismans that
        /// count hits taken (Drake Scale, Barka Bark) or bank them (Troll's Spite), wait for the next hit landed (Cultist's
        /// Hand, Yagluth's Exultation), Asksvin Tail's roll timing and Fader's Exultation.
        /// </summary>
        private static void Took(Player p, HitData hit, float before)
        {
            float lost = before - p.GetHealth(), max = p.GetMaxHealth();
            if (lost <= 0f || hit.m_hitType == HitData.HitType.Fall) return;
            hitTakenAt = Time.time;
            // Troll's Spite, charging the game's own heavy (the engine's banks in KnockdownScale).
            if (AttackState.Charging && Talismans.Has(Talismans.TrollSpite)) spiteBank += 0.3f * lost;
            Streak(Talismans.DrakeScale, 0, 5f);
            if (Talismans.Has(Talismans.BarkaBark)) Stack(Talismans.BarkaBark, 1, 5);
            if (Talismans.Has(Talismans.CultistHand)) Stack(Talismans.CultistHand, 1, 1);
            Mark(Talismans.CultistHand);
            yagluthBank = (Since(Talismans.YagluthExultation) <= 5f ? yagluthBank : 0f) + 0.2f * lost;
            Mark(Talismans.YagluthExultation);
            if (Talismans.Has(Talismans.FaderExultation) && before >= 0.3f * max && p.GetHealth() < 0.3f * max && Ready(Talismans.FaderExultation, 60f))
                foreach (var c in EnemiesNear(p.transform.position, 20f)) Slow.Apply(c, 0.5f, 3f, "Fader's Exultation", true);
        }

        /// <summary>
        /// The player's guard took a hit (<paramref name="h"/> is the player), or a creature's
        /// guard took the player's: what the talismans do for a block, and for a perfect one
        /// (raised within 0.25 s of the hit). <paramref name="raw"/> is the hit before the block
        /// and <paramref name="stamina"/> the player's stamina before it.
        /// </summary>
        private static void Blocked(Humanoid h, HitData hit, Character attacker, bool perfect, HitData.DamageTypes raw, float stamina)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            float rawTotal = raw.GetTotalDamage(), blocked = rawTotal - hit.GetTotalDamage();
            if (h != p)
            {
                // Stone Golem Knuckle: what the creature's guard took off the charged heavy hits its
                // stance in full, where the guard itself counts it once.
                if (attacker == p && Doing(Talismans.GolemKnuckle, hit.m_skill, Kind()) && hit.m_staggerMultiplier > 1f)
                    StaggerDamage.Invoke(h, new object[] { blocked * (hit.m_staggerMultiplier - 1f), hit.m_dir, hit });
                return;
            }
            // Tar Charm: a push slows down steadily, so half the way back takes a push of 1/sqrt(2).
            if (Talismans.Has(Talismans.Tar)) hit.m_pushForce *= Mathf.Sqrt(0.5f);
            if (Talismans.Has(Talismans.GolemOath) && StandingStill(p)) Stack(Talismans.GolemOath, 1, 8);
            if (Talismans.Has(Talismans.BlackMetalShield)) Stack(Talismans.BlackMetalShield, 1, 3);
            bool shield = (Blocker.Invoke(p, null) as ItemDrop.ItemData)?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            if (Talismans.Has(Talismans.CarapaceShield) && shield && projectile != null && attacker != null) Strike(attacker, raw, 0.5f);
            if (!perfect) return;
            Mark("guard");
            if (Talismans.Has(Talismans.ElderBrand)) Stack(Talismans.ElderBrand, 1, 1);
            if (Talismans.Has(Talismans.JadeScale)) Stack(Talismans.JadeScale, 1, 1);
            if (Talismans.Has(Talismans.FallenValkyriePact)) Stack(Talismans.FallenValkyriePact, 1, 3);
            if (Talismans.Has(Talismans.GolemHeart) && shield)
            {
                p.AddStamina(Mathf.Max(0f, stamina - p.GetStamina()));
                // 30% of its stance meter, before the creatures' stance resistance divides it.
                if (attacker != null)
                    StaggerDamage.Invoke(attacker, new object[] { 0.3f * attacker.GetMaxHealth() * attacker.m_staggerDamageFactor
                        * Mathf.Max(1f, CombatConfig2.EnemyStaggerResist.Value), -hit.m_dir, hit });
            }
            if (Talismans.Has(Talismans.FulingShamansWard) && attacker != null && rawTotal > 0f) Strike(attacker, raw, 0.5f * blocked / rawTotal);
            if (Talismans.Has(Talismans.DvergrElderRune) && Ready(Talismans.DvergrElderRune, 10f))
                foreach (var c in EnemiesNear(p.transform.position, 5f))
                    if (SinceOn(Talismans.DvergrElderRune, c) >= 6f)
                    {
                        // Frozen for 1 s: no moving, no attacking.
                        MarkOn(Talismans.DvergrElderRune, c);
                        MarkOn("hold", c, Time.time + 1f);
                        Slow.Apply(c, 0f, 1f, "The Dvergr Elder's Rune");
                        c.FreezeFrame(1f);
                    }
        }

        /// <summary>
        /// The player killed <paramref name="dead"/>: Moder's Exultation refills the stamina,
        /// Krigen Insignia gives 30% for a second kill within 3 s, Fuling Village Banner's run
        /// grows, Ashen Effigy arms its critical for 5 s, The Queen's Exultation staggers the
        /// enemies within 6 m of it and Kall Fimbulbringer's slows those within 8 m for 8 s.
        /// </summary>
        private static void Killed(Character dead)
        {
            var p = Player.m_localPlayer;
            if (Talismans.Has(Talismans.ModerExultation)) p.AddStamina(p.GetMaxStamina());
            if (Talismans.Has(Talismans.KrigenInsignia) && Since("kill") <= 3f) p.AddStamina(0.3f * p.GetMaxStamina());
            Mark("kill");
            Streak(Talismans.FulingBanner, 0, 10f);
            if (Talismans.Has(Talismans.AshenEffigy)) Stack(Talismans.AshenEffigy, 1, 1);
            Mark(Talismans.AshenEffigy);
            Vector3 at = dead.transform.position;
            if (Talismans.Has(Talismans.QueenExultation))
                foreach (var c in EnemiesNear(at, 6f))
                    if (c != dead) Stagger(c, at);
            if (Talismans.Has(Talismans.FimbulExultation) && Ready(Talismans.FimbulExultation, 15f))
                foreach (var c in EnemiesNear(p.transform.position, 8f))
                    if (c != dead) Slow.Apply(c, 0.7f, 8f, "Fimbulwinter");
        }

        /// <summary>
        /// Each frame: what the player is doing now, for the talismans whose moment is a change in
        /// it: a sprint (Zil's Torch, and Lox Stampede while it lasts), a roll (Burial Candle,
        /// Bjorn's Claw), a jump attack's landing (Elder's Rootbind), a crouch (Wraith's Veil), a
        /// feint (Haldor's Dice) and a heavy after a light (Dyrnwyn).
        /// </summary>
        private static void Tick(Player p)
        {
            var s = Engine();
            var kind = Kind();
            float t = Time.time;
            if (kind != null) Mark("attack");
            if (s != null ? s.State == StateKind.Act && s.Act.Id.IsRollLike : p.InDodge())
            {
                Mark("roll");
                runs.Remove((Talismans.BjornClaw, 0));
            }
            // Elder's Rootbind: a jump attack coming down slows the enemies around.
            bool landing = kind is { } jump && Listed(Talismans.ElderRootbind, jump) && (s != null ? s.State == StateKind.Act : p.IsOnGround());
            if (landing && !landed && Talismans.Has(Talismans.ElderRootbind))
                foreach (var c in EnemiesNear(p.transform.position, 3f)) Slow.Apply(c, 0.75f, 2f, "Elder's Rootbind");
            landed = landing;
            if (kind == null && (s?.Crouching ?? p.IsCrouching()) && Talismans.Has(Talismans.WraithVeil)) Stack(Talismans.WraithVeil, 1, 1);
            if (kind == null && (s != null ? s.Sprinting : p.IsRunning() && p.GetMoveDir().sqrMagnitude > 0f))
            {
                if (t - sprintSeen > 0.3f) sprintFrom = t;
                sprintSeen = t;
                // Lox Stampede: an enemy not a quarter bigger, met in front.
                if (Talismans.Has(Talismans.LoxStampede) && Since(Talismans.LoxStampede) >= 8f)
                    foreach (var c in EnemiesNear(p.transform.position, p.GetRadius() + 1f))
                        if (c.GetHeight() <= 1.25f * p.GetHeight() && Vector3.Angle(p.transform.forward, c.transform.position - p.transform.position) < 60f
                            && Stagger(c, p.transform.position)) { Mark(Talismans.LoxStampede); break; }
            }
            else if (kind != null && t - sprintSeen <= 1f && sprintSeen - sprintFrom >= 2f)
            {
                // An attack within 1 s of a sprint of 2 s spends the sprint.
                sprintFrom = sprintSeen;
                if (Talismans.Has(Talismans.ZilsTorch)) Stack(Talismans.ZilsTorch, 1, 1);
            }
            if (kind == null) stacks.Remove(Talismans.ZilsTorch);
            if (kind != seenKind && kind is { } k)
            {
                if (Listed(Talismans.HaldorDice, k) && Talismans.Has(Talismans.HaldorDice)) { p.AddStamina(10f); Stack(Talismans.HaldorDice, 1, 1); }
                if (Listed(Talismans.DyrnwynEmber, k) && !(seenKind is { } was && Listed(Talismans.DyrnwynEmber, was)))
                    stacks[Talismans.DyrnwynEmber] = t - lightSeen <= 0.5f ? 1 : 0;
            }
            if (kind is { } light && IsLight(light)) lightSeen = t;
            seenKind = kind;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class DealtPatch
        {
            // After the game's and the mod's own bonuses, and after a backstab is known.
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, HitData hit) => Dealt(__instance, hit);
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class HitPatch
        {
            // A hit that a talisman throws back while this one lands keeps this one's place.
            private static void Prefix(Character __instance, HitData hit, out HitData __state)
            {
                __state = taking;
                taking = __instance == Player.m_localPlayer ? hit : null;
            }

            private static void Finalizer(HitData __state) => taking = __state;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class TakenPatch
        {
            private static void Prefix(Character __instance, HitData hit, out float __state)
            {
                __state = __instance.GetHealth();
                if (hit != null && hit == taking) Taking((Player)__instance, hit);
            }

            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (hit != null && hit == taking) Took((Player)__instance, hit, __state);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockedPatch
        {
            // Last, once the parry windows have set the guard's timer for this block.
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Humanoid __instance, HitData hit, out (bool, HitData.DamageTypes, float) __state)
            {
                guarded = hit;
                // Grausten Bulwark: a hit from behind meets the guard as one from the front.
                if (__instance == Player.m_localPlayer && GuardAllAround && Vector3.Dot(hit.m_dir, __instance.transform.forward) > 0f)
                    hit.m_dir = -__instance.transform.forward;
                float timer = BlockTimer(__instance);
                __state = (timer >= 0f && timer < 0.25f, hit.m_damage, (__instance as Player)?.GetStamina() ?? 0f);
            }

            private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, (bool, HitData.DamageTypes, float) __state)
            {
                if (__result) Blocked(__instance, hit, attacker, __state.Item1, __state.Item2, __state.Item3);
                else guarded = null;
            }
        }

        /// <summary>
        /// Grausten Wall Talisman: a blow the player's guard takes fills their stagger meter 30% slower, both what
        /// the guard stops and what gets past it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class GuardMeterPatch
        {
            private static void Prefix(Character __instance, ref float damage)
            {
                if (taking != null && guarded == taking && __instance == Player.m_localPlayer && Talismans.Has(Talismans.GraustenWall)) damage *= 0.7f;
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class KilledPatch
        {
            private static void Prefix(Character __instance)
            {
                var p = Player.m_localPlayer;
                if (p != null && !__instance.IsPlayer() && LastHit(__instance)?.GetAttacker() == p) Killed(__instance);
                // Seeker Brood: a summon of the player's that dies bursts as one that fades.
                if (Summoned(__instance)) SummonBurst(__instance.transform.position);
            }
        }

        /// <summary>Seeker Brood: a mimic of the player's dies as a player does.</summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class SummonDiedPatch
        {
            private static void Prefix(Player __instance)
            {
                if (Summoned(__instance)) SummonBurst(__instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class ShotPatch
        {
            private static void Prefix(Projectile __instance) => projectile = __instance;

            private static void Finalizer() => projectile = null;
        }

        /// <summary>
        /// An arrow leaves the player's bow: Drake Trophy's released mid-jump deals +25%, Charred
        /// Archer's at full draw (the bow's full speed) flies 25% faster.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class LoosedPatch
        {
            private static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity, HitData hitData, ItemDrop.ItemData item)
            {
                if (owner == null || owner != Player.m_localPlayer || item?.m_shared.m_skillType != Skills.SkillType.Bows) return;
                marks[("loosed", __instance.GetInstanceID())] = Time.time;
                if (Talismans.Has(Talismans.DrakeTrophy) && InAir((Player)owner) && hitData != null) hitData.m_damage.Modify(1.25f);
                if (Talismans.Has(Talismans.CharredArcher) && velocity.magnitude >= 0.99f * item.m_shared.m_attack.m_projectileVel) velocity *= 1.25f;
            }
        }

        /// <summary>Fallen Valkyrie Feather: the player's arrow turns toward a staggered enemy within 25 degrees of its flight, for its first 3 s.</summary>
        [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
        private static class CurvePatch
        {
            private static void Prefix(Projectile __instance)
            {
                var p = Player.m_localPlayer;
                if (p == null || ShotBy(__instance) != p || ShotWeapon(__instance)?.m_shared.m_skillType != Skills.SkillType.Bows
                    || !Talismans.Has(Talismans.FallenValkyrieFeather)
                    || Time.time - (marks.TryGetValue(("loosed", __instance.GetInstanceID()), out float loosed) ? loosed : -999f) > 3f) return;
                ref Vector3 vel = ref ShotVel(__instance);
                Vector3 at = __instance.transform.position;
                Character aim = null;
                float best = 25f;
                foreach (var c in EnemiesNear(at, 60f))
                    if (c.IsStaggering() && Vector3.Angle(vel, c.GetCenterPoint() - at) < best) { best = Vector3.Angle(vel, c.GetCenterPoint() - at); aim = c; }
                if (aim != null) vel = Vector3.Slerp(vel, (aim.GetCenterPoint() - at).normalized * vel.magnitude, 0.2f);
            }
        }

        /// <summary>
        /// Eitr a staff attack of the player's costs. Refined Eitr: -8%; Wisplight: -15% for an
        /// elemental staff; Yggdrasil's Pact: paid from its bank when the bank holds it; Gjall
        /// Heart: from the stamina when the eitr falls short.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetAttackEitr", new System.Type[0])]
        private static class StaffEitrPatch
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                var p = Player.m_localPlayer;
                if (__result <= 0f || p == null || AttackBy(__instance) != p) return;
                if (Talismans.Has(Talismans.RefinedEitr)) __result *= 0.92f;
                if (Talismans.Has(Talismans.Wisplight) && AttackWeapon(__instance)?.m_shared.m_skillType == Skills.SkillType.ElementalMagic) __result *= 0.85f;
                if (Talismans.Has(Talismans.GjallHeart) && p.GetEitr() < __result && p.GetStamina() >= __result)
                {
                    p.UseStamina(__result);
                    __result = 0f;
                }
                PaidFromPact(__result);
            }
        }

        /// <summary>Tick Charm: blood magic takes 20% less health.</summary>
        [HarmonyPatch(typeof(Attack), "GetAttackHealth")]
        private static class BloodPricePatch
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                if (AttackBy(__instance) == Player.m_localPlayer && Talismans.Has(Talismans.TickCharm)) __result *= 0.8f;
            }
        }

        /// <summary>Sap Charm: the player's crossbow reloads 15% faster.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
        private static class ReloadPatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (Talismans.Has(Talismans.Sap) && Player.m_localPlayer?.GetCurrentWeapon() == __instance) __result /= 1.15f;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Tick(__instance);
            }
        }

        /// <summary>
        /// A creature looks for an enemy: Hugin and Munin's Pact hides the player from those within
        /// 20 m for 2 s after a backstab; Wraith's Concealing Veil, crouching, from creatures more than 10 m away.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        private static class UnseenPatch
        {
            private static void Postfix(BaseAI __instance, ref Character __result)
            {
                var p = Player.m_localPlayer;
                if (p == null || __result != p) return;
                float distance = Vector3.Distance(p.transform.position, __instance.transform.position);
                if (Talismans.Has(Talismans.HuginMuninPact) && Since(Talismans.HuginMuninPact) < 2f && distance <= 20f
                    || Talismans.Has(Talismans.WraithVeil) && p.IsCrouching() && distance > 10f)
                    __result = null;
            }
        }

        /// <summary>A creature held by Tar Pit or frozen by the Dvergr Elder's Rune starts no attack on the player.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class HoldPatch
        {
            private static bool Prefix(Humanoid __instance, Character target) =>
                __instance.IsPlayer() || target != null && target != Player.m_localPlayer || SinceOn("hold", __instance) >= 0f;
        }

        // ---- shared rules -------------------------------------------------------------------

        // True for the simulation of the local player, the only one that wears talismans.
        private static bool Mine(CaldeNia.Sim.Player sim) =>
            sim != null && Player.m_localPlayer != null && CaldeNia.Controller.Local?.Sim == sim;

        // The local player's simulation while the engine runs them, else null.
        private static CaldeNia.Sim.Player Engine()
        {
            var c = CaldeNia.Controller.Local;
            return c != null && c.Active ? c.Sim : null;
        }

        // The kind of the local player's attack under way: the engine's move, else the game's
        // attack named as the engine names its kinds. Null when none is.
        private static AttackKind? Kind()
        {
            var s = Engine();
            if (s != null)
                return s.AirAttackState is { } air ? CaldeNia.Sim.Player.LandingOf(air)
                    : s.State == StateKind.Act && s.Act.Id.IsAttack ? s.Act.Id.Kind : (AttackKind?)null;
            var p = Player.m_localPlayer;
            if (p == null || !p.InAttack()) return null;
            bool heavy = AttackState.Secondary;
            return AttackState.Jumping ? (heavy ? AttackKind.JumpHeavyLand : AttackKind.JumpLightLand)
                : AttackState.Running ? (heavy ? AttackKind.RunHeavy : AttackKind.RunLight)
                : AttackState.GuardCounter ? AttackKind.GuardCounter
                : p.IsCrouching() ? AttackKind.CrouchAttack
                : !heavy ? AttackKind.Light1
                : AttackState.Charge >= CombatConfig2.ChargeMaxTime.Value ? AttackKind.Heavy1Charge : AttackKind.Heavy1;
        }

        private static bool IsLight(AttackKind k) => k <= AttackKind.Light6 || k >= AttackKind.LeftLight1 && k <= AttackKind.PairedLight6;

        // Which weapon struck in power stance: -1 the left, 1 the right, 0 both (a paired move,
        // or the game's dual wield).
        private static int Hand(AttackKind? k) =>
            Engine() == null || k >= AttackKind.PairedLight1 && k <= AttackKind.PairedJumpLandShort ? 0
            : k >= AttackKind.LeftLight1 && k <= AttackKind.LeftLight6 ? -1 : 1;

        // The talisman is worn and its move map lists this kind of attack.
        private static bool Reaches(string id, AttackKind kind) => Listed(id, kind) && Talismans.Has(id);

        private static bool Listed(string id, AttackKind kind)
        {
            var moves = Talismans.Find(id)?.Moves;
            return moves != null && System.Array.IndexOf(moves, kind) >= 0;
        }

        // The talisman is worn and the weapons its text names (Works) take this skill; a text
        // that names none takes any.
        private static bool Fits(string id, Skills.SkillType? skill)
        {
            var works = Talismans.WorksSkills(Talismans.Find(id)?.Works);
            return Talismans.Has(id) && (works.Length == 0 || skill != null && System.Array.IndexOf(works, skill.Value) >= 0);
        }

        // Fitting the weapon, and the attack under way is one its move map lists.
        private static bool Doing(string id, Skills.SkillType? skill, AttackKind? kind) => kind is { } k && Listed(id, k) && Fits(id, skill);

        private static float Since(string key) => Time.time - (stamps.TryGetValue(key, out float at) ? at : -999f);

        private static void Mark(string key) => stamps[key] = Time.time;

        // A cooldown: true, and started over, when `seconds` have passed since the last use.
        private static bool Ready(string key, float seconds)
        {
            if (Since(key) < seconds) return false;
            Mark(key);
            return true;
        }

        // Adds to a talisman's stacks, kept within 0 and `max`; the stacks it then holds.
        private static int Stack(string key, int add, int max) =>
            stacks[key] = Mathf.Clamp((stacks.TryGetValue(key, out int n) ? n : 0) + add, 0, max);

        private static bool Armed(string key) => stacks.TryGetValue(key, out int n) && n > 0;

        // Spends a talisman's stacks; how many there were.
        private static int Take(string key)
        {
            stacks.TryGetValue(key, out int n);
            stacks[key] = 0;
            return n;
        }

        // A talisman's run of hits (per creature, or the player's own with id 0): a gap over `gap`
        // seconds starts it over. With `add` this hit joins it. The run's length.
        private static int Streak(string key, int id, float gap, bool add = true)
        {
            int n = runs.TryGetValue((key, id), out var last) && Time.time - last.Item1 <= gap ? last.Item2 : 0;
            if (!add) return n;
            runs[(key, id)] = (Time.time, ++n);
            if (runs.Count > 500) runs.Clear();
            return n;
        }

        private static float SinceOn(string key, Character c) =>
            Time.time - (marks.TryGetValue((key, c.GetInstanceID()), out float at) ? at : -999f);

        private static void MarkOn(string key, Character c) => MarkOn(key, c, Time.time);

        private static void MarkOn(string key, Character c, float at)
        {
            if (marks.Count > 500) marks.Clear();
            marks[(key, c.GetInstanceID())] = at;
        }

        // Yggdrasil's Pact: a cast or staff attack paid from its bank deals +20% for 4 s.
        private static void PaidFromPact(float eitr)
        {
            if (!Talismans.Has(Talismans.YggdrasilPact) || eitr <= 0f || pactBank < eitr) return;
            pactBank -= eitr;
            Mark(Talismans.YggdrasilPact);
        }

        // The poise talismans multiply together. A hit that took `lost` health is judged against
        // the health from before it (Lox Pelt).
        private static float Poise(bool charging, float lost)
        {
            var p = Player.m_localPlayer;
            if (p == null) return 1f;
            float mult = 1f;
            if (Talismans.Has(Talismans.BoarTusk)) mult *= 1.15f;
            if (Talismans.Has(Talismans.BlobJelly) && p.IsBlocking()) mult *= 1.2f;
            if (Talismans.Has(Talismans.LoxPelt) && p.GetHealth() + lost >= p.GetMaxHealth()) mult *= 1.25f;
            if (Talismans.Has(Talismans.AsksvinHide) && p.IsRunning()) mult *= 1.2f;
            if (Talismans.Has(Talismans.SealBlubber) && (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold)
                || p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing))) mult *= 1.2f;
            if (Talismans.Has(Talismans.Gammeltroll) && StandingStill(p)) mult *= 1.3f;
            if (Talismans.Has(Talismans.TrollHide) && charging) mult *= 2f;
            return mult;
        }

        // Crystal Golem: every 20 s the next hit taken can't stagger or knock down. The game's
        // stagger and the engine's knockdown may both ask about one hit, so the frame that spent
        // it stays covered.
        private static bool CrystalGuard()
        {
            if (!Talismans.Has(Talismans.CrystalGolem)) return false;
            if (crystalUsedAt == Time.time) return true;
            if (Time.time - crystalUsedAt < 20f) return false;
            crystalUsedAt = Time.time;
            return true;
        }

        private static float SealCost() =>
            SacredSeals.StrikeEitr * (Talismans.Has(Talismans.RefinedEitr) ? 0.92f : 1f);

        // Burial Candle: a cast within 1 s of a roll is free; Yggdrasil Sap: within 2 s of a
        // perfect guard.
        private static bool FreeCast() =>
            Talismans.Has(Talismans.BurialCandle) && Since("roll") <= 1f || Talismans.Has(Talismans.YggdrasilSap) && Since("guard") <= 2f;

        // Gjall Heart pays a seal from stamina when the eitr can't and the stamina can.
        private static bool GjallPays()
        {
            var p = Player.m_localPlayer;
            float cost = SealCost();
            return Talismans.Has(Talismans.GjallHeart) && p != null && p.GetEitr() < cost && p.GetStamina() >= cost && !FreeCast();
        }

        // Side or back: the other stands more than 45 degrees off where the target faces.
        private static bool NotFacing(Character target, Character other)
        {
            Vector3 toOther = other.transform.position - target.transform.position; toOther.y = 0;
            Vector3 facing = target.transform.forward; facing.y = 0;
            return toOther.sqrMagnitude > 0.01f && Vector3.Angle(facing, toOther) > 45f;
        }

        private static bool StandingStill(Player p) => p.GetVelocity().magnitude < 0.1f;

        private static bool InAir(Player p) => Engine() is { } s ? s.Airborne() : !p.IsOnGround();

        private static bool Night() => EnvMan.instance != null && EnvMan.instance.IsNight();

        // One weapon held in both hands: the engine's two-handed grip, else a two-handed weapon.
        private static bool TwoHanding(Player p)
        {
            if (Engine() is { } s) return s.Grip != CaldeNia.Sim.Grip.OneHand;
            var t = p.GetCurrentWeapon()?.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        // A weapon in each hand: the engine's paired stance, else the game's dual wield.
        private static bool PowerStance(Player p) => Engine() is { } s ? s.Paired() : DualWield.LeftWeapon(p) != null;

        // A skeleton the player raised or a spirit they called: a spectre of theirs, or a tamed
        // skeleton that follows them.
        private static bool Summoned(Character c)
        {
            var p = Player.m_localPlayer;
            return c != null && p != null && !c.IsDead() && (c.GetComponent<Spectral>()?.Owner == p
                || c.IsTamed() && c.name.StartsWith("Skeleton") && (c.GetBaseAI() as MonsterAI)?.GetFollowTarget() == p.gameObject);
        }

        private static IEnumerable<Character> EnemiesNear(Vector3 at, float radius)
        {
            var p = Player.m_localPlayer;
            // A copy, since a stagger or a slow may change the list while it is walked.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
                if (c != null && c != p && !c.IsDead() && BaseAI.IsEnemy(p, c)
                    && Vector3.Distance(c.transform.position, at) <= radius)
                    yield return c;
        }

        // The enemy nearest the point within the radius, other than `not`.
        private static Character Nearest(Vector3 at, float radius, Character not) =>
            EnemiesNear(at, radius).Where(c => c != not).OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();

        // A talisman's own blow: a share of the damage, as the player's, that builds no status
        // and wakes no talisman.
        private static void Strike(Character c, HitData.DamageTypes damage, float share)
        {
            var p = Player.m_localPlayer;
            var hit = new HitData { m_damage = damage, m_point = c.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit, m_staggerMultiplier = 0f };
            hit.m_damage.Modify(share);
            hit.m_dir = (c.transform.position - p.transform.position).normalized;
            hit.SetAttacker(p);
            StatusBuildup.InProc(() => c.Damage(hit));
        }

        // A talisman's stagger: never a boss, and one per creature every 6 s, shared by every
        // talisman that staggers. True when it staggered.
        private static bool Stagger(Character c, Vector3 from)
        {
            if (c == null || c.IsDead() || c.IsBoss()) return false;
            int id = c.GetInstanceID();
            if (staggeredAt.TryGetValue(id, out float at) && Time.time - at < 6f) return false;
            staggeredAt[id] = Time.time;
            if (staggeredAt.Count > 200) staggeredAt.Clear();
            c.Stagger((c.transform.position - from).normalized);
            return true;
        }
    }

    /// <summary>
    /// Timed status effect that scales a creature's movement speed, and with <see cref="Attacks"/> its attacks'.
    /// </summary>
    public class Slow : StatusEffect
    {
        public float Factor = 0.7f;

        /// <summary>The creature's animation, and so its attacks, also play at the factor.</summary>
        public bool Attacks;

        private static readonly AccessTools.FieldRef<Character, Animator> Animation = RhSafe.FieldRef<Character, Animator>("m_animator");

        /// <summary>Slow a creature by <paramref name="factor"/> for
        /// <paramref name="seconds"/>; its attacks too when <paramref name="attacks"/>.</summary>
        public static void Apply(Character c, float factor, float seconds,
            string name = "Rooted", bool attacks = false)
        {
            // A creature without a status-effect manager cannot carry the slow, so the call does
            // nothing.
            if (c == null || c.GetSEMan() == null) return;
            var s = ScriptableObject.CreateInstance<Slow>();
            s.name = "RS_Slow";
            s.m_name = name;
            s.m_ttl = seconds;
            s.Factor = factor;
            s.Attacks = attacks;
            c.GetSEMan().AddStatusEffect(s, true);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Held each frame, as an attack's end sets its own pace again; back to 1 as the slow ends.
            if (Attacks && Animation(m_character) is { } animator) animator.speed = m_ttl > 0f && m_time > m_ttl ? 1f : Factor;
        }

        public override void ModifySpeed(float baseSpeed, ref float speed,
            Character character, Vector3 dir)
        {
            // The multiplier applies to whatever speed reaches it, so 0.7 turns a speed of 10 into
            // 7.
            speed *= Factor;
        }
    }

    /// <summary>
    /// Lengthens a creature's stagger by freezing it for extra time on the
    /// next tick, on top of whatever pause its animation already has.
    /// </summary>
    public static class StaggerHold
    {
        private static readonly AccessTools.FieldRef<Character, CharacterAnimEvent>
            AnimEvent = RhSafe.FieldRef<Character, CharacterAnimEvent>("m_animEvent", "IxleVik\\TalismanEffects.cs", 626);
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float>
            Pause = RhSafe.FieldRef<CharacterAnimEvent, float>("m_pauseTimer", "IxleVik\\TalismanEffects.cs", 627);

        private static readonly Dictionary<Character, float> pending = new Dictionary<Character, float>();

        public static void Extend(Character c, float seconds)
        {
            if (c == null) return;
            // The total hold granted to one creature is capped at 1.2s within
            // a rolling 3s window.
            int id = c.GetInstanceID();
            float t = Time.time;
            float banked = 0f;
            System.ValueTuple<float, float> prev;
            // A grant 3s or more after the last one starts again from zero. Each grant restamps
            // the time, so steady hits keep the window open.
            if (given.TryGetValue(id, out prev) && t - prev.Item1 < 3f) banked = prev.Item2;
            // For example, 0.9s already banked and 0.5s asked gives 0.3s, bringing the total to
            // 1.2s.
            seconds = Mathf.Min(seconds, 1.2f - banked);
            // Once the cap is spent, nothing is queued for the creature.
            if (seconds <= 0f) return;
            given[id] = new System.ValueTuple<float, float>(t, banked + seconds);
            // Clearing resets every creature's banked total, so each can be granted a full 1.2s
            // again.
            if (given.Count > 100) given.Clear();       // keep the table from growing unbounded
            // A missing key yields 0, so several grants before the next tick add up.
            pending.TryGetValue(c, out float cur);
            pending[c] = cur + seconds;
        }

        // Applies the pending holds: each living creature is frozen for its
        // current animation pause plus the extra time it is owed.
        public static void Tick()
        {
            if (pending.Count == 0) return;
            foreach (var kv in pending)
            {
                Character c = kv.Key;
                if (c == null || c.IsDead()) continue;
                CharacterAnimEvent ae = AnimEvent(c);
                // A negative pause counts as zero, so it never shortens the hold.
                float banked = ae != null ? Mathf.Max(0f, Pause(ae)) : 0f;
                c.FreezeFrame(banked + kv.Value);
            }
            // Cleared after the loop because a dictionary cannot change while it is enumerated.
            // Dead or destroyed creatures are dropped here too.
            pending.Clear();
        }

        // Per creature: time of the last grant and the seconds granted since.
        private static readonly Dictionary<int, System.ValueTuple<float, float>> given
            = new Dictionary<int, System.ValueTuple<float, float>>();
    }
}
