/*
 * Reworks the local player's melee combat through Harmony patches, with tuning values held in
 * config entries. The StartAttack patch records what kind of attack begins (heavy, jumping,
 * running, guard counter) in AttackState. It also sets a pending animation kind that the
 * Attack.Start prefix reads to borrow a running or jumping animation from another weapon. A
 * fixed-update postfix grows the heavy charge while the button is held and pushes running attacks
 * forward. The Character.Damage prefix turns that state, plus sleep, stagger and position behind
 * the target, into damage and stance multipliers, while the BlockAttack patch reshapes parry
 * windows by shield and stamps the successful block that makes the next heavy a guard counter.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Static config entries shared by every patch below; each use reads .Value, so changed
    /// settings apply at the next attack, hit or block.
    /// </summary>
    public static class CombatConfig2
    {
        public static ConfigEntry<float> CritMultiplier, DaggerCritBonus, BackstabAngle, CounterHitBonus, GuardCounterBonus, GuardCounterWindow, BucklerParryWindow, ParryWindow, EnemyStaggerResist;
        public static ConfigEntry<float> ChargeMaxTime, ChargeMaxBonus, JumpLightBonus, JumpHeavyBonus, RunningBonus, RunningLunge, DefenseBase, DefensePerLevel, PhysicalNegationK, ElementalNegationFactor, MinThrough;
        public static ConfigEntry<float> DmgMeadows, DmgBlackForest, DmgSwamp, DmgMountain, DmgPlains, DmgMistlands, DmgAshLands, DmgDeepNorth, DmgOcean;
        public static ConfigEntry<bool> OneCritPerStagger, Backstabs, TowerShieldsCantParry, RunningAnimations, JumpAnimations, BiomeDamage, BiomeDamageBosses, EldenDamageModel;
        public static ConfigEntry<float> RunGreatswordSpeed;

        /// <summary>
        /// Must run before any patched method reads an entry, since every field stays null until
        /// bound here.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            CritMultiplier = c.Bind("Combat", "Critical damage", 3f, "Damage multiplier of a riposte (hitting a stance-broken or parried enemy) or a backstab.");
            DaggerCritBonus = c.Bind("Combat", "Dagger critical bonus", 0.3f, "Knives crit this much harder (Elden Ring daggers have the highest critical stat).");
            OneCritPerStagger = c.Bind("Combat", "One critical per stagger", true, "Only the first hit on a staggered enemy is a critical; the rest do normal damage (Elden Ring).");
            Backstabs = c.Bind("Combat", "Backstabs", true, "A melee hit from behind an enemy (not a boss) is a critical, even if it has seen you.");
            BackstabAngle = c.Bind("Combat", "Backstab angle", 50f, "How far off straight behind you can be, in degrees.");
            CounterHitBonus = c.Bind("Combat", "Counter hit bonus", 0.15f, "Extra damage and stance damage for hitting an enemy in the middle of its own attack.");
            GuardCounterBonus = c.Bind("Combat", "Guard counter bonus", 0.35f, "Extra damage (and double stance damage) for a heavy attack right after blocking a hit.");
            GuardCounterWindow = c.Bind("Combat", "Guard counter window", 0.9f, "Seconds after a block in which a heavy attack is a guard counter.");
            BucklerParryWindow = c.Bind("Combat", "Buckler parry window", 0.35f, "Bucklers parry over a wider window (vanilla 0.25 s).");
            // BepInEx clamps values outside 0.5–3 to the range.
            EnemyStaggerResist = c.Bind("Combat", "Enemy stagger resistance", 1.3f, new ConfigDescription("Creatures need this many times more damage to be staggered (stance broken): 1 = vanilla, 1.3 = 30% more (user, 2026-11-12).", new AcceptableValueRange<float>(0.5f, 3f)));
            // The 0.25 upper bound keeps this inside the 0.25 s standard window that ParryPatch
            // compares the block timer against.
            ParryWindow = c.Bind("Combat", "Parry window", 0.2f, new ConfigDescription("How soon after raising your guard a block counts as a perfect parry, in seconds, for every shield but bucklers (vanilla 0.25 s; slightly tighter, user 2026-11-12).", new AcceptableValueRange<float>(0.05f, 0.25f)));
            TowerShieldsCantParry = c.Bind("Combat", "Tower shields cannot parry", true, "Elden Ring greatshields can't parry.");
            ChargeMaxTime = c.Bind("Combat", "Charged heavy time", 1f, "Hold the heavy attack this long for a full charge (vanilla attacks; the extra hold comes on top).");
            ChargeMaxBonus = c.Bind("Combat", "Charged heavy bonus", 0.5f, "Extra damage at the longest hold; heavies scale up to it with how long the button was held.");
            JumpLightBonus = c.Bind("Combat", "Jump attack bonus", 0.2f, "Extra damage for an attack started in the air.");
            JumpHeavyBonus = c.Bind("Combat", "Jump heavy attack bonus", 0.35f, "Extra damage for a heavy attack started in the air.");
            RunningBonus = c.Bind("Combat", "Running attack bonus", 0.1f, "Extra damage for an attack started while sprinting.");
            RunningLunge = c.Bind("Combat", "Running attack lunge", 5f, "How far forward a running attack carries you (meters per second, for a quarter second).");
            RunningAnimations = c.Bind("Combat", "Running attack animations", true, "A light attack while sprinting plays a running attack picked for the weapon type (knife lunge for swords and knives, overhead slam for axes and maces, thrusts for spears and atgeirs, heavy strikes for two-handers).");
            // ConfigDescription range 0.5–2.5; Swap additionally floors the applied speed at 0.1.
            RunGreatswordSpeed = c.Bind("Combat", "Running attack speed: greatswords", 1.35f, new ConfigDescription("Animation speed of the greatsword running attack (Krom's heavy strike is slow played as is; user wanted it quicker).", new AcceptableValueRange<float>(0.5f, 2.5f)));
            JumpAnimations = c.Bind("Combat", "Jumping attack animations", true, "A light attack in the air plays a jumping attack picked for the weapon type (overhead slams for swords, axes, maces and two-handers, a diving stab for knives, a downward thrust for spears).");
            EldenDamageModel = c.Bind("Combat", "Elden Ring damage model", true, "Damage you take uses Elden Ring's defense formula and armor negation per damage type, instead of Valheim's armor.");
            DefenseBase = c.Bind("Combat", "Defense base", 10f, "Your flat defense at level 1 (Elden Ring: weak hits do little, strong hits cut through).");
            DefensePerLevel = c.Bind("Combat", "Defense per level", 0.6f, "Flat defense gained per level.");
            // Example: 60 armor with the default 60 gives 60 / 120 = 50% negation.
            PhysicalNegationK = c.Bind("Combat", "Physical negation softness", 60f, "Armor negation = armor / (armor + this) for physical damage.");
            ElementalNegationFactor = c.Bind("Combat", "Elemental negation factor", 0.6f, "Armor counts this much against fire, frost and lightning.");
            MinThrough = c.Bind("Combat", "Minimum through defence", 0.25f, "The smallest share of a hit that gets past your level defense, before armor (Elden Ring: 0.1). Armor is not capped.");
            BiomeDamage = c.Bind("Creature damage", "Scale by biome", true, "Creatures' hits on you are multiplied by the biome they stand in (dungeons count as the biome above them), so the jump between biomes is smaller and the last biome still bites.");
            BiomeDamageBosses = c.Bind("Creature damage", "Bosses too", true, "Also scale bosses' damage by their biome.");
            DmgMeadows = c.Bind("Creature damage", "Meadows", 2.00f, "Damage multiplier.");
            DmgBlackForest = c.Bind("Creature damage", "Black Forest", 1.50f, "Damage multiplier.");
            DmgSwamp = c.Bind("Creature damage", "Swamp", 1.25f, "Damage multiplier.");
            DmgMountain = c.Bind("Creature damage", "Mountains", 1.10f, "Damage multiplier.");
            DmgPlains = c.Bind("Creature damage", "Plains", 1.10f, "Damage multiplier.");
            DmgMistlands = c.Bind("Creature damage", "Mistlands", 1.00f, "Damage multiplier.");
            DmgAshLands = c.Bind("Creature damage", "Ashlands", 1.00f, "Damage multiplier.");
            DmgDeepNorth = c.Bind("Creature damage", "Deep North", 1.00f, "Damage multiplier.");
            DmgOcean = c.Bind("Creature damage", "Ocean", 1.00f, "Damage multiplier.");
        }
    }

    /// Charged heavy attacks (hold attack to charge) and forward lunge on running attacks.
    public static class AttackState
    {
        /// <summary>
        /// Grows by fixedDeltaTime in ChargePatch, so it is measured in seconds of hold; Bonuses
        /// divides it by the full-charge time to get a share.
        /// </summary>
        public static float Charge;          // 0..1 while charging, frozen at release
        public static bool Secondary;        // the current attack is a heavy
        public static bool Jumping;          // the current attack started in the air
        /// <summary>
        /// True only for a sprint start on the ground, so a jump takes precedence over a run.
        /// </summary>
        public static bool Running;
        /// <summary>
        /// A heavy started within GuardCounterWindow of a successful block.
        /// </summary>
        public static bool GuardCounter;
        /// <summary>
        /// Set for heavies at attack start and cleared by ChargePatch on release or when the cap is
        /// reached.
        /// </summary>
        public static bool Charging;
        /// <summary>
        /// Time.time until which ChargePatch pushes the player forward; StartPatch sets it 0.25 s
        /// ahead for running attacks.
        /// </summary>
        public static float LungeUntil;

        /// Elden Ring puts the jumping attack before the running blow.
        public static void Bonuses(out float damage, out float stance)
        {
            // Multipliers start at 1 and each active bonus is added, not multiplied; a jumping
            // guard-counter heavy with no charge gives 1 + 0.35 + 0.35 = 1.7 damage.
            damage = 1; stance = 1;
            // State from an attack long over is ignored: with Charge 1, hits more than 4 s after
            // Start get no bonus.
            if (Time.time - Start > 3f + Charge) return;
            if (Secondary && Charge > 0)
            {
                // Example: full charge time 1, no talisman extra, Charge 0.5 gives 0.5 × 0.5 =
                // 0.25 added; Clamp01 caps the share so the bonus never passes ChargeMaxBonus.
                float bonus = Mathf.Clamp01(Charge / (CombatConfig2.ChargeMaxTime.Value + TalismanEffects.ChargeHoldExtra)) * CombatConfig2.ChargeMaxBonus.Value;
                damage += bonus;
                stance += bonus;
            }
            if (Jumping)
            {
                float b = Secondary ? CombatConfig2.JumpHeavyBonus.Value : CombatConfig2.JumpLightBonus.Value;
                damage += b;
                // Stance gains a flat 0.6 for any airborne attack, light or heavy.
                stance += 0.6f;
            }
            if (Running) damage += CombatConfig2.RunningBonus.Value;
            // Adding 1 to a base of 1 doubles stance damage for a guard counter.
            if (GuardCounter) { damage += CombatConfig2.GuardCounterBonus.Value; stance += 1f; }
        }
        /// <summary>
        /// Initial -10 makes the age check in Bonuses fail before the first attack; LastGuard's -10
        /// keeps the first heavy from counting as a guard counter.
        /// </summary>
        public static float Start = -10;
        public static float LastGuard = -10;

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        static class StartPatch
        {
            /// <summary>
            /// Runs before StartAttack so Pending is set when Attack.Start is reached inside it;
            /// __state carries the sprint flag read before the attack begins. Heavies stay None and
            /// keep their own animation, and a jump is tested before a run.
            /// </summary>
            static void Prefix(Humanoid __instance, bool secondaryAttack, out bool __state)
            {
                __state = __instance == Player.m_localPlayer && __instance.IsRunning();
                bool jumping = __instance == Player.m_localPlayer && !__instance.IsOnGround(); // the jump and the press can land a frame apart
                MoveAnim.Pending = secondaryAttack ? MoveAnim.Kind.None : jumping ? MoveAnim.Kind.Jump : __state ? MoveAnim.Kind.Run : MoveAnim.Kind.None;
            }

            static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result, bool __state)
            {
                // Cleared whether or not the attack started, so a later Attack.Start outside this
                // path never reuses a stale kind.
                MoveAnim.Pending = MoveAnim.Kind.None;
                // A failed start leaves the previous attack's state untouched.
                if (!__result || __instance != Player.m_localPlayer) return;
                Start = Time.time;
                Secondary = secondaryAttack;
                Charge = 0;
                Charging = secondaryAttack;
                // Ground is read again after the attack starts; Running then requires both the
                // earlier sprint flag and not airborne.
                Jumping = !__instance.IsOnGround();
                Running = __state && !Jumping;
                // Example: block succeeds at t = 10.0 and the heavy starts at 10.5; 0.5 < 0.9
                // makes it a guard counter.
                GuardCounter = secondaryAttack && Time.time - LastGuard < CombatConfig2.GuardCounterWindow.Value;
                if (Running) LungeUntil = Time.time + 0.25f;
                // Consumes the block, so one block grants at most one guard counter.
                if (GuardCounter) LastGuard = -10;
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        static class ChargePatch
        {
            /// <summary>
            /// Reflection accessors for private fields of CharacterAnimEvent, built once per type
            /// load.
            /// </summary>
            static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Char = RhSafe.FieldRef<CharacterAnimEvent, Character>("m_character");
            static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimatorRef = RhSafe.FieldRef<CharacterAnimEvent, Animator>("m_animator");

            static void Postfix(CharacterAnimEvent __instance, float fixedDeltaTime)
            {
                // Only the local player's animation events drive charging and the lunge.
                if (!(Char(__instance) is Player p) || p != Player.m_localPlayer) return;
                var anim = AnimatorRef(__instance);
                if (Charging)
                {
                    // Holding continues while the button is down, the attack runs, less than 0.35
                    // s + Charge has passed (each held step pushes that deadline back), and Charge
                    // is under the full-charge time.
                    if ((ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack"))
                        && p.InAttack() && Time.time - Start < 0.35f + Charge && Charge < CombatConfig2.ChargeMaxTime.Value + TalismanEffects.ChargeHoldExtra)
                    {
                        Charge += fixedDeltaTime;
                        if (anim && anim.speed > 0.01f) anim.speed = 0.08f; // freeze the wind-up pose while holding
                    }
                    else
                    {
                        // Charge keeps its value after release, and Bonuses reads it at hit time.
                        Charging = false;
                        // Only speeds in the slowed range are restored, so a fully stopped
                        // animator or one above 0.5 is left as it is.
                        if (anim && anim.speed < 0.5f && anim.speed > 0.01f) anim.speed = 1f;
                    }
                }
                // Each fixed step moves RunningLunge × dt; at 5 m/s over 0.25 s that is about 1.25
                // m while the attack lasts.
                if (Time.time < LungeUntil && p.InAttack())
                    p.AddRootMotion(p.transform.forward * CombatConfig2.RunningLunge.Value * fixedDeltaTime);
            }
        }

        /// Elden Ring's running and jumping attacks are their own blows, not the idle attack played at speed.
        internal static class MoveAnim
        {
            public enum Kind { None, Run, Jump }
            public static Kind Pending;

            /// <summary>
            /// Keyed by prefab plus "/1" or "/2" for primary or secondary; null results are cached
            /// too.
            /// </summary>
            static readonly Dictionary<string, Anim> cache = new Dictionary<string, Anim>();

            /// <summary>
            /// Animation name, chain levels and random-variant count copied from the source
            /// weapon's Attack.
            /// </summary>
            class Anim { public string Name; public int Chain, Random; }

            static Anim Lookup(string prefab, bool secondary)
            {
                // Example key: "MaceIron/2" for the iron mace's secondary attack.
                string key = prefab + (secondary ? "/2" : "/1");
                if (cache.TryGetValue(key, out Anim anim)) return anim;
                var shared = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
                var attack = shared == null ? null : secondary ? shared.m_secondaryAttack : shared.m_attack;
                anim = attack == null || string.IsNullOrEmpty(attack.m_attackAnimation) ? null : new Anim { Name = attack.m_attackAnimation, Chain = attack.m_attackChainLevels, Random = attack.m_attackRandomAnimations };
                // Caches only once ObjectDB has items, so a lookup made before the item database
                // loads is retried later rather than stored as null.
                if (ObjectDB.instance && ObjectDB.instance.m_items.Count > 0) cache[key] = anim;
                return anim;
            }

            /// <summary>
            /// Animation speed chosen by Swap for the current local attack: 1 except for the
            /// THSwordKrom running attack.
            /// </summary>
            public static float Speed = 1f;

            /// Swaps the attack's animation before it starts, for running and jumping attacks.
            [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
            static class Swap
            {
                static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
                {
                    var kind = Pending;
                    // Reset for every local attack before the early returns, so a greatsword speed
                    // does not carry into the next attack.
                    if (character == Player.m_localPlayer) Speed = 1f;
                    if (kind == Kind.None || character != Player.m_localPlayer || weapon == null) return;
                    // Each kind has its own toggle; a disabled kind keeps the weapon's normal
                    // animation.
                    if (!(kind == Kind.Run ? CombatConfig2.RunningAnimations.Value : CombatConfig2.JumpAnimations.Value)) return;
                    try
                    {
                        if (DualWield.LeftWeapon(character) != null) return; // melee-in-melee dual wield overrides the animation set
                        var source = SourceFor(weapon, kind);
                        if (source == null) return;
                        var anim = Lookup(source.Value.prefab, source.Value.secondary);
                        // One-handed swords map to MaceIron for jumps and get this thrust instead;
                        // two-handed swords map to SledgeIron and keep the slam.
                        if (kind == Kind.Jump && weapon.m_shared.m_skillType == Skills.SkillType.Swords && !source.Value.prefab.StartsWith("Sledge"))
                            anim = new Anim { Name = "swing_longsword2", Chain = 0, Random = 0 }; // Elden Ring's sword jump attack is a thrust
                        // Leaves the attack unchanged when no animation was found or it already
                        // matches.
                        if (anim == null || anim.Name == __instance.m_attackAnimation) return;
                        __instance.m_attackAnimation = anim.Name;
                        // Chain and random counts are copied with the name so the combo length
                        // matches the borrowed animation.
                        __instance.m_attackChainLevels = anim.Chain;
                        __instance.m_attackRandomAnimations = anim.Random;
                        // THSwordKrom is only chosen for running attacks with two-handed swords.
                        if (kind == Kind.Run && source.Value.prefab == "THSwordKrom")
                            Speed = Mathf.Max(0.1f, CombatConfig2.RunGreatswordSpeed.Value);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Running / jumping attack: " + e.Message); }
                }

                /// <summary>
                /// Maps a weapon's skill and hand count to an item prefab and attack slot whose
                /// animation is borrowed. Skills outside the six melee kinds listed return null, so
                /// unarmed and pickaxe attacks are not swapped. Example: a two-handed axe running
                /// attack uses Battleaxe's secondary.
                /// </summary>
                static (string prefab, bool secondary)? SourceFor(ItemDrop.ItemData w, Kind kind)
                {
                    var shared = w.m_shared;
                    // Left-handed two-handers count as wide too.
                    bool wide = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                    var type = shared.m_skillType;
                    if (type != Skills.SkillType.Swords && type != Skills.SkillType.Knives && type != Skills.SkillType.Axes && type != Skills.SkillType.Clubs && type != Skills.SkillType.Polearms && type != Skills.SkillType.Spears) return null;
                    if (kind == Kind.Jump)
                    {
                        return type == Skills.SkillType.Knives ? ("KnifeFlint", true)
                            : type == Skills.SkillType.Spears ? ("SpearBronze", false)
                            : wide || type == Skills.SkillType.Polearms ? ("SledgeIron", false) : ("MaceIron", true);
                    }
                    // The default arm covers Polearms, the only skill left after the filter above.
                    return type switch
                    {
                        Skills.SkillType.Swords => wide ? ("THSwordKrom", true) : ("KnifeFlint", true),
                        Skills.SkillType.Knives => ("KnifeFlint", true),
                        Skills.SkillType.Axes => wide ? ("Battleaxe", true) : ("MaceIron", true),
                        Skills.SkillType.Clubs => wide ? ("SledgeIron", false) : ("MaceIron", true),
                        Skills.SkillType.Spears => ("SpearBronze", false),
                        _ => ("AtgeirBronze", false),
                    };
                }
            }
        }
    }

    /// Damage multipliers on hits from melee weapons: crit (flanking), stagger bonus, biome creatures.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class CritPatch
    {
        /// <summary>
        /// Instance ID to the Time.time of that creature's last critical, shared by the sleep,
        /// stagger and backstab branches.
        /// </summary>
        static readonly Dictionary<int, float> lastCrit = new Dictionary<int, float>();

        /// <summary>
        /// Alters the hit before Character.Damage applies it; only melee hits by the local player
        /// on some other character are touched.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            var attacker = Player.m_localPlayer;
            if (attacker == null || hit == null || __instance == attacker || hit.GetAttacker() != attacker) return;
            if (!Melee(hit.m_skill)) return;
            StanceBreak.NoteHit(__instance);
            float dmgMul = 1f, stanceMul = 1f;
            AttackState.Bonuses(out float bonusDmg, out float bonusStance);
            dmgMul *= bonusDmg; stanceMul *= bonusStance;
            // A counter hit adds to the attack multiplier: 1.25 from a half charge becomes 1.4.
            if (__instance.InAttack())
            {
                dmgMul += CombatConfig2.CounterHitBonus.Value;
                stanceMul += CombatConfig2.CounterHitBonus.Value;
            }
            // Example with defaults: 3 × 1.3 = 3.9 for knives, 3 otherwise.
            float critMul = CombatConfig2.CritMultiplier.Value * (hit.m_skill == Skills.SkillType.Knives ? 1 + CombatConfig2.DaggerCritBonus.Value : 1);
            int id = __instance.GetInstanceID();
            // First when this creature has no recorded critical or its last one is more than 2.5 s
            // old.
            bool firstInStagger = !lastCrit.TryGetValue(id, out float lc) || Time.time - lc > 2.5f;

            if (StatusBuildup.IsAsleep(__instance) && Time.time >= StatusBuildup.Meters[__instance].SleepGrace)
            {
                // A sleeper takes the full multiplier even if it is a boss, and every such hit
                // wakes it (the burst's own hit, in the sleep grace, doesn't).
                dmgMul *= critMul;
                lastCrit[id] = Time.time;
                Critical(__instance, hit);
                StatusBuildup.Wake(__instance);
            }
            else if (__instance.IsStaggering())
            {
                // The first hit within 2.5 s gets half the critical multiplier (1.5 by default,
                // 1.95 for knives); later hits in that span are halved when OneCritPerStagger is
                // on.
                if (firstInStagger) // the first hit on a staggered enemy is a critical
                {
                    dmgMul *= critMul / 2;
                    lastCrit[id] = Time.time;
                    Critical(__instance, hit);
                }
                else if (CombatConfig2.OneCritPerStagger.Value) dmgMul *= 0.5f;
            }
            else if (CombatConfig2.Backstabs.Value && firstInStagger && !__instance.IsBoss() && (Behind(__instance, attacker) || TalismanEffects.KnifeSide(__instance, attacker, hit.m_skill)))
            {
                // Reached only with backstabs on, no critical in the last 2.5 s, a non-boss
                // target, and the attacker behind or on the talisman's knife side; an unalerted
                // target gets no multiplier from this branch.
                if (Alerted(__instance))
                {
                    // Example: the 3× critical scaled by the talisman factor from
                    // TalismanEffects.Backstab.
                    dmgMul *= critMul * TalismanEffects.Backstab(__instance, hit);
                    lastCrit[id] = Time.time;
                    Critical(__instance, hit);
                }
            }

            // Modify scales every damage type of the hit; an exact 1 skips the call.
            if (dmgMul != 1) hit.m_damage.Modify(dmgMul);
            if (stanceMul != 1) hit.m_staggerMultiplier *= stanceMul;
            // Bounds the table by clearing it wholesale past 200 entries, which also forgets
            // recent criticals.
            if (lastCrit.Count > 200) lastCrit.Clear();
        }

        /// <summary>
        /// Unarmed and pickaxe hits count as melee here even though SourceFor gives them no
        /// borrowed animation.
        /// </summary>
        static bool Melee(Skills.SkillType s) => s == Skills.SkillType.Swords || s == Skills.SkillType.Knives ||
            s == Skills.SkillType.Clubs || s == Skills.SkillType.Polearms || s == Skills.SkillType.Spears ||
            s == Skills.SkillType.Axes || s == Skills.SkillType.Unarmed || s == Skills.SkillType.Pickaxes;

        /// Behind = the attacker stands within BackstabAngle of the enemy's back (180° would be straight behind).
        internal static bool Behind(Character target, Character attacker)
        {
            // Both vectors are flattened, so height difference does not affect the angle.
            Vector3 toMe = attacker.transform.position - target.transform.position; toMe.y = 0;
            Vector3 facing = target.transform.forward; facing.y = 0;
            // With the default 50°, the angle from the target's facing to the attacker must exceed
            // 130°; attackers within 0.1 m are rejected because the direction is undefined.
            return toMe.sqrMagnitude > 0.01f && Vector3.Angle(facing, toMe) > 180f - CombatConfig2.BackstabAngle.Value;
        }

        static bool Alerted(Character c) // asleep enemies crit on their own (sleep awakening)
        {
            // A character without BaseAI counts as alerted.
            var ai = c.GetBaseAI();
            return ai == null || ai.IsAlerted();
        }

        /// <summary>
        /// Visual feedback only: the critical hit effect at the hit point and a "Critical" label
        /// 0.6 m above it; exceptions are reported through RhSafe.Swallowed and not rethrown.
        /// </summary>
        static void Critical(Character target, HitData hit)
        {
            try
            {
                target.m_critHitEffects.Create(hit.m_point, Quaternion.identity, target.transform);
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, hit.m_point + Vector3.up * 0.6f, "Critical");
            }
            catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\CombatCrits.cs"); }
        }
    }

    /// Parry windows: wider for bucklers, slightly tighter for other shields, none for tower shields.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class ParryPatch
    {
        /// <summary>
        /// Reads and writes Humanoid's private block timer, which the parry check compares against
        /// the 0.25 s bound.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = RhSafe.FieldRef<Humanoid, float>("m_blockTimer");
        static readonly MethodInfo Blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        /// <summary>
        /// __state stays NaN when the timer is untouched; otherwise it keeps the real value so
        /// Postfix can restore it, limiting the rewrite to this one BlockAttack call.
        /// </summary>
        static void Prefix(Humanoid __instance, out float __state)
        {
            __state = float.NaN;
            if (__instance != Player.m_localPlayer) return;
            if (!(Blocker.Invoke(__instance, null) is ItemDrop.ItemData blocker)) return;
            // A missing drop prefab gives an empty name, which matches neither Buckler nor Tower
            // and falls to the standard-shield branch.
            string prefab = blocker.m_dropPrefab ? blocker.m_dropPrefab.name : "";
            float t = BlockTimer(__instance);
            if (t < 0) return;
            // Example: a buckler block at t = 0.3 is within 0.25–0.35, so the timer is set to 0.24
            // and the block parries.
            if (prefab.Contains("Buckler") && t >= 0.25f && t < CombatConfig2.BucklerParryWindow.Value)
            {
                __state = t; BlockTimer(__instance) = 0.24f; // inside the standard parry window for this block
            }
            else if (CombatConfig2.TowerShieldsCantParry.Value && prefab.Contains("Tower") && t < 0.25f)
            {
                // Any tower-shield block under 0.25 s is pushed past the window, so tower shields
                // never parry while the option is on.
                __state = t; BlockTimer(__instance) = 0.3f; // past the parry window: a plain block
            }
            else if (!prefab.Contains("Buckler") && t >= CombatConfig2.ParryWindow.Value && t < 0.25f)
            {
                // Example: t = 0.22 with a 0.2 window becomes 0.3, a plain block; only t < 0.2
                // still parries.
                __state = t; BlockTimer(__instance) = 0.3f;
            }
        }

        /// <summary>
        /// Restores the real timer first; a successful block then stamps LastGuard, which
        /// StartPatch reads for guard counters.
        /// </summary>
        static void Postfix(Humanoid __instance, bool __result, float __state)
        {
            if (__instance != Player.m_localPlayer) return;
            if (!float.IsNaN(__state)) BlockTimer(__instance) = __state;
            if (__result) AttackState.LastGuard = Time.time;
        }
    }
}
