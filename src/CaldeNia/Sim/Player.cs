/*
 * Runs one player's movement and combat as a fixed-tick state machine. Step reads the buttons into
 * a one-slot request buffer, advances any air attack and weapon change, then hands the tick to
 * Ground, DoAct or DoAir according to State, and the handler that runs decides whether stamina
 * regenerates. Actions begun through Start carry a frame clock that DoAct advances and checks
 * against the action's cancel, hit and motion windows. Jumps, falls and attacks that run off
 * ledges pass through DoJump, DoAir, FallsOnInAct and Land, which share _jumpBase and _peak to
 * place the body and measure falls. Outgoing hits are read from the live blade through Sweep,
 * incoming ones go through ReceiveHit, and PoseState packs the visible state into bytes for other
 * machines and moves its clocks on between updates the way the sim does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaldeNia.Sim;

namespace CaldeNia.Sim
{
    /// <summary>The player's simulation: buttons in, state, motion and hits out, one tick at a time.</summary>
    public class Player
    {
        /// <summary>
        /// Sample points per blade sweep; Sweep places sample s at s quarters of the span, so with
        /// five samples the first sits on the older frame and the last on the current one.
        /// </summary>
        public const int SWEEP_STEPS = 5;
        /// <summary>
        /// Seconds a charge may keep growing past its charge window, read from the talisman effects
        /// each time it is used.
        /// </summary>
        public static float ChargeHoldExtra => IxleVik.TalismanEffects.ChargeHoldExtra;

        /// <summary>
        /// Frames of death before respawn; DeadT gains FRAME (.5) per tick, so this is 180 ticks,
        /// three seconds at the 60 ticks a second that TICK sets.
        /// </summary>
        const float RESPAWN_FRAMES = 90f;
        /// <summary>
        /// Turn rates in degrees per second; the sim converts them to radians and multiplies by
        /// TICK, so running turns 18 degrees a tick and sprinting 8.
        /// </summary>
        const float RUN_TURN = 1080f, SPRINT_TURN = 480f;
        const float TICK = 1f / 60f;        // seconds per tick
        const float FRAME = .5f;            // animation frames per tick
        const float FPS = 30f;              // animation frames per second
        /// <summary>
        /// At .5 frames a tick the dodge must be held 20 ticks before the hold counts as a sprint;
        /// a release before that buffers a dodge instead.
        /// </summary>
        const float SPRINT_AT = 10f;        // frames the dodge is held before it sprints
        /// <summary>
        /// Regeneration is 45 a second, .75 a tick, halved while guarding; the sprint drain of 11 a
        /// second is paid only on ticks spent sprinting in combat.
        /// </summary>
        const float STAMINA_PER_SECOND = 45f, SPRINT_STAMINA_DRAIN = 11f;
        /// <summary>
        /// Ground speed rises at ACCEL and falls at DECEL, both in metres per second each second;
        /// LOCKED_TURN is the turn rate toward a lock-on target in degrees per second.
        /// </summary>
        const float ACCEL = 26f, DECEL = 32f, LOCKED_TURN = 720f;
        /// <summary>
        /// Largest gap between feet and ground that still counts as standing; inside it the player
        /// is snapped down instead of starting to fall.
        /// </summary>
        const float GROUND_SNAP = .35f;
        /// <summary>
        /// GRAVITY comes off the vertical velocity once a tick, which at 60 ticks is 18 metres per
        /// second each second; descent is capped at TERMINAL_VELOCITY.
        /// </summary>
        const float GRAVITY = .3f, TERMINAL_VELOCITY = 40f;
        /// <summary>
        /// Fall heights are measured from _peak at landing. A drop of DEATH_FALL or more kills;
        /// from FALL_DAMAGE_FROM the damage grows linearly, e.g. 18 metres gives t = (18 - 16) / 4
        /// = .5 and costs MAX_HP * (.3 + .6 * .5), 60 percent of full health.
        /// </summary>
        const float DEATH_FALL = 20f, FALL_DAMAGE_FROM = 16f, MIN_FALL_DAMAGE = .3f, FALL_DAMAGE_SPREAD = .6f;
        /// <summary>
        /// A hit counts as in front within GUARD_ANGLE degrees either side of the facing; a shield
        /// block opens a guard-counter window of GUARD_COUNTER_FRAMES, 40 ticks.
        /// </summary>
        const float GUARD_ANGLE = 80f, GUARD_COUNTER_FRAMES = 20f;
        const float PI = 3.1415927f;

        /// <summary>
        /// Adjustable turn rates in degrees per second that Ground uses for running and sprinting;
        /// they start at the constant values.
        /// </summary>
        public float TurnRun = RUN_TURN;
        public float TurnSprint = SPRINT_TURN;
        /// <summary>
        /// HeavyLandingFall is the drop in metres from which a plain landing becomes LandHeavy;
        /// CrouchCancelAt is the fraction of an attack's length at which a queued crouch ends it.
        /// </summary>
        public float HeavyLandingFall = 8f;
        public float CrouchCancelAt = .9f;

        public Vec3 Pos;
        public float Yaw;                  // radians - the facing AND the heading; the sim holds no Unity type
        public float Hp, Stamina;
        /// <summary>
        /// Whatever the state handler returned on the last Step that reached it; true means stamina
        /// was refilled that tick.
        /// </summary>
        public bool Regenerating { get; private set; }

        /// <summary>
        /// State picks which handler Step runs; Act holds the running action's clock and bitmasks,
        /// Air holds the velocity and flags of a flight, and DeadT counts frames since death.
        /// </summary>
        public StateKind State;
        public Act Act;
        public Air Air;
        public float DeadT;

        /// <summary>
        /// Speed is a scalar along MoveDir used on the ground; actions move by their own motion
        /// curves and set Speed again when they exit.
        /// </summary>
        public float Speed;                // m/s
        public Vec3 MoveDir;
        public bool Sprinting, Crouching, Guarding;
        /// <summary>
        /// Load selects the roll variant in StartDodge and survives respawn, since Step copies it
        /// back over the reset.
        /// </summary>
        public Load Load;

        public int Weapon;                 // the weapon in the right hand
        public int Left;                   // the weapon or shield in the left hand
        public int Ash = -1;               // the weapon skill
        /// <summary>
        /// Grip decides which weapon supplies the moveset and whether the left button guards; a
        /// swap changes it once its Apply frame is reached.
        /// </summary>
        public Grip Grip;
        /// <summary>
        /// Multipliers: SprintScale on sprint speed, JumpScale on jump height, AttackRate and
        /// DodgeRate on how fast attack and dodge clocks run, MoveScale on non-sprint ground speed.
        /// </summary>
        public float SprintScale = 1f, JumpScale = 1f, AttackRate = 1f, DodgeRate = 1f, MoveScale = 1f;
        public bool InCombat;

        /// <summary>
        /// One pending request at a time: each accepted press overwrites it, and the state handlers
        /// take it once the current action reaches the matching cancel frame.
        /// </summary>
        public Req? Buffer;
        /// <summary>
        /// Air attack running on top of a jump or fall; it is a nullable value, so code that
        /// changes it works on a copy and assigns it back.
        /// </summary>
        public AirAttack? AirAttackState;
        /// <summary>
        /// Weapon or grip change in progress; it ticks alongside any state and clears on its own
        /// Total.
        /// </summary>
        public Swap? SwapState;

        /// <summary>
        /// Seconds of hit stop left; while positive, Step reads buttons but advances nothing else.
        /// </summary>
        public float HitStop;
        public Vec3 Spawn;

        /// <summary>
        /// _guardT counts frames the guard has been held and restarts when it drops; _guardCounter
        /// counts down the frames a guard counter stays available.
        /// </summary>
        float _guardT, _guardCounter;
        /// <summary>
        /// Frames since the heavy button was released; starting at 999 means the first heavy press
        /// is never held back by HeavyDebounce.
        /// </summary>
        float _sinceHeavyUp = 999f;
        /// <summary>
        /// Frames the dodge button has been held; compared against SPRINT_AT to tell a dodge tap
        /// from a sprint hold.
        /// </summary>
        float _dodgeHold;
        /// <summary>
        /// Marks a press that can still turn into a dodge on release; a feint or SprintOn clears it
        /// so that press buffers nothing.
        /// </summary>
        bool _dodgeArmed;
        /// <summary>
        /// Set when sprint stamina runs out; sprinting stays off until the dodge button is
        /// released.
        /// </summary>
        bool _sprintSpent;
        /// <summary>
        /// _jumpBase is the height a jump's curve is added to; _peak is the highest point since
        /// leaving the ground, from which Land subtracts the ground height to get the fall.
        /// </summary>
        float _jumpBase, _peak;

        // === Toggles ===
        public bool GuardWhileSprinting, EmptyHandGuards, ExternalFallDamage, MoveAlongWish, PairedCrouchAttack;
        public bool EarlyRollAttacks, QueueCrouch;
        public bool KeepTwoHandRight;
        public bool NoAirJumpBuffer, JumpAttackChains;
        /// <summary>
        /// Frames after a heavy release in which a new heavy press is ignored; zero or less turns
        /// the check off.
        /// </summary>
        public float HeavyDebounce;
        public bool PairedOnLight;
        /// <summary>
        /// When positive, rolls, crouch rolls and backsteps are invincible from frame 0 up to this
        /// many frames plus any talisman extra, in place of the action's own window.
        /// </summary>
        public float DodgeIframes;
        public bool NoFlinch;
        /// <summary>
        /// MinLandingFall, StopLandingFall and HeavyLandingFall pick the action for a plain landing
        /// in Land; StepDown is a drop the ground follower still walks down instead of falling.
        /// </summary>
        public float MinLandingFall, StopLandingFall, StepDown;
        public bool LightLandings;
        /// <summary>
        /// AirSpeed and AirAccel steer in the air and are off at zero, MaxFallSpeed caps descent
        /// when positive, and JumpTurnFrames is how long into a jump the stick still sets the
        /// facing outright.
        /// </summary>
        public float AirSpeed, AirAccel, MaxFallSpeed, JumpTurnFrames;
        public bool InstantJump;
        /// <summary>
        /// Jump height in metres; when positive, StartJump rescales JumpScale so the chosen jump
        /// peaks at it.
        /// </summary>
        public float JumpHeight;
        public bool InstantSprint, NoAirAttackBuffer, LandFollowUps, LandInPlace, ResumeAirAttacks, FallAttacks, AttacksOffLedges;
        /// <summary>
        /// True while an attack carries on after running off a ledge; FallsOnInAct moves the body
        /// down using _actFallVel as the vertical speed in metres per second.
        /// </summary>
        public bool ActFalling;
        float _actFallVel;
        public const float FALL_ATTACK_HEIGHT = 1f;
        /// <summary>
        /// Optional veto for starting an attack; it is called through ?., so a null hook counts as
        /// affordable and only an explicit false refuses.
        /// </summary>
        public Func<ActionId, bool> CanAfford;
        /// <summary>
        /// The same veto for air attacks, given the moveset and the air attack's definition.
        /// </summary>
        public Func<Moveset, AirAttackDef, bool> CanAffordAir;
        /// <summary>
        /// Radians by which Sweep tips the blade about a horizontal axis AIM_PIVOT metres up; zero
        /// leaves the blade as defined.
        /// </summary>
        public float AimPitch;
        public const float AIM_PIVOT = 1f;
        /// <summary>
        /// Frames at a backstep's start during which the stick, without a lock, sets the facing
        /// outright.
        /// </summary>
        public float ReverseBackstepFrames;
        /// <summary>
        /// Degrees per second the backstep attack turns toward the stick before its first hit; zero
        /// turns this off.
        /// </summary>
        public float BackstepAttackTurn;
        /// <summary>
        /// Set by a crouch press made off the ground when QueueCrouch is on; Ground flips the
        /// crouch from it, and DoAct uses it to end an attack early.
        /// </summary>
        bool _crouchQueued;

        /// <summary>
        /// Starts at spawn with full health and stamina through the same Reset that respawn uses.
        /// </summary>
        public Player(Vec3 spawn) { Reset(spawn); }

        /// <summary>How far the current charge has filled, 0 to 1.</summary>
        public float ChargeFraction() =>
            State != StateKind.Act || !Act.Id.IsAttack || Act.ChargeFull <= 0f ? 0f : F.Min(1f, Act.Held / Act.ChargeFull);

        /// <summary>
        /// The charged heavy openers; only these grow Held and pause the clock past the charge
        /// window in DoAct.
        /// </summary>
        public static bool IsChargeKind(ActionId id) =>
            id.IsAttack && (id.Kind == AttackKind.Heavy1Charge || id.Kind == AttackKind.Heavy2Charge);

        /// <summary>
        /// The full heavy swings a released charge turns into; DoAct copies the charge's Held and
        /// ChargeFull onto them.
        /// </summary>
        public static bool IsHeavyRelease(ActionId id) =>
            id.IsAttack && (id.Kind == AttackKind.Heavy1 || id.Kind == AttackKind.Heavy2);

        /// <summary>
        /// Puts the runtime state back to its spawn values; Load is overwritten here, so the
        /// respawn path in Step saves and restores it. Toggles, tunables, scale multipliers, Ash
        /// and the hooks are not touched.
        /// </summary>
        void Reset(Vec3 spawn)
        {
            Pos = spawn; Yaw = 0; Hp = ErData.MAX_HP; Stamina = ErData.MAX_STAMINA;
            State = StateKind.Ground; Act = default; Air = default; DeadT = 0; Speed = 0; MoveDir = Vec3.UnitZ;
            Sprinting = Crouching = Guarding = false;
            Load = Load.Medium; Weapon = ErData.DEFAULT_WEAPON; Left = ErData.SHIELD; Grip = Grip.OneHand;
            InCombat = false;
            Buffer = null; AirAttackState = null; SwapState = null;
            HitStop = 0; Spawn = spawn;
            _guardT = _guardCounter = _dodgeHold = 0; _dodgeArmed = _sprintSpent = _crouchQueued = false;
            // Both start at spawn height so the first fall is measured from there.
            _jumpBase = _peak = spawn.Y;
        }

        /// <summary>
        /// One hand uses the right weapon's one-handed set; two-handing uses the chosen hand's
        /// weapon in its two-handed set, e.g. TwoHandLeft gives Moveset(Left, true).
        /// </summary>
        public Moveset Moveset() =>
            Grip == Grip.OneHand ? new Moveset(Weapon, false) :
            Grip == Grip.TwoHandRight ? new Moveset(Weapon, true) :
            new Moveset(Left, true);

        /// <summary>
        /// Paired needs one-handing, the same weapon in both hands, and a moveset with
        /// PairedLight1; otherwise the left hand acts on its own set.
        /// </summary>
        public bool Paired() => Grip == Grip.OneHand && Left == Weapon && Moveset().Has(AttackKind.PairedLight1);

        /// <summary>
        /// Two-handing or a shield in the left hand means guard; otherwise the left button attacks
        /// unless GuardsWithRight lets the right weapon guard.
        /// </summary>
        public LeftButton LeftButtonDoes()
        {
            if (Grip != Grip.OneHand) return LeftButton.Guard;
            if (Left == ErData.SHIELD) return LeftButton.Guard;
            return GuardsWithRight() ? LeftButton.Guard : LeftButton.Attack;
        }
        /// <summary>
        /// The right weapon guards when it is not a fist and either the left hand is a fist with
        /// EmptyHandGuards on, or both hands match with PairedOnLight on, in which case the light
        /// button does the paired attacks.
        /// </summary>
        public bool GuardsWithRight() => Grip == Grip.OneHand && Weapon != ErData.FIST && (
            (EmptyHandGuards && Left == ErData.FIST) || (PairedOnLight && Left == Weapon));

        /// <summary>The left hand's attack: the paired set when both hands hold the same weapon,
        /// else the left weapon's own.</summary>
        ActionId? PickLeft(AttackKind[] paired, AttackKind[] single)
        {
            // With matching weapons the paired kinds are searched in the current moveset.
            if (Paired()) return Pick(paired);
            // Otherwise the left weapon's one-handed set is searched in the order given; null when
            // it has none of the kinds.
            var set = new Moveset(Left, false);
            foreach (var k in single) if (set.Has(k)) return ActionId.Attack(set, k);
            return null;
        }

        /// <summary>
        /// Returns the first kind the current moveset has, in the order given, so later kinds act
        /// as fallbacks; null when none are present.
        /// </summary>
        ActionId? Pick(params AttackKind[] kinds)
        {
            var set = Moveset();
            foreach (var k in kinds) if (set.Has(k)) return ActionId.Attack(set, k);
            return null;
        }

        public Vec3 Facing() => SimMath.DirOf(Yaw);
        /// <summary>
        /// Horizontal perpendicular to the facing, used as the X axis of blade points and sideways
        /// motion; facing (0,0,1) gives (1,0,0).
        /// </summary>
        Vec3 LeftDir() { var f = Facing(); return new Vec3(f.Z, 0f, -f.X); }

        public bool IsDead => State == StateKind.Dead;
        /// <summary>
        /// Counts the Air state, an attack falling off a ledge, and a jump action once its curve
        /// has lifted; a jump still in its take-off frames counts as grounded.
        /// </summary>
        public bool Airborne() => State == StateKind.Air || (State == StateKind.Act &&
            (ActFalling ||
             Act.Id.Tag == ActionTag.Jump && Act.Id.Def().UpAt(Act.F) > 0));

        public bool Invincible()
        {
            // Dead is always invincible; otherwise only actions carry i-frames.
            switch (State)
            {
                case StateKind.Act:
                {
                    // A set dodge i-frame count replaces the action's own window.
                    if (DodgeIframes > 0 && (Act.Id.Tag == ActionTag.Roll || Act.Id.Tag == ActionTag.CrouchRoll || Act.Id.Tag == ActionTag.Backstep))
                        return Act.F < DodgeIframes + IxleVik.TalismanEffects.ExtraIframes(this);
                    // Otherwise the action's own window from IframesFrom up to IframesTo applies,
                    // lengthened by the talisman extra only for rolls and backsteps.
                    var d = Act.Id.Def();
                    float extra = Act.Id.IsRollLike || Act.Id.Tag == ActionTag.Backstep
                        ? IxleVik.TalismanEffects.ExtraIframes(this) : 0f;
                    // The extra is added only to a non-empty window: 4 to 16 with 3 extra runs to
                    // 19, while a 0 to 0 window stays shut.
                    return Act.F >= d.IframesFrom && Act.F < d.IframesTo + (d.IframesTo > d.IframesFrom ? extra : 0f);
                }
                case StateKind.Dead: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Starts the item or grease use only from standing ground and when the data defines that
        /// action; false means nothing started.
        /// </summary>
        public bool StartUse(bool grease = false)
        {
            var id = grease ? ActionId.UseGrease : ActionId.UseItem;
            if (State != StateKind.Ground || Airborne() || ErData.Action(id) == null) return false;
            Start(id); return true;
        }

        /// <summary>
        /// Puts the player straight into a sprint: the hold counts as already past SPRINT_AT and is
        /// disarmed, so the later release buffers no dodge.
        /// </summary>
        public void SprintOn() { _dodgeHold = SPRINT_AT; _dodgeArmed = false; Sprinting = true; }
        /// <summary>
        /// ReceiveHit uses this to block frontal hits with the raised guard.
        /// </summary>
        public bool GuardUp() => Guarding && _guardT >= 0;
        /// <summary>
        /// Some attacks carry a guard window from GuardFrom up to GuardTo; ReceiveHit blocks
        /// frontal hits during it without leaving the attack.
        /// </summary>
        public bool AttackGuard()
        { if (State != StateKind.Act) return false; var d = Act.Id.Def(); return Act.F >= d.GuardFrom && Act.F < d.GuardTo; }
        public bool GuardCounterReady() => _guardCounter > 0;
        public float GuardT => _guardT;
        public float DodgeHold => _dodgeHold;

        /// <summary>
        /// The hit the blade carries this tick, swept from last tick's blade position to now, or
        /// null. An air attack is checked before the ground action and borrows the damage values of
        /// its landing attack's first hit.
        /// </summary>
        public ActiveHit ActiveHitNow()
        {
            if (AirAttackState is AirAttack a)
            {
                var d = a.Def;
                // The air window counts once per air attack unless LandFollowUps lets it keep
                // striking after HitDone.
                bool reaching = (LandFollowUps || !a.HitDone) && a.F >= d.From && a.F < d.To;
                var landing = a.Moveset.Attack(LandingOf(a));
                var first = landing?.FirstHit;
                // Without a landing attack or a first hit in it there are no damage values to
                // borrow.
                if (first is null) return null;
                var hit = new ActiveHit { Attack = a.Moveset.Info.Attack, Mv = first.Mv, GuardDamage = first.GuardDamage, Stop = first.Stop, Radius = d.Radius };
                // The sweep runs even outside the window; a blade with no pose at a sampled frame
                // makes the answer null.
                if (!Sweep(d.Blade, d.From, a.F, FRAME * d.SpeedAt(a.F), hit)) return null;
                return reaching ? hit : null;
            }
            // On the ground only an attack action with a live, not yet landed hit produces one.
            if (State != StateKind.Act || !Act.Id.IsAttack) return null;
            var h = LiveHit(Act, out var full);
            if (h < 0) return null;
            var live = new ActiveHit { Attack = Act.Id.Moveset.Info.Attack, Mv = full.Mv, GuardDamage = full.GuardDamage, Stop = full.Stop, Radius = full.Radius };
            // The sweep covers one tick of clock at the speed DoAct advances it, AttackRate
            // included, so consecutive ticks leave no gap in the arc.
            if (!Sweep(full.Blade, full.From, Act.F,
                FRAME * Act.Id.Def().SpeedAt(Act.F) * (Act.Id.IsAttack ? AttackRate : 1f), live))
                return null;
            return live;
        }

        /// <summary>Hit i of the current attack, while its window is live.</summary>
        public ActiveHit WindowHit(int i)
        {
            if (State != StateKind.Act || !Act.Id.IsAttack) return null;
            var hits = Act.Id.Def().Hits;
            float pad = FRAME * Act.Id.Def().SpeedAt(Act.F);
            // Unlike ActiveHitNow this ignores the Landed bits and stays live one tick's pad past
            // the hit's To, so the last stretch of the swing is still swept; with To 12 and pad .5
            // it answers up to F 12.5 and sweeps only to frame 12.
            if (i < 0 || i >= hits.Length || Act.F < hits[i].From || Act.F - pad >= hits[i].To) return null;
            var h = hits[i];
            var hit = new ActiveHit { Attack = Act.Id.Moveset.Info.Attack, Mv = h.Mv, GuardDamage = h.GuardDamage, Stop = h.Stop, Radius = h.Radius };
            // Swept in act-frame space through the hit's own end.
            if (!Sweep(h.Blade, h.From, F.Min(Act.F, h.To), pad, hit)) return null;
            return hit;
        }

        /// <summary>
        /// Fills into.SweepA and into.SweepB with SWEEP_STEPS world positions of the blade's two
        /// ends between frame - step and frame, never earlier than from. False when the blade has
        /// no pose at a sampled frame, which callers turn into no hit.
        /// </summary>
        bool Sweep(float[][] blade, float from, float frame, float step, ActiveHit into)
        {
            var f = Facing(); var sd = LeftDir();
            float older = F.Max(frame - step, from);
            for (int s = 0; s < SWEEP_STEPS; s++)
            {
                // E.g. older 10 and frame 12 give samples at 10, 10.5, 11, 11.5 and 12.
                float f0 = older + (frame - older) * s / 4;
                if (!ActionDef.BladeAt(blade, from, f0, out var p0, out var p1)) return false;
                // Aim pitch tips both points about the pivot before they are placed in the world.
                if (AimPitch != 0) { p0 = Pitched(p0); p1 = Pitched(p1); }
                // Blade X lies along LeftDir, Y is up and Z along the facing, all offset from the
                // player's position.
                into.SweepA[s] = Pos + sd * p0.X + Vec3.UnitY * p0.Y + f * p0.Z;
                into.SweepB[s] = Pos + sd * p1.X + Vec3.UnitY * p1.Y + f * p1.Z;
            }
            return true;
        }

        /// <summary>
        /// Rotates a point in the up-and-forward plane by AimPitch about the height AIM_PIVOT,
        /// keeping X; at pitch zero cos is 1 and sin 0, so the point comes back unchanged.
        /// </summary>
        Vec3 Pitched(Vec3 v)
        {
            float ca = F.Cos(AimPitch), sa = F.Sin(AimPitch);
            float dy = v.Y - AIM_PIVOT;
            return new Vec3(v.X, AIM_PIVOT + dy * ca + v.Z * sa, v.Z * ca - dy * sa);
        }

        /// <summary>The first live hit not yet landed; -1 when there is none.</summary>
        public static int LiveHit(Act a, out Hit hit)
        {
            // Walks the hits in order and returns the first whose window holds F and whose Landed
            // bit is clear, so once hit i lands an overlapping later hit takes over; bit i of
            // Landed stands for hit i.
            var hits = a.Id.Def().Hits;
            for (int i = 0; i < hits.Length; i++)
                if (a.F >= hits[i].From && a.F < hits[i].To && (a.Landed & (1U << i)) == 0) { hit = hits[i]; return i; }
            hit = null; return -1;
        }

        /// <summary>The bits for the landing attack's hits that start before its first hit ends.</summary>
        public static uint SwingHits(ActionDef landing)
        {
            // A hit belongs to the opening swing when it begins before the first hit ends; hits
            // starting at 10, 12 and 20 with the first ending at 14 give bits 0 and 1. Only 32
            // hits fit the mask, and no first hit gives 0.
            var opener = landing.FirstHit;
            uint bits = 0;
            for (int i = 0; i < landing.Hits.Length && i < 32; i++) if (opener != null && landing.Hits[i].From < opener.To) bits |= 1U << i;
            return bits;
        }

        /// <summary>The index of the first landing-attack hit that starts after the air window ends, and
        /// the landing attack those hits come from; -1 when there is none.</summary>
        public static int LaterBlow(AirAttack at, out ActionDef full)
        {
            // Looks the landing attack up from the moveset; -1 when it or the air definition is
            // missing.
            full = at.Moveset.Attack(LandingOf(at));
            if (full == null || at.Def == null) return -1;
            for (int i = 0; i < full.Hits.Length; i++)
                if (full.Hits[i].From >= at.Def.To - .5f) return i;
            return -1;
        }

        /// <summary>A later hit of the landing attack, swept while still in the air, on the hit's own window.</summary>
        public ActiveHit AirBlowHit(int i)
        {
            if (AirAttackState is not AirAttack a) return null;
            int first = LaterBlow(a, out var full);
            // Hits before the first later blow belong to the air window itself, so they are
            // refused here.
            if (first < 0 || i < first || i >= full.Hits.Length) return null;
            var h = full.Hits[i];
            float pad = FRAME * a.Def.SpeedAt(a.F);
            // The pad is one tick of the air attack's clock, so as in WindowHit the hit stays live
            // that far past its To.
            if (a.F < h.From || a.F - pad >= h.To) return null;
            var hit = new ActiveHit { Attack = a.Moveset.Info.Attack, Mv = h.Mv, GuardDamage = h.GuardDamage, Stop = h.Stop, Radius = h.Radius };
            if (!Sweep(h.Blade, h.From, F.Min(a.F, h.To), pad, hit)) return null;
            return hit;
        }

        /// <summary>
        /// Every landing kind an air attack can turn into, full or short.
        /// </summary>
        public static bool IsJumpLanding(AttackKind k) =>
            k == AttackKind.JumpLightLand || k == AttackKind.JumpLightLandShort ||
            k == AttackKind.JumpHeavyLand || k == AttackKind.JumpHeavyLandShort ||
            k == AttackKind.PairedJumpLand || k == AttackKind.PairedJumpLandShort;

        /// <summary>The landing attack an air attack comes down as.</summary>
        public static AttackKind LandingOf(AirAttack attack) =>
            attack.Paired ? AttackKind.PairedJumpLand
                          : attack.Heavy ? AttackKind.JumpHeavyLand : AttackKind.JumpLightLand;

        /// <summary>
        /// An air attack records one landed hit for its whole window; a ground attack sets the
        /// Landed bit of its current live hit so LiveHit moves on to the next.
        /// </summary>
        public void MarkHit()
        {
            if (AirAttackState is AirAttack a) { a.HitDone = true; AirAttackState = a; return; }
            if (State == StateKind.Act) { int i = LiveHit(Act, out _); if (i >= 0) Act.Landed |= 1U << i; }
        }

        /// <summary>
        /// One tick of TICK seconds. Buttons are read even during hit stop so presses are not lost,
        /// the air attack and swap clocks run before the state handler that may end them, and
        /// stamina refills last from the handler's answer.
        /// </summary>
        public void Step(Input inp, ILevel level, Vec3? target, bool inCombat)
        {
            InCombat = inCombat;

            if (State == StateKind.Dead)
            {
                // Death only counts time; at RESPAWN_FRAMES Reset runs with Load carried over, and
                // the next Step starts on the ground.
                DeadT += FRAME;
                if (DeadT >= RESPAWN_FRAMES) { var load = Load; Reset(Spawn); Load = load; }
                return;
            }

            ReadButtons(inp);

            if (HitStop > 0) { HitStop -= TICK; return; }

            // The counter window drains half a frame a tick, stopping at zero.
            _guardCounter = F.Max(_guardCounter - FRAME, 0);

            if (AirAttackState is AirAttack a)
            {
                // The air attack advances on its own speed curve, independent of the jump or fall
                // beneath it.
                a.F += FRAME * a.Def.SpeedAt(a.F);
                AirAttackState = a;
            }

            if (SwapState is Swap sw)
            {
                var sd = ErData.Swap(sw.Kind);
                sw.F += FRAME;
                // The new grip and weapons take hold once, on the first tick at or past Apply; the
                // swap then runs on to its Total before clearing.
                if (!sw.Applied && sw.F >= sd.Apply)
                { Grip = sw.Grip; Weapon = sw.Weapon; Left = sw.Left; sw.Applied = true; }
                SwapState = sw.F < sd.Total ? sw : (Swap?)null;
            }

            // Each handler moves the player and reports whether this tick regenerates stamina.
            bool regenerating = State switch
            {
                StateKind.Ground => Ground(inp, level, target),
                StateKind.Act => DoAct(Act, inp, level, target),
                StateKind.Air => DoAir(Air, inp, level, target.HasValue),
                _ => false
            };
            Regenerating = regenerating;
            // Regeneration is .75 a tick, .375 while guarding, capped at MAX_STAMINA.
            if (regenerating)
                Stamina = F.Min(Stamina + STAMINA_PER_SECOND * (Guarding ? .5f : 1f) * TICK, ErData.MAX_STAMINA);
        }

        /// <summary>
        /// Turns this tick's presses into Buffer and the dodge-hold counters; it never starts an
        /// action itself.
        /// </summary>
        void ReadButtons(Input inp)
        {
            bool bufferOpen = true, dodgeWhileHeld = true;
            // During an action new requests are taken only from its InputFrom frame and a dodge
            // only from InputDodgeFrom; jumps keep both open throughout.
            if (State == StateKind.Act && Act.Id.Tag != ActionTag.Jump)
            {
                var def = Act.Id.Def();
                // EarlyRollAttacks opens the buffer at any frame of a roll or backstep.
                bool early = EarlyRollAttacks && (Act.Id.IsRollLike || Act.Id.Tag == ActionTag.Backstep);
                bufferOpen = Act.F >= def.InputFrom || early;
                dodgeWhileHeld = Act.F >= def.InputDodgeFrom;
            }

            // Off the ground a crouch press flips the queued crouch, so two presses cancel out.
            if (QueueCrouch && inp.Crouch && State != StateKind.Ground) _crouchQueued = !_crouchQueued;
            // Narrower than Airborne(): any jump action counts, lifted or not, and a ledge fall
            // inside an attack does not.
            bool airborne = State == StateKind.Air || (State == StateKind.Act && Act.Id.Tag == ActionTag.Jump);
            // Releasing heavy resets the count, and each other tick adds half a frame; with a
            // debounce of 4 a press needs 9 ticks since the release, when the count reaches 4.5.
            _sinceHeavyUp = inp.Heavy.Released ? 0f : _sinceHeavyUp + FRAME;
            bool heavy = inp.Heavy.Pressed && (!(HeavyDebounce > 0) || _sinceHeavyUp > HeavyDebounce);
            // A press arms the dodge and starts the hold; InstantSprint counts it as a sprint hold
            // at once unless the button also came up in the same tick.
            if (inp.Dodge.Pressed) { _dodgeHold = InstantSprint && !inp.Dodge.Released ? SPRINT_AT : 0; _dodgeArmed = true; }
            if (inp.Dodge.Held) _dodgeHold += FRAME;
            // On release a short armed hold buffers a dodge even while the rest of the buffer is
            // shut, a long hold was a sprint and buffers nothing, and the sprint lockout clears.
            if (inp.Dodge.Released)
            {
                if (_dodgeArmed && _dodgeHold < SPRINT_AT && dodgeWhileHeld) Buffer = Req.Dodge;
                _dodgeArmed = false; _dodgeHold = 0; _sprintSpent = false;
            }

            // NoAirAttackBuffer refuses attack requests while an air attack runs.
            bool bufferAttack = !NoAirAttackBuffer || AirAttackState is null;
            if (!bufferOpen) return;

            // Later lines overwrite earlier ones, so on a tick with several presses light beats
            // left, left beats heavy and heavy beats jump.
            if (inp.Jump.Pressed && !(NoAirJumpBuffer && airborne)) Buffer = Req.Jump;
            if (heavy && bufferAttack) Buffer = Req.Heavy;
            if (inp.Guard.Pressed && LeftButtonDoes() == LeftButton.Attack && bufferAttack) Buffer = Req.Left;
            // With PairedOnLight and matching weapons the light button asks for the left hand's
            // paired attack.
            if (inp.Light.Pressed && bufferAttack) Buffer = PairedOnLight && Paired() ? Req.Left : Req.Light;
        }

        /// <summary>True while a weapon change is still too early to act out of.</summary>
        public bool SwapBusy()
            => SwapState is Swap s && s.F < ErData.Swap(s.Kind).StartLen + ErData.Swap(s.Kind).FreeFrom;

        /// <summary>
        /// The dodge still down after a hold of SPRINT_AT frames or more means sprint.
        /// </summary>
        bool SprintHeld(Input inp) => inp.Dodge.Held && _dodgeHold >= SPRINT_AT;

        /// <summary>
        /// Standing, walking, running or sprinting. A buffered request starts its action first;
        /// otherwise swaps, crouch, sprint, guard, speed and facing are updated and the player
        /// slides along MoveDir. Returns whether stamina regenerates.
        /// </summary>
        bool Ground(Input inp, ILevel level, Vec3? target)
        {
            bool hasWish = inp.Wish(out var wish);

            // A crouch queued in the air or during an action flips the crouch on the first ground
            // tick.
            if (_crouchQueued) { _crouchQueued = false; Crouching = !Crouching; }

            // Requests wait while a swap is busy; once taken, a request is lost if stamina is
            // empty, since Buffer clears before that check.
            if (!SwapBusy() && Buffer is Req req)
            {
                Buffer = null;
                if (Stamina > 0)
                {
                    if (req == Req.Dodge) { StartDodge(hasWish ? wish : (Vec3?)null, target); return false; }
                    if (req == Req.Jump) { StartJump(inp, target); return false; }
                    // The attack depends on the stance: sprint and crouch variants first, falling
                    // back to the plain opener when the moveset lacks them.
                    ActionId? act = req switch
                    {
                        Req.Left => Sprinting ? PickLeft(new[] { AttackKind.PairedRun, AttackKind.PairedLight1 }, new[] { AttackKind.LeftLight1 })
                            : Crouching && PairedCrouchAttack ? PickLeft(new[] { AttackKind.PairedRoll, AttackKind.PairedLight1 }, new[] { AttackKind.LeftLight1 })
                            : PickLeft(new[] { AttackKind.PairedLight1 }, new[] { AttackKind.LeftLight1 }),
                        Req.Light =>
                            Sprinting ? Pick(AttackKind.RunLight, AttackKind.Light1)
                            : Crouching ? Pick(AttackKind.CrouchAttack, AttackKind.RollAttack, AttackKind.Light1)
                            : Pick(AttackKind.Light1),
                        _ => Sprinting ? Pick(AttackKind.RunHeavy, AttackKind.Heavy1Charge)
                            : GuardCounterReady() ? Pick(AttackKind.GuardCounter, AttackKind.Heavy1Charge)
                            : Pick(AttackKind.Heavy1Charge, AttackKind.Heavy1),
                    };
                    // A weapon skill, when one is set and defined for this weapon, replaces the
                    // heavy opener.
                    if (req == Req.Heavy && SkillStart() is ActionId skill) act = skill;
                    if (act is ActionId id) { Start(id); return false; }
                }
            }

            // Switch grasp
            if (SwapState is null)
            {
                // The return-to-one-hand swap that fits the current two-hand grip.
                var other = Grip == Grip.TwoHandLeft ? SwapKind.ToOneHandFromLeft : SwapKind.ToOneHandFromRight;
                bool wantsSwap = true;
                // Defaults keep the current grip and weapons; each input branch changes only what
                // its swap alters.
                var plainSwap = SwapKind.ToTwoHandRight; var after = Grip; var weapon = Weapon; var left = Left;
                // With KeepTwoHandRight both two-hand inputs do nothing while the right weapon is
                // two-handed.
                if (KeepTwoHandRight && Grip == Grip.TwoHandRight && (inp.TwoHandRight || inp.TwoHandLeft)) wantsSwap = false;
                else if (inp.TwoHandRight)
                {
                    if (Grip == Grip.TwoHandRight) { plainSwap = other; after = Grip.OneHand; }
                    else { plainSwap = SwapKind.ToTwoHandRight; after = Grip.TwoHandRight; }
                }
                else if (inp.TwoHandLeft)
                {
                    if (Grip == Grip.TwoHandLeft) { plainSwap = other; after = Grip.OneHand; }
                    else { plainSwap = SwapKind.ToTwoHandLeft; after = Grip.TwoHandLeft; }
                }
                else if (inp.NextWeapon) { plainSwap = SwapKind.NextWeapon; weapon = (Weapon + 1) % ErData.SHIELD; }
                else if (inp.NextLeft && Grip == Grip.OneHand) { plainSwap = SwapKind.NextLeft; left = NextLeftHand(Left); }
                else wantsSwap = false;
                // The swap is only recorded here and Step applies it at its Apply frame; right
                // weapons cycle through indices below ErData.SHIELD, wrapping to 0, and the left
                // hand cycles only when one-handing.
                if (wantsSwap) SwapState = new Swap { Kind = plainSwap, Grip = after, Weapon = weapon, Left = left };
            }

            // Each crouch press toggles the crouch.
            if (inp.Crouch) Crouching = !Crouching;

            // Sprint from the held roll, drained per tick it actually runs in combat.
            bool wasSprint = Sprinting;
            // Sprinting needs the held dodge, a stick direction, stamina, and no lockout from
            // running dry earlier in the same hold.
            Sprinting = SprintHeld(inp) && hasWish && !_sprintSpent && Stamina > 0;
            if (Sprinting)
            {
                Crouching = false;
                // Out of combat sprinting is free; in combat it drains each tick and, on reaching
                // zero, stops and locks out until the dodge button is released.
                if (InCombat)
                {
                    Stamina -= SPRINT_STAMINA_DRAIN * TICK;
                    if (Stamina <= 0) { Stamina = 0; Sprinting = false; _sprintSpent = true; }
                }
            }

            // Dropping the stick from a sprint above run speed plays SprintStop, unless guarding
            // while sprinting is allowed and held; that tick counts as regenerating.
            if (wasSprint && !hasWish && Speed > ErData.RUN_SPEED + .5f)
                if (!(GuardWhileSprinting && inp.Guard.Held)) { Start(ActionId.SprintStop); return true; }

            // Guarding needs the left button to guard and, while sprinting, GuardWhileSprinting;
            // _guardT restarts whenever the guard drops.
            if (inp.Guard.Held && (!Sprinting || GuardWhileSprinting) && LeftButtonDoes() == LeftButton.Guard)
            { Guarding = true; _guardT += FRAME; }
            else { Guarding = false; _guardT = 0; }

            // Lock-on turns and strafes only when not sprinting.
            bool locked = target.HasValue && !Sprinting;

            // A held walk or a light tilt walks.
            bool slow = inp.Walk || inp.Tilt() < .55f;
            // ahead is the stick's part along the facing and band is cos 45 degrees, about .707,
            // so within 45 degrees of forward is a forward run and within 45 of backward a back
            // run.
            float ahead = wish.Dot(Facing()), band = F.Cos(PI / 4);
            // Goal speed by stance, first match wins: no stick stops, then sprint, crouch walk,
            // crouch run, walk, locked run by direction, free run.
            float goal = !hasWish ? 0f
                : Sprinting ? ErData.SPRINT_SPEED * SprintScale
                : Crouching && slow ? ErData.CROUCH_WALK_SPEED
                : Crouching ? ErData.CROUCH_RUN_SPEED
                : slow ? ErData.WALK_SPEED
                // Locked on: forward, backward or sideways run speed.
                : locked ? (ahead > band ? ErData.RUN_SPEED
                         : ahead < -band ? ErData.RUN_BACK_SPEED : ErData.RUN_SIDE_SPEED)
                : ErData.RUN_SPEED;
            // MoveScale applies to every goal except the sprint; a scale of .8 on a run of 6 aims
            // at 4.8.
            if (!Sprinting) goal *= MoveScale;
            // Speeding up uses ACCEL and slowing DECEL, changing at most rate * TICK a tick, about
            // .53 m/s when slowing.
            float rate = goal > Speed ? ACCEL : DECEL;
            Speed = SimMath.Approach(Speed, goal, rate * TICK);

            // Locked, the facing turns toward the target and the stick only sets MoveDir, giving
            // strafes; free, the facing turns toward the stick, snapping outright while
            // sprint-guarding, and movement follows the stick or the facing as MoveAlongWish says.
            if (target.HasValue && locked) { if (YawTo(target.Value) is float goalYaw) Yaw = SimMath.TurnToward(Yaw, goalYaw, F.ToRadians(LOCKED_TURN) * TICK); if (hasWish) MoveDir = wish; }
            else if (hasWish) { float tr = Sprinting ? TurnSprint : TurnRun; Yaw = Sprinting && Guarding ? SimMath.YawOf(wish) : SimMath.TurnToward(Yaw, SimMath.YawOf(wish), F.ToRadians(tr) * TICK); MoveDir = MoveAlongWish ? wish : Facing(); }

            // The horizontal move comes first, then the ground height is read at the new spot;
            // leaving the ground ends the tick without regeneration.
            level.Slide(ref Pos, MoveDir * Speed * TICK);
            if (!FollowGround(level, MoveDir * Speed)) return false;
            // Ground ticks regenerate except while sprinting.
            return !Sprinting;
        }

        /// <summary>Runs the current action one tick. Returns true on a tick that regenerates stamina.</summary>
        bool DoAct(Act a, Input inp, ILevel level, Vec3? target)
        {
            // a is worked on through the tick and stored back into Act only on the path that stays
            // in the action; Start and the exits replace it.
            var def = a.Id.Def();
            bool hasWish = inp.Wish(out var wish);
            // The clock before this tick's advance, kept for the motion delta.
            float before = a.F;

            // A dodge press during a charging heavy feints it.
            if (def.HasCharge && a.F >= def.ChargeFrom && a.F < def.ChargeTo && inp.Dodge.Pressed && a.Id.IsAttack
                && (a.Id.Kind == AttackKind.Heavy1Charge || a.Id.Kind == AttackKind.Heavy2Charge))
            {
                // A feint needs its kind in the moveset; otherwise the dodge press falls through
                // and the charge goes on.
                var feint = a.Id.Kind == AttackKind.Heavy2Charge ? AttackKind.Feint2 : AttackKind.Feint1;
                var set = a.Id.Moveset;
                // Disarming the dodge keeps the same press from also buffering a dodge on release.
                if (set.Has(feint)) { Start(ActionId.Attack(a.Id.Moveset, feint)); _dodgeArmed = false; return false; }
            }
            // Skills are not released here; their own follow-ups handle a release.
            if (def.HasCharge && a.F >= def.ChargeFrom && a.F < def.ChargeTo && !inp.Heavy.Held && a.Id.IsAttack && !a.Id.IsSkill)
            {
                // Let go early: the full swing, carrying the charge held so far.
                var full = a.Id.Kind == AttackKind.Heavy2Charge ? AttackKind.Heavy2 : AttackKind.Heavy1;
                var set = a.Id.Moveset;
                // Start replaces Act, so the charge gathered so far is copied onto the new swing
                // afterwards, where ChargeFraction reads it.
                if (set.Has(full)) { Start(ActionId.Attack(set, full)); Act.Held = a.Held; Act.ChargeFull = a.ChargeFull; return false; }
            }

            // The charge: Held climbs while the button is held; past the charge window F pauses
            // while the hold lasts, up to the extra hold time.
            bool growing = false;
            // Held is the seconds the button was down, ChargeFull the seconds for a full charge,
            // Hold the extra seconds spent past the window.
            if (def.HasCharge && IsChargeKind(a.Id))
            {
                if (a.ChargeFull <= 0f)
                {
                    // Set once per action: the charge window in seconds plus the extra hold, e.g.
                    // ChargeTo 30 frames and .5 s extra give 1.5 s.
                    a.ChargeFull = def.ChargeTo / FPS + ChargeHoldExtra;
                    // The talisman banked straight into the charge: this heavy starts full.
                    if (IxleVik.TalismanEffects.TakeFullCharge(this))
                    {
                        a.F = def.ChargeTo;
                        a.Held = a.ChargeFull;
                        a.HoldDone = true;
                    }
                }
                // Held climbs only until the hold is done, paused clock or not.
                if (inp.Heavy.Held && !a.HoldDone) a.Held += TICK;
                if (a.F >= def.ChargeTo && !a.HoldDone)
                {
                    // Past ChargeTo, holding keeps the clock paused until Hold reaches
                    // ChargeHoldExtra; a release or the limit ends the hold for good.
                    if (inp.Heavy.Held && a.Hold < ChargeHoldExtra) { a.Hold += TICK; growing = true; }
                    else a.HoldDone = true;
                }
            }
            // The clock moves at the definition's speed curve times AttackRate for attacks,
            // DodgeRate for rolls and backsteps, and 1 otherwise.
            if (!growing) a.F += FRAME * def.SpeedAt(a.F) * (
                a.Id.IsAttack ? AttackRate
                : a.Id.IsRollLike || a.Id.Tag == ActionTag.Backstep ? DodgeRate
                : 1f);

            // Each hit's stamina is paid once, on the first tick the clock reaches its From; Paid
            // holds one bit per hit.
            for (int i = 0; i < def.Hits.Length; i++)
                if ((a.Paid & (1U << i)) == 0 && a.F >= def.Hits[i].From) { Spend(def.Hits[i].Stamina); a.Paid |= 1U << i; }

            // Rolls and backsteps under lock-on keep their squared facing instead of turning.
            bool rollTracking = target.HasValue && (a.Id.IsRollLike || a.Id.Tag == ActionTag.Backstep);
            // Early in a jump, without a lock, the stick sets the facing outright.
            if (a.Id.Tag == ActionTag.Jump && a.F <= JumpTurnFrames && hasWish && !target.HasValue) Yaw = SimMath.YawOf(wish);
            // Inside the action's turn windows the facing turns toward the target, or toward the
            // stick without one, at the definition's turn rate.
            if (def.CanTurn(a.F) && !rollTracking)
            {
                float? goal = !target.HasValue ? (hasWish ? SimMath.YawOf(wish) : (float?)null) : YawTo(target.Value);
                if (goal is float g) Yaw = SimMath.TurnToward(Yaw, g, F.ToRadians(def.TurnRate(a.F)) * TICK);
            }

            // Early backstep frames without a lock face the stick outright.
            if (a.Id.Tag == ActionTag.Backstep && a.F <= ReverseBackstepFrames && hasWish && !target.HasValue)
                Yaw = SimMath.YawOf(wish);

            // Backstep attack: turn toward the stick before its first hit
            if (BackstepAttackTurn > 0 && a.Id.IsAttack && a.Id.Kind == AttackKind.BackstepAttack
                && hasWish && !target.HasValue && a.F < (def.FirstHit?.From ?? 0f))
                Yaw = SimMath.TurnToward(Yaw, SimMath.YawOf(wish), F.ToRadians(BackstepAttackTurn) * TICK);

            // The motion curve gives sideways and forward offsets at a frame; the step is the
            // change from last tick's frame to this one's, laid along LeftDir and the current
            // facing.
            def.MotionAt(before, out float s0, out _, out float b0);
            def.MotionAt(a.F, out float s1, out _, out float b1);
            var step = Facing() * (b1 - b0) + LeftDir() * (s1 - s0);
            level.Slide(ref Pos, step);

            // Jumps hand height and landing to DoJump and never regenerate stamina.
            if (a.Id.Tag == ActionTag.Jump)
            {
                // Optional stick drift while the jump is lifted, AirAccel * FRAME capped at
                // AirSpeed, in metres per second.
                if (AirSpeed > 0 && hasWish && def.UpAt(a.F) > 0)
                    level.Slide(ref Pos, wish * F.Min(AirSpeed, AirAccel * FRAME) * TICK);
                DoJump(a, def, step, inp, level, target.HasValue);
                return false;
            }

            // The action's own speed this tick in metres per second, capped at sprint speed,
            // carried into any fall.
            var carry = (step / TICK).ClampLengthMax(ErData.SPRINT_SPEED);
            // A ledge fall only carries on through attacks.
            ActFalling &= a.Id.IsAttack;
            // Attacks that may run off ledges handle height themselves, and while falling a
            // buffered attack past its cancel frame turns the fall into the Air state so an air
            // attack can start; other actions follow the ground, and walking off turns a
            // jump-landing attack back into its air attack when ResumeAirAttacks allows.
            if (FallsOnInAct(a, level))
            {
                if (ActFalling && (Buffer == Req.Light || Buffer == Req.Heavy || Buffer == Req.Left)
                    && a.F >= (Buffer == Req.Light ? def.CancelLight : Buffer == Req.Heavy ? def.CancelHeavy : def.CancelLeft))
                    { FallFromAct(carry); return false; }
            }
            else if (!FollowGround(level, carry)) { ResumeAirAttack(a); return false; }

            // A skill's own follow-ups come before the ordinary cancels.
            if (!ActFalling && a.Id.IsSkill && SkillStep(a, def, inp)) return false;

            // Each request has its own cancel frame; a skill follow-up or a ledge fall keeps the
            // ordinary cancels from running.
            if (!ActFalling && Buffer is Req req && a.F >= (req switch
            {
                Req.Light => def.CancelLight, Req.Heavy => def.CancelHeavy, Req.Left => def.CancelLeft,
                Req.Dodge => def.CancelDodge, _ => def.CancelJump
            }))
            {
                // The request is spent once its cancel frame is reached, even if stamina or the
                // moveset then refuses it.
                Buffer = null;
                if (Stamina > 0)
                {
                    if (req == Req.Dodge) { StartDodge(hasWish ? wish : (Vec3?)null, target); return false; }
                    if (req == Req.Jump) { StartJump(inp, target); return false; }
                    // Follow-ups depend on the action being left and its clock, through NextLight,
                    // NextHeavy and NextLeft.
                    ActionId? next = req switch
                    {
                        Req.Light => NextLight(a.Id, a.F),
                        Req.Heavy => NextHeavy(a.Id, a.F),
                        _ => NextLeft(a.Id, a.F)
                    };
                    if (next is ActionId nid) { Start(nid); return false; }
                }
            }

            // Stamina refills from the move-cancel frame onward, whatever exit follows.
            bool regenerated = a.F >= def.CancelMove;
            if (ActFalling)
            {
                // A ledge fall becomes the Air state at the move cancel when the stick is held, or
                // when the attack ends.
                if (hasWish && a.F >= def.CancelMove || a.F >= def.Total) { FallFromAct(carry); return regenerated; }
            }
            // Exits in order: guard, queued crouch, stick move, end of action; otherwise the
            // action goes on with the updated copy.
            if (inp.Guard.Held && a.F >= def.CancelGuard && LeftButtonDoes() == LeftButton.Guard)
                { State = StateKind.Ground; Speed = 0; }
            // A queued crouch ends an attack at its move or dodge cancel, or at CrouchCancelAt of its length,
            // whichever comes first.
            else if (_crouchQueued && a.Id.IsAttack && a.F >= F.Min(F.Min(def.CancelMove, def.CancelDodge), def.Total * CrouchCancelAt))
                { State = StateKind.Ground; if (hasWish) { MoveDir = wish; Speed = a.Id.ExitSpeed(); } else Speed = 0; }
            else if (hasWish && a.F >= def.CancelMove)
                { State = StateKind.Ground; MoveDir = wish; Speed = a.Id == ActionId.LandSprint && !SprintHeld(inp) ? ErData.RUN_SPEED : a.Id.ExitSpeed(); }
            else if (a.F >= def.Total) { State = StateKind.Ground; Speed = 0; }
            else { State = StateKind.Act; Act = a; }
            return regenerated;
        }

        // === The jump ===

        void DoJump(Act a, ActionDef def, Vec3 step, Input inp, ILevel level, bool locked)
        {
            // up is the curve's height at this frame; zero or less means take-off or recovery
            // frames.
            float up = def.UpAt(a.F);
            float ground = level.Height(Pos.X, Pos.Z);
            // An air attack may start from a buffered request once the jump passes its light
            // cancel frame.
            TryAirAttack(a.F >= def.CancelLight);

            // Not lifted: keep to the ground and rebase the jump and the fall measure on the
            // current height.
            if (up <= 0)
            {
                if (Pos.Y - ground <= GROUND_SNAP) Pos.Y = ground;
                _jumpBase = Pos.Y; _peak = Pos.Y;
                if (a.F >= def.Total) { State = StateKind.Ground; Speed = 0; return; }
                State = StateKind.Act; Act = a;
                return;
            }

            // Height is the base plus the curve scaled by JumpScale; _peak keeps the top for fall
            // damage.
            float y = _jumpBase + up * JumpScale;
            _peak = F.Max(_peak, y);

            // Landing needs the curve at or below the ground and not above where the body already
            // is.
            if (y <= ground && y <= Pos.Y)
            { Land(ground, inp, jumped: true, locked); return; }

            Pos.Y = y;
            // While the curve lasts, the body follows it directly.
            if (a.F < def.Total) { State = StateKind.Act; Act = a; return; }

            // Past the last motion key: go on airborne at the motion's final vertical speed.
            int n = def.Motion.Length;
            // Launch speed is the last motion step's vertical change per frame times FPS, scaled
            // by the square root of JumpScale; it reads the last two keys of def.Motion.
            float launch = (def.Motion[n - 1][1] - def.Motion[n - 2][1]) * FPS * F.Sqrt(JumpScale);
            var carry = step / TICK;
            State = StateKind.Air;
            // Horizontal speed carries over from the final motion step; Jumped lets air attacks
            // start and selects the jump landings.
            Air = new Air { Vel = new Vec3(carry.X, launch, carry.Z), Jumped = true, F = 0 };
        }

        /// <summary>
        /// Ballistic flight: gravity, optional steering, horizontal slide, vertical move, then a
        /// ground check. It never regenerates stamina.
        /// </summary>
        bool DoAir(Air a, Input inp, ILevel level, bool locked)
        {
            a.F += FRAME;
            a.Vel.Y = F.Max(a.Vel.Y - GRAVITY, -TERMINAL_VELOCITY);
            // While the cap holds, _peak moves down with the body, so the fall measured at landing
            // covers only the last tick's drop.
            if (MaxFallSpeed > 0 && a.Vel.Y < -MaxFallSpeed) { a.Vel.Y = -MaxFallSpeed; _peak = Pos.Y; }

            if (AirAccel > 0 && inp.Wish(out var wish))
            {
                var planar = new Vec3(a.Vel.X, 0f, a.Vel.Z);
                // Steering aims along the stick at AirSpeed or the current planar speed up to
                // sprint, whichever is larger, and changes velocity by at most AirAccel * TICK a
                // tick.
                var want = wish * F.Max(AirSpeed, F.Min(planar.Length(), ErData.SPRINT_SPEED)) - planar;
                var change = (want.ClampLengthMax(AirAccel * TICK));
                a.Vel.X += change.X; a.Vel.Z += change.Z;
                float goal = SimMath.YawOf(wish);
                // The facing follows the stick at the running turn rate.
                Yaw = SimMath.TurnToward(Yaw, goal, F.ToRadians(RUN_TURN) * TICK);
            }

            // Horizontal motion goes through the level's slide; vertical motion is applied
            // directly.
            level.Slide(ref Pos, new Vec3(a.Vel.X, 0f, a.Vel.Z) * TICK);
            Pos.Y += a.Vel.Y * TICK;
            _peak = F.Max(_peak, Pos.Y);
            float ground = level.Height(Pos.X, Pos.Z);
            // A jump, or a fall from high enough that wasn't a throw, lets an air attack start.
            TryAirAttack(a.Jumped || FallAttacks && !a.Thrown && Pos.Y - ground > FALL_ATTACK_HEIGHT);

            // Still rising or above the ground stays in the air; otherwise land, as a jump landing
            // only for a jump not marked as falling.
            if (a.Vel.Y > 0 || Pos.Y > ground) { State = StateKind.Air; Air = a; return false; }
            Land(ground, inp, a.Jumped && !a.Falling, locked, a.Thrown);
            return false;
        }

        /// <summary>An attack that runs off a ledge keeps swinging while it falls. True when the
        /// height is handled here.</summary>
        bool FallsOnInAct(Act a, ILevel level)
        {
            // Ledge handling covers only attacks, and never the full jump landings.
            var k = a.Id.IsAttack ? a.Id.Kind : AttackKind.JumpLightLand;
            if (!AttacksOffLedges || !a.Id.IsAttack || k == AttackKind.JumpLightLand || k == AttackKind.JumpHeavyLand
                || k == AttackKind.PairedJumpLand) return false;
            float g = level.Height(Pos.X, Pos.Z);
            if (!ActFalling)
            {
                // On the ground or within the snap or step-down height, the attack just follows
                // the ground.
                if (Pos.Y - g <= GROUND_SNAP || Pos.Y - g <= StepDown) { Pos.Y = g; return true; }
                // Stepping off starts the fall from zero vertical speed, drops sprint, guard and
                // crouch, and measures the fall from here.
                ActFalling = true; _actFallVel = 0; Sprinting = Guarding = Crouching = false; _peak = Pos.Y;
            }
            // Same gravity and terminal speed as DoAir; touching ground ends the fall while the
            // attack runs on.
            _actFallVel = F.Max(_actFallVel - GRAVITY, -TERMINAL_VELOCITY);
            Pos.Y += _actFallVel * TICK;
            if (Pos.Y <= g) { Pos.Y = g; ActFalling = false; }
            return true;
        }

        /// <summary>
        /// Hands a ledge fall to DoAir with the action's carry speed and the fall speed so far;
        /// Jumped false keeps the jump landings out.
        /// </summary>
        void FallFromAct(Vec3 carry)
        { ActFalling = false; State = StateKind.Air; Air = new Air { Vel = new Vec3(carry.X, _actFallVel, carry.Z), Jumped = false, F = 0 }; }

        /// <summary>
        /// A jump-landing attack that walks off an edge becomes its air attack again at the same
        /// clock, with HitDone when any landing hit had landed; other actions fall plainly.
        /// </summary>
        void ResumeAirAttack(Act a)
        {
            var k = a.Id.IsAttack ? a.Id.Kind : AttackKind.Light1;
            bool heavy = k == AttackKind.JumpHeavyLand; bool paired = k == AttackKind.PairedJumpLand;
            if (!ResumeAirAttacks || !(heavy || paired || k == AttackKind.JumpLightLand)) return;
            var set = a.Id.Moveset;
            var def = paired ? set.AirPaired() : set.Air(heavy);
            if (def != null) AirAttackState = new AirAttack { Heavy = heavy, Paired = paired, Moveset = set, Def = def, F = a.F, HitDone = a.Landed != 0, Resumed = true };
        }

        /// <summary>
        /// Starts an air attack from a buffered light, heavy or paired left, at most one per flight
        /// since only Land and StartJump clear it.
        /// </summary>
        void TryAirAttack(bool allowed)
        {
            if (!allowed || AirAttackState is not null || Stamina <= 0) return;
            bool heavy, paired;
            if (Buffer == Req.Light) { heavy = false; paired = false; }
            else if (Buffer == Req.Heavy) { heavy = true; paired = false; }
            else if (Buffer == Req.Left && Paired()) { heavy = false; paired = true; }
            else return;
            // The request is consumed before the definition and the affordability hook are
            // checked.
            Buffer = null;
            var set = Moveset();
            var def = paired ? set.AirPaired() : set.Air(heavy);
            if (def == null || CanAffordAir?.Invoke(set, def) == false) return;
            // The air attack's stamina is paid up front, where ground attacks pay per hit.
            Spend(def.Stamina);
            AirAttackState = new AirAttack { Heavy = heavy, Paired = paired, Moveset = set, Def = def, F = 0, HitDone = false };
        }

        /// <summary>
        /// Ends a flight. The fall from _peak is checked for death and damage first, then an air
        /// attack turns into its landing attack, and otherwise a landing is chosen by fall height,
        /// jump and stick.
        /// </summary>
        void Land(float ground, Input inp, bool jumped, bool locked, bool thrown = false)
        {
            Pos.Y = ground;
            float fall = _peak - ground;
            // Taken and cleared before any early return, so death or a missing landing leaves no
            // air attack behind.
            var air = AirAttackState; AirAttackState = null;

            // ExternalFallDamage turns off both the lethal fall and fall damage here.
            if (fall >= DEATH_FALL && !ExternalFallDamage) { Die(); return; }
            if (fall >= FALL_DAMAGE_FROM && !ExternalFallDamage)
            {
                // A 17-metre drop gives t = .25 and removes 45 percent of MAX_HP.
                float t = (fall - FALL_DAMAGE_FROM) /
                    (DEATH_FALL - FALL_DAMAGE_FROM);
                Hp -= ErData.MAX_HP * (MIN_FALL_DAMAGE + FALL_DAMAGE_SPREAD * t);
                if (Hp <= 0) { Die(); return; }
            }

            // An air attack comes down as its landing attack.
            if (air is AirAttack a)
            {
                AttackKind full, clipped;
                if (a.Paired) { full = AttackKind.PairedJumpLand; clipped = AttackKind.PairedJumpLandShort; }
                else if (a.Heavy) { full = AttackKind.JumpHeavyLand; clipped = AttackKind.JumpHeavyLandShort; }
                else { full = AttackKind.JumpLightLand; clipped = AttackKind.JumpLightLandShort; }
                var fullDef = a.Moveset.Attack(full);
                // workedOut means the air window ran to its end before landing; with LandInPlace
                // and a later blow, the landing attack's last hit must have ended too.
                bool workedOut = a.F >= a.Def.To;
                int blow = LandInPlace ? LaterBlow(a, out _) : -1;
                if (blow >= 0) workedOut &= a.F >= fullDef.Hits[fullDef.Hits.Length - 1].To;
                // A worked-out attack lands with the short kind when the moveset has one.
                var kind = workedOut && a.Moveset.Has(clipped) ? clipped : full;
                var def = a.Moveset.Attack(kind);
                // No landing attack in the moveset falls back to a light landing.
                if (def == null) { Start(ActionId.LandLight); return; }
                Start(ActionId.Attack(a.Moveset, kind));
                // Worked its window out: the landing runs whole. Not: the remainder runs at ground speed,
                // with the hits the air pass already had read as spent.
                if (State == StateKind.Act)
                {
                    // Worked out starts the landing from 0; LandInPlace starts at the air clock;
                    // otherwise the air clock but no later than the first hit's start, so an air
                    // clock of 14 with a first hit from 10 starts at 10.
                    Act.F = workedOut ? 0f : (LandInPlace ? a.F : F.Min(a.F, def.FirstHit?.From ?? 0));
                    // Stamina for the landing's hits counts as already paid by the air attack.
                    Act.Paid = uint.MaxValue;
                    // Worked out marks every hit landed; otherwise, if the air window had struck,
                    // only the opening swing's hits with LandFollowUps, or all bits without; and
                    // none if it had not struck.
                    Act.Landed = workedOut ? uint.MaxValue : (uint)(a.HitDone ? (LandFollowUps ? (int)SwingHits(def) : -1) : 0);
                    Hit opener = def.FirstHit;
                    if (blow >= 0 && !workedOut)
                    {
                        // Later blows whose window the air clock has already passed count as
                        // landed.
                        for (int i = blow; i < def.Hits.Length && i < 32; i++) if (def.Hits[i].To <= a.F) Act.Landed |= 1U << i;
                    }
                    // Landing inside the opener's window, with the air window running past it:
                    // the opener strikes anew.
                    else if (LandInPlace && !workedOut && opener != null && a.Def.To > opener.To + 2 && a.F >= opener.From)
                    {
                        // Inside the opener the clock stays; past it the clock rewinds to the
                        // opener's start, and NewStrike marks the fresh strike.
                        Act.F = a.F < opener.To ? a.F : opener.From;
                        Act.Landed = 0;
                        Act.NewStrike = true;
                    }
                }
                return;
            }

            // Plain landings: a big drop, or a thrown landing from at least MinLandingFall, lands
            // heavy.
            if (fall >= HeavyLandingFall || thrown && fall >= MinLandingFall) { Start(ActionId.LandHeavy); return; }
            // Short drops that were not jumps land with no action at all.
            if (!jumped && fall < MinLandingFall) { State = StateKind.Ground; return; }
            // Longer drops that were not jumps take the fall landing.
            if (!jumped && fall >= StopLandingFall) { Start(ActionId.LandFall); return; }

            // After a jump with the stick held: under lock-on without sprint, a squared strafe
            // landing, walking when walk is held or the tilt is under .55; otherwise face the
            // stick and land into sprint, light or run.
            if (inp.Wish(out var wish))
                if (locked && !SprintHeld(inp))
                { var d = SquareUp(SimMath.YawOf(wish), true); Start((inp.Walk || inp.Tilt() < .55f) ? ActionId.LandStrafeWalk(d) : ActionId.LandStrafe(d)); }
                else { Yaw = SimMath.YawOf(wish); Start(SprintHeld(inp) ? ActionId.LandSprint : LightLandings ? ActionId.LandLight : ActionId.LandRun); }
            else Start(ActionId.LandLight);
        }

        /// <returns>False when the player stepped off the ground and now falls.</returns>
        bool FollowGround(ILevel level, Vec3 carry)
        {
            float g = level.Height(Pos.X, Pos.Z);
            // Falls only when the gap is more than both the snap and the step-down height;
            // otherwise the body snaps onto the ground.
            if (Pos.Y - g > GROUND_SNAP && Pos.Y - g > StepDown)
            {
                Sprinting = Guarding = Crouching = false;
                _peak = Pos.Y;
                // Leaving the ground during a hurt, guard blow or guard break marks the fall as
                // thrown, which keeps fall attacks out in DoAir and can make Land choose a heavy
                // landing.
                bool thrown = State == StateKind.Act && (Act.Id.Tag == ActionTag.Hurt || Act.Id.Tag == ActionTag.GuardBlow
                    || Act.Id.Tag == ActionTag.GuardBreak);
                State = StateKind.Air; Air = new Air { Vel = new Vec3(carry.X, 0f, carry.Z), Jumped = false, F = 0, Thrown = thrown };
                return false;
            }
            Pos.Y = g; return true;
        }

        float? YawTo(Vec3 point)
        {
            var d = new Vec3(point.X - Pos.X, 0f, point.Z - Pos.Z);
            // No direction when the target lies within a centimetre of the body's column; callers
            // then keep the current yaw.
            return d.LengthSquared() <= 1e-4f ? (float?)null : SimMath.YawOf(d);
        }

        /// <summary>
        /// Spending never takes stamina below zero; a cost larger than what is left just empties
        /// it.
        /// </summary>
        void Spend(float cost) => Stamina = F.Max(Stamina - cost, 0);

        /// <summary>
        /// The single way into an action: it pays the start cost, resets the clock and bitmasks,
        /// and stops ground movement.
        /// </summary>
        void Start(ActionId id)
        {
            // A refused attack also throws away the buffered request and leaves the state as it
            // was.
            if (id.IsAttack && CanAfford?.Invoke(id) == false)
            {
                Buffer = null;
                return;
            }
            Spend(id.StartCost()); ActFalling = false;
            State = StateKind.Act; Act = new Act { Id = id, F = 0, Landed = 0, Paid = 0 };
            // Crouching survives only into a crouch roll.
            Speed = 0; Sprinting = false; Crouching &= id.Tag == ActionTag.CrouchRoll; Guarding = false;
            // Only GuardHit keeps the guard hold count.
            if (id != ActionId.GuardHit) _guardT = 0;
        }

        /// <summary>A roll toward the stick, squared to the four directions when locked on;
        /// a backstep without a stick.</summary>
        void StartDodge(Vec3? wish, Vec3? target)
        {
            // Under lock-on the roll direction is squared to front, back, left or right and the
            // facing turned to match; crouching gives the crouch roll for the same load.
            if (wish is Vec3 w) { var d = SquareUp(SimMath.YawOf(w), target.HasValue); Start(Crouching ? ActionId.CrouchRoll(Load, d) : ActionId.Roll(Load, d)); }
            else Start(ActionId.Backstep);
        }

        /// <summary>
        /// Splits the angle between facing and goal into four 90-degree sectors, so 150 degrees off
        /// is Back and 100 is Left or Right by sign; without lock-on it is Front. Yaw is then set
        /// so that direction, read from the new facing, points at goal.
        /// </summary>
        Dir SquareUp(float goal, bool locked)
        {
            float a = SimMath.AngleDiff(Yaw, goal);
            Dir dir = !locked || F.Abs(a) <= PI / 4 ? Dir.Front
                : F.Abs(a) >= 3 * PI / 4 ? Dir.Back : a > 0 ? Dir.Left : Dir.Right;
            Yaw = dir switch { Dir.Front => goal, Dir.Back => goal + PI, Dir.Left => goal - PI / 2, _ => goal + PI / 2 };
            return dir;
        }

        /// <summary>
        /// Picks the jump from the stick: standing, sprint facing the stick, or one of eight walk
        /// or run jumps squared like a roll.
        /// </summary>
        void StartJump(Input inp, Vec3? target)
        {
            JumpKind kind;
            if (!inp.Wish(out var wish)) kind = JumpKind.Stand;
            else if (Sprinting) { Yaw = SimMath.YawOf(wish); kind = JumpKind.Sprint; }
            else
            {
                var d = SquareUp(SimMath.YawOf(wish), target.HasValue);
                bool w = inp.Walk || inp.Tilt() < .55f;        // a held walk takes the walk-jump
                kind = d switch
                {
                    Dir.Front => w ? JumpKind.Walk : JumpKind.Run,
                    Dir.Back => w ? JumpKind.WalkBack : JumpKind.RunBack,
                    Dir.Left => w ? JumpKind.WalkLeft : JumpKind.RunLeft,
                    _ => w ? JumpKind.WalkRight : JumpKind.RunRight
                };
            }
            // Each jump rebases the height and the fall measure and drops any leftover air attack.
            _jumpBase = Pos.Y; _peak = Pos.Y; AirAttackState = null;
            // A JumpHeight of 1.5 on a jump peaking at 1 sets JumpScale to 1.5; the .1 floor keeps
            // a jump that never lifts from dividing by zero.
            if (JumpHeight > 0) JumpScale = JumpHeight / F.Max(JumpPeak(ActionId.Jump(kind).Def()), .1f);
            Start(ActionId.Jump(kind));
            // InstantJump skips the take-off: the clock moves to the last whole frame before the
            // curve lifts, bounded by the jump's length.
            if (InstantJump && State == StateKind.Act)
            {
                var def = Act.Id.Def();
                float f = 0;
                while (f < def.Total && def.UpAt(f + 1) <= 0) f++;
                Act.F = f;
            }
        }

        /// <summary>Zero when the action never lifts.</summary>
        public static float JumpPeak(ActionDef def)
        {
            // Samples the curve every half frame for its highest point; if the motion ends still
            // climbing, it also allows launch squared over 36 above the end height and takes the
            // larger.
            float peak = 0;
            for (float f = 0; f <= def.Total; f += FRAME)
                peak = F.Max(peak, def.UpAt(f));
            int n = def.Motion.Length;
            float launch = n >= 2 ? (def.Motion[n - 1][1] - def.Motion[n - 2][1]) * FPS : 0;
            return launch > 0 ? F.Max(peak, def.UpAt(def.Total) + launch * launch / 36f) : peak;
        }

        ActionId? NextLight(ActionId from, float f)
        {
            // A light window in the action names the next light by number, so 3 asks for Light3,
            // falling back to Light1.
            int l = from.Def().LightAt(f);
            if (l != 0) return Pick((AttackKind)((int)AttackKind.Light1 + l - 1), AttackKind.Light1);
            // Without one, openers and heavies go to Light2, feints to the backstep attack, jump
            // landings to Light2 only with JumpAttackChains, and the rest step along the light
            // chain, wrapping after Light6 to Light1.
            if (from.IsAttack) switch (from.Kind)
            {
                case AttackKind.RunLight: case AttackKind.RollAttack: case AttackKind.BackstepAttack:
                case AttackKind.CrouchAttack: case AttackKind.RunHeavy: case AttackKind.Heavy1:
                case AttackKind.Heavy1Charge: case AttackKind.GuardCounter:
                    return Pick(AttackKind.Light2, AttackKind.Light1);
                // Out of a feint, the light comes out as the backstep attack.
                case AttackKind.Feint1: case AttackKind.Feint2:
                    return Pick(AttackKind.BackstepAttack, AttackKind.Light1);
                case AttackKind.JumpLightLand when JumpAttackChains:
                case AttackKind.JumpLightLandShort when JumpAttackChains:
                    return Pick(AttackKind.Light2, AttackKind.Light1);
                default:
                    return Pick(NextInChain(from.Kind, AttackKind.Light1, AttackKind.Light6) ?? AttackKind.Light1, AttackKind.Light1);
            }
            // Non-attacks: a roll gives the roll attack, a backstep the backstep attack, a sprint
            // stop the running light.
            return from.Tag switch
            {
                ActionTag.Roll or ActionTag.CrouchRoll => Pick(AttackKind.RollAttack, AttackKind.Light1),
                ActionTag.Backstep => Pick(AttackKind.BackstepAttack, AttackKind.Light1),
                ActionTag.SprintStop => Pick(AttackKind.RunLight, AttackKind.Light1),
                _ => Pick(AttackKind.Light1)
            };
        }

        /// <summary>
        /// The kind after k when k lies from first up to but not including last, which needs the
        /// chain's kinds numbered in order; null otherwise.
        /// </summary>
        static AttackKind? NextInChain(AttackKind k, AttackKind first, AttackKind last)
            => k >= first && k < last ? (AttackKind?)(k + 1) : null;

        ActionId? NextLeft(ActionId from, float f)
        {
            AttackKind padder, left;
            int l = from.Def().LightAt(f);
            // padder is the paired choice and left the solo left-hand choice; PickLeft uses
            // whichever fits the current hands.
            if (l != 0) { padder = (AttackKind)((int)AttackKind.PairedLight1 + l - 1); left = AttackKind.LeftLight1; }
            // A paired jump landing chains on into the second paired light.
            else if (from.IsAttack && JumpAttackChains && (from.Kind == AttackKind.PairedJumpLand || from.Kind == AttackKind.PairedJumpLandShort))
                { padder = AttackKind.PairedLight2; left = AttackKind.LeftLight1; }
            else if (from.IsAttack)
            {
                // Attacks step along the paired and left chains, each falling back to its first.
                padder = NextInChain(from.Kind, AttackKind.PairedLight1, AttackKind.PairedLight6) ?? AttackKind.PairedLight1;
                left = NextInChain(from.Kind, AttackKind.LeftLight1, AttackKind.LeftLight6) ?? AttackKind.LeftLight1;
            }
            else
            {
                padder = from.Tag switch
                {
                    ActionTag.Roll or ActionTag.CrouchRoll => AttackKind.PairedRoll,
                    ActionTag.Backstep => AttackKind.PairedBackstep,
                    ActionTag.SprintStop => AttackKind.PairedRun,
                    _ => AttackKind.PairedLight1
                };
                left = AttackKind.LeftLight1;
            }
            // Each choice falls back to its chain opener.
            return PickLeft(new[] { padder, AttackKind.PairedLight1 }, new[] { left, AttackKind.LeftLight1 });
        }

        // === Skills ===

        bool AshOn => Ash >= 0 && Grip != Grip.TwoHandLeft;

        /// <summary>
        /// A skill part exists when the data defines it for this skill and the right weapon.
        /// </summary>
        bool HasPart(int part) => ErData.Skill(Ash, part, Weapon) != null;

        /// <summary>
        /// Part 50 is tried before part 0 as the opening part.
        /// </summary>
        ActionId? SkillStart()
            => !AshOn ? null : HasPart(50) ? ActionId.Skill(Ash, 50, Weapon)
                : HasPart(0) ? ActionId.Skill(Ash, 0, Weapon) : (ActionId?)null;

        /// <summary>
        /// Leaving a different skill or a non-skill restarts the skill; otherwise parts 0, 1 and 4
        /// go to 10, then 20, 30 and 40, and any other part or an undefined next part starts over.
        /// </summary>
        ActionId? NextSkill(ActionId from)
        {
            if (!from.IsSkill || from.A != Ash) return SkillStart();
            int next = from.SkillPart switch { 0 or 1 or 4 => 10, 10 => 20, 20 => 30, 30 => 40, _ => -1 };
            return next > 0 && ErData.Skill(from.A, next, from.C) != null ? ActionId.Skill(from.A, next, from.C) : SkillStart();
        }

        /// <summary>A skill's follow-ups, read from the live buttons. Returns true when the chain moved
        /// the action on.</summary>
        bool SkillStep(Act a, ActionDef def, Input inp)
        {
            // A is taken as the skill and C as the weapon, the way ActionId.Skill is called
            // elsewhere here.
            int part = a.Id.SkillPart, ash = a.Id.A, weapon = a.Id.C;
            bool has(int p) => ErData.Skill(ash, p, weapon) != null;
            // go starts part p and reports whether the action truly became that part, which fails
            // when the part is missing or CanAfford refuses.
            bool go(int p)
            {
                if (!has(p)) return false;
                Buffer = null;
                Start(ActionId.Skill(ash, p, weapon));
                return State == StateKind.Act && Act.Id.IsSkill && Act.Id.SkillPart == p;
            }
            bool done = a.F >= def.Total, held = inp.Heavy.Held;
            switch (part)
            {
                // Part 0: releasing heavy after frame 2 and before the first hit gives part 1; at
                // the end, part 3 when still held and defined, else part 4.
                case 0:
                    var autoFirst = def.FirstHit;
                    if (!held && has(1)) { if (autoFirst != null && a.F < autoFirst.From && a.F > 2f) return go(1); }
                    if (done && (has(3) || has(4))) return held && has(3) ? go(3) : go(4);
                    return false;
                // Part 2 branches the same way at its end.
                case 2:
                    if (done) return held && has(3) ? go(3) : go(4);
                    return false;
                // Part 3 moves to part 4 on release and repeats at its end while held.
                case 3:
                    if (!held) return go(4);
                    return done && go(3);
                // Parts 50 and 51: light gives 60 and guard 70; releasing during 51 gives 53; at
                // the end, held gives 51 when defined, else 53.
                case 50:
                case 51:
                    if (inp.Light.Pressed && go(60)) return true;
                    if (inp.Guard.Pressed && go(70)) return true;
                    if (part == 51 && !held) return go(53);
                    if (done) return held && has(51) ? go(51) : go(53);
                    return false;
            }
            return false;
        }

        ActionId? NextHeavy(ActionId from, float f)
        {
            // With a skill set, heavy follow-ups go through the skill chain.
            if (AshOn && (from.IsSkill || SkillStart().HasValue)) return NextSkill(from);
            // An open guard counter comes before the heavy chain.
            if (GuardCounterReady()) return Pick(AttackKind.GuardCounter, AttackKind.Heavy1Charge);
            // A Heavy2 window, or leaving a first heavy, chains to the second charged heavy; a
            // sprint stop gives the running heavy; otherwise the first charged heavy.
            return from.Def().Heavy2At(f) || from.IsAttack
                && (from.Kind == AttackKind.Heavy1 || from.Kind == AttackKind.Heavy1Charge)
                    ? Pick(AttackKind.Heavy2Charge, AttackKind.Heavy1Charge)
                    : from == ActionId.SprintStop ? Pick(AttackKind.RunHeavy, AttackKind.Heavy1Charge)
                    : Pick(AttackKind.Heavy1Charge, AttackKind.Heavy1);
        }

        /// <summary>
        /// Resolves an incoming blow in order: dead, i-frames, a low hit passing under a lifted
        /// body, attack guard, raised guard, then damage.
        /// </summary>
        public HitResult ReceiveHit(Incoming hit, ILevel level)
        {
            if (IsDead) return HitResult.Ignored;
            if (Invincible()) return HitResult.Dodged;
            bool airborne = Airborne();
            // Only a real gap over the ground counts as jumping a low hit.
            if (hit.Low && airborne && Pos.Y - level.Height(Pos.X, Pos.Z) > GROUND_SNAP) return HitResult.Jumped;

            var from = new Vec3(hit.From.X - Pos.X, 0f, hit.From.Z - Pos.Z);
            // cos 80 degrees is about .17, so a source up to 80 degrees either side of the facing
            // is in front.
            bool inFront = from.NormalizeOrZero().Dot(Facing()) >= F.Cos(F.ToRadians(GUARD_ANGLE));

            // An attack's guard window blocks without a reaction or a counter; both guards cost 55
            // percent of the hit's stamina value and break at zero.
            if (AttackGuard() && inFront)
            {
                Stamina -= hit.Stamina * .55f;
                if (Stamina <= 0) { Stamina = 0; Start(ActionId.GuardBreak); return HitResult.GuardBroken; }
                return HitResult.Blocked;
            }
            if (GuardUp() && inFront)
            {
                Stamina -= hit.Stamina * .55f;
                if (Stamina <= 0) { Stamina = 0; Start(ActionId.GuardBreak); return HitResult.GuardBroken; }
                // A shield block plays the guard reaction and opens the counter for
                // GUARD_COUNTER_FRAMES, 40 ticks.
                Start(ActionId.GuardHit); _guardCounter = GUARD_COUNTER_FRAMES;
                return HitResult.Blocked;
            }

            // A hit that flinches cancels a weapon change.
            if (!NoFlinch) SwapState = null;
            // An unguarded hit takes full damage; in the air, or with NoFlinch, it starts no hurt
            // action.
            Hp -= hit.Damage;
            if (Hp <= 0) { Die(); return HitResult.Killed; }
            if (!airborne && !NoFlinch) Start(ActionId.Hurt(hit.Level, SideOf(from)));
            return HitResult.Hit;
        }

        /// <summary>Which side of the body a direction comes from; front for a zero direction.</summary>
        Dir SideOf(Vec3 toward)
        {
            // Same sectors as SquareUp, applied to where the blow came from.
            float diff = SimMath.AngleDiff(Yaw, SimMath.YawOf(toward));
            if (toward.LengthSquared() < 1e-6f || F.Abs(diff) <= PI / 4) return Dir.Front;
            if (F.Abs(diff) >= 3 * PI / 4) return Dir.Back;
            return diff > 0 ? Dir.Left : Dir.Right;
        }

        /// <summary>Starts a reaction unless the player is dead or in the air.</summary>
        public void React(ActionId id) { if (!IsDead && !Airborne() && State != StateKind.Air) Start(id); }

        /// <summary>A large reel from a blow coming from the given point.</summary>
        public void Stumble(Vec3 from) => React(ActionId.Hurt(HurtLevel.Large,
            SideOf(new Vec3(from.X - Pos.X, 0f, from.Z - Pos.Z))));

        /// <summary>A knockdown from a blow coming from the given point.</summary>
        public void Knockdown(Vec3 from) => React(ActionId.Hurt(HurtLevel.Knockdown,
            SideOf(new Vec3(from.X - Pos.X, 0f, from.Z - Pos.Z))));

        /// <summary>
        /// Clears everything that could run on while dead; Step then only counts DeadT.
        /// </summary>
        void Die()
        {
            Hp = 0f; Sprinting = Guarding = Crouching = false; Buffer = null;
            AirAttackState = null; SwapState = null; State = StateKind.Dead; DeadT = 0;
        }

        /// <summary>The next left-hand item: shield, fist, torch, then every other weapon.</summary>
        public static int NextLeftHand(int left)
        {
            // Order: shield, fist, torch, then each index below SHIELD not already listed.
            var order = new List<int> { ErData.SHIELD, ErData.FIST, ErData.TORCH };
            for (int w = 0; w < ErData.SHIELD; w++) if (w != ErData.FIST && w != ErData.TORCH) order.Add(w);
            // An item not in the list counts as the shield and so moves on to the fist; the last
            // entry wraps to the shield.
            int i = System.Math.Max(order.IndexOf(left), 0);
            return order[(i + 1) % order.Count];
        }
    }

    /// <summary>The part of a player's sim that shows, as the bytes the owner publishes in
    /// its ZDO ("eh_pose") and other machines read to pose that player. Position and yaw
    /// are not in it: the remote takes them from the synced transform.</summary>
    public static class PoseState
    {
        /// <summary>
        /// Must equal the sim's FPS so Advance runs clocks at the sim's rate.
        /// </summary>
        const float FPS = 30f;              // animation frames per second, as in the sim

        /// <summary>
        /// Never empty: an empty array is what the owner sends when the engine is off.
        /// </summary>
        public static byte[] Write(Player p)
        {
            // The order of the writes is the wire format; Read must take the fields back in the
            // same order and sizes.
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                // The state byte comes first, so the output holds at least one byte.
                w.Write((byte)p.State);
                w.Write(p.DeadT);
                // Read takes the tag and A, B and C back as single bytes each.
                w.Write((byte)p.Act.Id.Tag); w.Write(p.Act.Id.A); w.Write(p.Act.Id.B); w.Write(p.Act.Id.C);
                w.Write(p.Act.F); w.Write(p.Act.Held); w.Write(p.Act.ChargeFull);
                // Landed travels so remote poses know which hits already struck.
                w.Write(p.Act.Landed); w.Write(p.Act.NewStrike);
                w.Write(p.Air.F); w.Write(p.Air.Jumped); w.Write(p.Air.Thrown);
                // A flag, then the air attack's fields only when present; Read mirrors the branch.
                w.Write(p.AirAttackState.HasValue);
                if (p.AirAttackState is AirAttack a)
                {
                    // The definition is looked up again from these on the other side.
                    w.Write(a.Heavy); w.Write(a.Paired); w.Write(a.Moveset.Weapon); w.Write(a.Moveset.TwoHand);
                    w.Write(a.F); w.Write(a.HitDone); w.Write(a.Resumed);
                }
                w.Write(p.SwapState.HasValue);
                if (p.SwapState is Swap s)
                {
                    w.Write((byte)s.Kind); w.Write(s.F); w.Write((byte)s.Grip);
                    // Swap weapon indices travel as single bytes.
                    w.Write((byte)s.Weapon); w.Write((byte)s.Left); w.Write(s.Applied);
                }
                // Ash goes as a short so -1 for no skill survives; weapons and enums go as bytes.
                w.Write((byte)p.Grip); w.Write((byte)p.Weapon); w.Write((byte)p.Left); w.Write((short)p.Ash);
                w.Write((byte)p.Load);
                w.Write(p.Speed); w.Write(p.MoveDir.X); w.Write(p.MoveDir.Z);
                w.Write(p.Sprinting); w.Write(p.Crouching); w.Write(p.Guarding);
                w.Write(p.AimPitch); w.Write(p.AttackRate); w.Write(p.DodgeRate);
            }
            // MemoryStream.ToArray still returns the bytes after the writer has closed the stream.
            return ms.ToArray();
        }

        /// <summary>Reads what Write wrote into p. False when the bytes are not a whole state
        /// or name an air attack this machine's data does not hold, so the player is not posed
        /// from them.</summary>
        public static bool Read(byte[] data, Player p)
        {
            // A short array ends in EndOfStreamException and a false result, though fields read
            // before the end have already been written into p.
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data)))
                {
                    p.State = (StateKind)r.ReadByte();
                    p.DeadT = r.ReadSingle();
                    p.Act = new Act
                    {
                        Id = new ActionId((ActionTag)r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte()),
                        F = r.ReadSingle(), Held = r.ReadSingle(), ChargeFull = r.ReadSingle(),
                        Landed = r.ReadUInt32(), NewStrike = r.ReadBoolean(),
                    };
                    p.Air = new Air { F = r.ReadSingle(), Jumped = r.ReadBoolean(), Thrown = r.ReadBoolean() };
                    p.AirAttackState = null;
                    if (r.ReadBoolean())
                    {
                        var a = new AirAttack { Heavy = r.ReadBoolean(), Paired = r.ReadBoolean() };
                        a.Moveset = new Moveset(r.ReadByte(), r.ReadBoolean());
                        a.F = r.ReadSingle(); a.HitDone = r.ReadBoolean(); a.Resumed = r.ReadBoolean();
                        // The air attack's definition is looked up from the moveset as on the
                        // sending side; when none is known here the whole state is refused.
                        a.Def = a.Paired ? a.Moveset.AirPaired() : a.Moveset.Air(a.Heavy);
                        if (a.Def == null) return false;
                        p.AirAttackState = a;
                    }
                    p.SwapState = null;
                    if (r.ReadBoolean())
                    {
                        p.SwapState = new Swap
                        {
                            Kind = (SwapKind)r.ReadByte(), F = r.ReadSingle(), Grip = (Grip)r.ReadByte(),
                            Weapon = r.ReadByte(), Left = r.ReadByte(), Applied = r.ReadBoolean(),
                        };
                    }
                    // Weapon bytes read back as values from 0 to 255.
                    p.Grip = (Grip)r.ReadByte(); p.Weapon = r.ReadByte(); p.Left = r.ReadByte(); p.Ash = r.ReadInt16();
                    p.Load = (Load)r.ReadByte();
                    p.Speed = r.ReadSingle(); p.MoveDir = new Vec3(r.ReadSingle(), 0, r.ReadSingle());
                    p.Sprinting = r.ReadBoolean(); p.Crouching = r.ReadBoolean(); p.Guarding = r.ReadBoolean();
                    p.AimPitch = r.ReadSingle(); p.AttackRate = r.ReadSingle(); p.DodgeRate = r.ReadSingle();
                }
            }
            catch (EndOfStreamException) { return false; }
            return true;
        }

        /// <summary>Moves a remote player's clocks on by step seconds between two states from
        /// its owner, at the rates the owner's sim runs them, so the pose keeps moving.</summary>
        public static void Advance(Player p, float step)
        {
            // step seconds become animation frames at 30 a second, so .1 s is 3 frames.
            var frames = step * FPS;
            switch (p.State)
            {
                case StateKind.Dead:
                    p.DeadT += frames;
                    break;
                case StateKind.Act:
                    // Same speed curve and rate as DoAct, with no charge pause.
                    var def = p.Act.Id.Def();
                    var rate = p.Act.Id.IsAttack ? p.AttackRate
                        : p.Act.Id.IsRollLike || p.Act.Id.Tag == ActionTag.Backstep ? p.DodgeRate : 1f;
                    // Held at the action's end: what follows it is for the owner to say.
                    p.Act.F = F.Min(p.Act.F + frames * def.SpeedAt(p.Act.F) * rate, def.Total);
                    break;
                case StateKind.Air:
                    p.Air.F += frames;
                    break;
            }
            // The air attack advances on its own curve, as in Step.
            if (p.AirAttackState is AirAttack a)
            {
                a.F += frames * a.Def.SpeedAt(a.F);
                p.AirAttackState = a;
            }
            if (p.SwapState is Swap s)
            {
                // As the sim does it: the new grip and weapons take hold at Apply, and the change
                // ends at its Total.
                var sd = ErData.Swap(s.Kind);
                s.F += frames;
                if (!s.Applied && s.F >= sd.Apply) { p.Grip = s.Grip; p.Weapon = s.Weapon; p.Left = s.Left; s.Applied = true; }
                p.SwapState = s.F < sd.Total ? s : (Swap?)null;
            }
        }
    }
}
