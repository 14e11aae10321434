using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace IxleVik
{
    /// <summary>
    /// What the worn talismans do. Each member is one hook that the combat, stamina, seal, status
    /// and summon code calls at its moment; it applies the talismans (<see cref="Talismans.Has"/>)
    /// whose text in <see cref="TalismanDetails"/> names that moment, with the numbers the text
    /// gives. A talisman whose moment no caller reports has no effect here.
    /// </summary>
    public static class TalismanEffects
    {
        // Time.time stamps of the talismans that remember a moment or run on a cooldown. They
        // start far in the past so every talisman is ready on the first use.
        private static float springUpAt = -999f, crystalUsedAt = -999f, bogWitchAt = -999f;
        private static float hitTakenAt = -999f, asksvinAt = -999f, mirrorAt = -999f, faderAt = -999f;
        private static float emberUntil = -999f;
        private static int emberStacks;
        private static bool lastCastFull;
        private static float lastCastEitr;
        private static float lastRollCost;
        private static bool rollRefunded = true;

        // Per creature: when a talisman last staggered it (the shared 6 s limit), when my hit last
        // broke its stance (Morgen Heart), and the run of axe hits on it (Jotun Bane).
        private static readonly Dictionary<int, float> staggeredAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> brokenAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, System.ValueTuple<float, int>> axeRun =
            new Dictionary<int, System.ValueTuple<float, int>>();

        /// <summary>
        /// Extra seconds a charged heavy may be held past its full charge. No talisman lengthens
        /// the hold, so the charge ends where the move's own charge window does.
        /// </summary>
        public static float ChargeHoldExtra => 0f;

        /// <summary>
        /// Animation frames (30 a second) added to a roll's or backstep's i-frames. Hildir's Last
        /// Stitch adds 6 (0.2 s) below 25% health; Bat Wing adds 4 to backsteps only.
        /// </summary>
        public static float ExtraIframes(CaldeNia.Sim.Player sim)
        {
            // Other fighters run the same simulation; only the local player's wears talismans.
            if (!Mine(sim)) return 0f;
            float extra = 0f;
            var p = Player.m_localPlayer;
            if (Talismans.Has(Talismans.HildirStitch) && p.GetHealth() < 0.25f * p.GetMaxHealth()) extra += 6f;
            if (Talismans.Has(Talismans.BatWing) && sim.State == CaldeNia.Sim.StateKind.Act
                && sim.Act.Id.Tag == CaldeNia.Sim.ActionTag.Backstep) extra += 4f;
            return extra;
        }

        /// <summary>
        /// True when the heavy starting now begins fully charged. That is The Elder's Brand after
        /// a perfect guard, and no caller reports a perfect guard, so no heavy is banked.
        /// </summary>
        public static bool TakeFullCharge(CaldeNia.Sim.Player sim) => false;

        /// <summary>
        /// Multiplier on the local player's poise, which divides the stagger a hit deals.
        /// <paramref name="charging"/> is true while a heavy is being charged (Troll Hide).
        /// </summary>
        public static float PoiseMult(bool charging)
        {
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
        /// hit staggers it.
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
            if (Talismans.Has(Talismans.AbominationRoot) && skill == Skills.SkillType.Polearms && HeavyAttack(p))
                Slow.Apply(target, 0.6f, 1.5f);
            if (Talismans.Has(Talismans.IronKnuckle) && skill == Skills.SkillType.Unarmed && target.IsStaggering())
            {
                // StaggerHold caps the hold at 1.2 s per stagger; applied at once, since the hit's
                // own pause is already set when this runs.
                StaggerHold.Extend(target, 0.3f);
                StaggerHold.Tick();
            }
            if (Talismans.Has(Talismans.JotunBane) && skill == Skills.SkillType.Axes)
            {
                // A gap over 3 s starts the run over; the fifth hit staggers and starts it again.
                int run = axeRun.TryGetValue(id, out var prev) && Time.time - prev.Item1 <= 3f ? prev.Item2 + 1 : 1;
                if (run >= 5) { Stagger(target, p.transform.position); run = 0; }
                axeRun[id] = new System.ValueTuple<float, int>(Time.time, run);
                if (axeRun.Count > 200) axeRun.Clear();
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
        /// Eitr a sacred seal spell costs. Refined Eitr: -8%. Gjall Heart: 0 when the eitr falls
        /// short and the stamina can pay instead (<see cref="OnSpellCast"/> takes it).
        /// </summary>
        public static float SealEitr => GjallPays() ? 0f : SealCost();

        /// <summary>Reach of a sacred seal spell and its aim. Magecap: 20% further.</summary>
        public static float SealRange => SacredSeals.StrikeRange * (Talismans.Has(Talismans.Magecap) ? 1.2f : 1f);

        /// <summary>
        /// Multiplier on a seal's holy (spirit) damage. Surtling Ember: +5% a cast in the last 10
        /// s, up to +20%; Fuling Shaman's Charm: +15% when the spell was cast with full eitr.
        /// </summary>
        public static float HolyMult
        {
            get
            {
                float mult = 1f;
                if (Talismans.Has(Talismans.SurtlingEmber) && Time.time < emberUntil) mult += 0.05f * emberStacks;
                if (Talismans.Has(Talismans.FulingShaman) && lastCastFull) mult *= 1.15f;
                return mult;
            }
        }

        /// <summary>
        /// The local player has just paid for a seal spell; <paramref name="atFullEitr"/> says the
        /// eitr was full before it.
        /// </summary>
        public static void OnSpellCast(bool atFullEitr)
        {
            var p = Player.m_localPlayer;
            lastCastFull = atFullEitr;
            // Gjall Heart's cast was let through at no eitr; its stamina is taken here.
            if (GjallPays()) { p.UseStamina(SealCost()); lastCastEitr = 0f; }
            else lastCastEitr = SealCost();
            // Each cast refreshes the 10 s; a cast after they ran out starts the count over.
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
        /// raises the buildup on it for the next 3 s.
        /// </summary>
        public static void OnStanceBreak(Character target)
        {
            if (target == null) return;
            brokenAt[target.GetInstanceID()] = Time.time;
            if (brokenAt.Count > 200) brokenAt.Clear();
        }

        /// <summary>Grausten Bulwark: while the guard is up, hits from behind are blocked too.</summary>
        public static bool GuardAllAround => Talismans.Has(Talismans.GraustenBulwark);

        /// <summary>
        /// An attack of <paramref name="attacker"/> passed through the player's i-frames. Wraith
        /// Step gives back the roll's stamina once per roll; The Morgen's Mirror staggers the
        /// attacker once every 10 s.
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
        /// <paramref name="lost"/> health; 0 means it can't knock down. It is also where a hit taken
        /// is seen: Asksvin Tail's roll timing and Fader's Exultation start here.
        /// </summary>
        public static float KnockdownScale(CaldeNia.Sim.Player sim, float lost)
        {
            if (!Mine(sim)) return 1f;
            var p = Player.m_localPlayer;
            hitTakenAt = Time.time;
            // The health before the hit is what it is now plus what the hit took.
            float max = p.GetMaxHealth(), after = p.GetHealth();
            if (Talismans.Has(Talismans.FaderExultation) && after + lost >= 0.3f * max && after < 0.3f * max
                && Time.time - faderAt >= 60f)
            {
                faderAt = Time.time;
                foreach (var c in EnemiesNear(p.transform.position, 20f)) Slow.Apply(c, 0.5f, 3f, "Fader's Exultation");
            }
            if (CrystalGuard()) return 0f;
            bool charging = sim.State == CaldeNia.Sim.StateKind.Act && CaldeNia.Sim.Player.IsChargeKind(sim.Act.Id);
            return Poise(charging, lost);
        }

        /// <summary>
        /// Stamina a roll or backstep costs. Deer Hide: -12%; Asksvin Tail: -40% within 1 s of
        /// being hit, once every 10 s. The savings multiply.
        /// </summary>
        public static float DodgeCost(float cost)
        {
            if (Talismans.Has(Talismans.DeerHide)) cost *= 0.88f;
            if (Talismans.Has(Talismans.AsksvinTail) && Time.time - hitTakenAt <= 1f && Time.time - asksvinAt >= 10f)
            {
                asksvinAt = Time.time;
                cost *= 0.6f;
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
            // The weapon's part of the cost already went through AttackStamina, so Frozen Drake
            // Heart is not taken twice. A free attack there only drops to the move's own cost,
            // so the pact's free window is kept here too.
            if (Talismans.Has(Talismans.ZilThungrPact) && Time.time - springUpAt < 4f) cost = 0f;
            return cost;
        }

        // ---- shared rules -------------------------------------------------------------------

        // True for the simulation of the local player, the only one that wears talismans.
        private static bool Mine(CaldeNia.Sim.Player sim) =>
            sim != null && Player.m_localPlayer != null && CaldeNia.Controller.Local?.Sim == sim;

        // The talisman is worn and its move map lists this kind of attack.
        private static bool Reaches(string id, CaldeNia.Sim.AttackKind kind) => Listed(id, kind) && Talismans.Has(id);

        private static bool Listed(string id, CaldeNia.Sim.AttackKind kind)
        {
            var moves = Talismans.Find(id)?.Moves;
            return moves != null && System.Array.IndexOf(moves, kind) >= 0;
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

        // Gjall Heart pays a seal from stamina when the eitr can't and the stamina can.
        private static bool GjallPays()
        {
            var p = Player.m_localPlayer;
            float cost = SealCost();
            return Talismans.Has(Talismans.GjallHeart) && p != null && p.GetEitr() < cost && p.GetStamina() >= cost;
        }

        // Side or back: the other stands more than 45 degrees off where the target faces.
        private static bool NotFacing(Character target, Character other)
        {
            Vector3 toOther = other.transform.position - target.transform.position; toOther.y = 0;
            Vector3 facing = target.transform.forward; facing.y = 0;
            return toOther.sqrMagnitude > 0.01f && Vector3.Angle(facing, toOther) > 45f;
        }

        private static bool StandingStill(Player p) => p.GetVelocity().magnitude < 0.1f;

        // One weapon held in both hands: the engine's two-handed grip, else a two-handed weapon.
        private static bool TwoHanding(Player p)
        {
            var c = CaldeNia.Controller.Local;
            if (c != null && c.Active && c.Sim != null) return c.Sim.Grip != CaldeNia.Sim.Grip.OneHand;
            var t = p.GetCurrentWeapon()?.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary =
            RhSafe.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");

        // A heavy: in the engine, a kind that Abomination Root's move map lists; else the game's
        // secondary attack.
        private static bool HeavyAttack(Player p)
        {
            var c = CaldeNia.Controller.Local;
            if (c != null && c.Active && c.Sim != null)
                return c.Sim.State == CaldeNia.Sim.StateKind.Act && c.Sim.Act.Id.IsAttack
                    && Listed(Talismans.AbominationRoot, c.Sim.Act.Id.Kind);
            return Secondary(p);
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
    /// Timed status effect that scales a creature's movement speed.
    /// </summary>
    public class Slow : StatusEffect
    {
        public float Factor = 0.7f;

        /// <summary>Slow a creature by <paramref name="factor"/> for
        /// <paramref name="seconds"/>.</summary>
        public static void Apply(Character c, float factor, float seconds,
            string name = "Rooted")
        {
            // A creature without a status-effect manager cannot carry the slow, so the call does
            // nothing.
            if (c == null || c.GetSEMan() == null) return;
            var s = ScriptableObject.CreateInstance<Slow>();
            s.name = "RS_Slow";
            s.m_name = name;
            s.m_ttl = seconds;
            s.Factor = factor;
            c.GetSEMan().AddStatusEffect(s, true);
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
