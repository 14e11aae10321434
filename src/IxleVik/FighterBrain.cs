/*
 * Picks a hostile target and drives a player-bodied fighter against it in one of two modes that
 * share target selection. Think returns one simulation input per fixed tick. It reacts to threats
 * through Danger first, then plays any queued timed inputs, and otherwise chooses between backing
 * off, punishing, closing in, special attacks, combos and strafing. The attack builders only
 * enqueue (input, ticks) pairs, Next consumes them one tick at a time, and Drop clears them when a
 * dodge or guard must take over. Vanilla instead writes the game's own controls directly, pacing
 * presses and holds with timestamps.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using SimInput = CaldeNia.Sim.Input;
using SimVec2 = CaldeNia.Sim.Vec2;
using SimButton = CaldeNia.Sim.Button;

namespace IxleVik;

// Drives a summoned fighter: either through the simulation's input (Think)
// or through the game's own controls (Vanilla).
public class FighterBrain : CaldeNia.IFighterBrain
{
    /// <summary>
    /// Followed when there is no target, used as the centre of the enemy search, and enemies
    /// targeting it are preferred.
    /// </summary>
    public Player Leader;
    /// <summary>
    /// When set, this is the only character ever targeted, and there is no fallback to other
    /// enemies.
    /// </summary>
    public Character Prey;
    /// <summary>
    /// Radius of the enemy search around the leader; Prey is dropped beyond twice this distance.
    /// </summary>
    public float SightRange = 30f;
    public FightStyle Style = FightStyle.Roll();

    public Character Target { get; private set; }

    /// <summary>
    /// Reflective accessors for private game fields, read by Danger and Threat.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        RhSafe.FieldRef<Humanoid, Attack>("m_currentAttack", "IxleVik\\Summons\\FighterBrain.cs", 67);
    private static readonly AccessTools.FieldRef<Projectile, Vector3> ProjectileVel =
        RhSafe.FieldRef<Projectile, Vector3>("m_vel", "IxleVik\\Summons\\FighterBrain.cs", 68);
    private static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner =
        RhSafe.FieldRef<Projectile, Character>("m_owner", "IxleVik\\Summons\\FighterBrain.cs", 69);

    // Queued inputs, each held for a number of ticks.
    private readonly Queue<(SimInput Input, int Ticks)> _plan = new();
    /// <summary>
    /// The plan entry currently playing, with Ticks counting how many more ticks it is repeated.
    /// </summary>
    private (SimInput Input, int Ticks) _step;

    /// <summary>
    /// Shared by both modes, so target re-picking is paced the same way whichever mode runs.
    /// </summary>
    private float _pickAt;
    private float _nextMove;
    private float _strafeFlip;
    private float _backOffUntil;
    private float _shotCheckAt;
    /// <summary>
    /// True once the current swing has been answered, or was deliberately left unanswered.
    /// </summary>
    private bool _answered;
    private bool _targetWasAttacking;
    private bool _punish;
    private Attack _seenAttack;
    private float _swingSeenAt = -1f;
    private int _strafe = 1;

    // Game-controls mode.
    private float _shotAt;
    /// <summary>
    /// Game-controls mode keeps its own timers so it does not disturb the simulation-mode state
    /// above.
    /// </summary>
    private float _vStrafeFlip;
    private float _holdUntil;
    private float _vDodgeAt;
    /// <summary>
    /// True while a bow draw or looping attack is being held.
    /// </summary>
    private bool _holding;
    /// <summary>
    /// Alternates so that a button press is never sent on two ticks in a row.
    /// </summary>
    private bool _tapped;
    private int _vStrafe = 1;

    public SimInput Think(CaldeNia.Controller self)
    {
        Player me = self.GetComponent<Player>();
        float now = Time.fixedTime;
        if (me == null || me.IsDead())
            return default;

        // Re-picks at most every 0.5 s; between picks the previous Target is kept even if it has
        // died.
        if (now >= _pickAt)
        {
            _pickAt = now + 0.5f;
            Target = PickTarget(me);
        }
        self.LockTarget = Target;

        if (Target == null)
        {
            // Clears any leftover plan so it does not resume when a new target appears.
            Drop();
            return Follow(me);
        }

        Vector3 toTarget = Target.transform.position - me.transform.position;
        toTarget.y = 0f;
        float dist = toTarget.magnitude;
        // Atan2(x, z) measures heading from the +z axis, so a target straight along +x gives 90
        // degrees before conversion to the sim's yaw.
        float yaw = CaldeNia.Space.YawToSim(Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg);
        bool grounded = self.Sim != null && self.Sim.State == CaldeNia.Sim.StateKind.Ground;
        float stamina = me.GetStaminaPercentage();

        // Danger also updates the swing and punish bookkeeping, so none of that happens while
        // airborne.
        if (grounded)
        {
            SimInput? danger = Danger(me, dist, now, stamina);
            if (danger.HasValue)
            {
                SimInput answer = danger.Value;
                answer.CamYaw = yaw;
                return answer;
            }
        }

        // Once queued, a plan plays out uninterrupted; only Danger's roll and guard answers cut it
        // short.
        if (_step.Ticks > 0 || _plan.Count > 0)
            return Next(yaw);

        // Weapon reach plus the target's radius, e.g. 2.5 + 0.5 = 3.
        float reach = Reach(self) + Target.GetRadius();

        // The window is pushed forward on every tick that stamina stays under 15%, so backing off
        // lasts 1.2–2.2 s past recovery.
        if (stamina < 0.15f)
            _backOffUntil = now + Random.Range(1.2f, 2.2f);

        // Retreats at 0.7 speed, guarding on every tick when GuardLove exceeds 0.2, otherwise on a
        // coin flip each tick.
        if (now < _backOffUntil)
            return With(yaw, new SimVec2(0f, -0.7f), Style.GuardLove > 0.2f || Random.value < 0.5f, false);

        // Punishes an ended swing with at most two hits, stepping forward when the target is just
        // outside reach.
        if (_punish && grounded && dist < reach + 1.5f && stamina > 0.25f)
        {
            _punish = false;
            Combo(Mathf.Min(Style.ComboMax, 2), dist > reach ? 1f : 0f);
            return Next(yaw);
        }

        if (dist > reach)
        {
            // Running attack only between 2 and 4.5 beyond reach, with a per-tick chance of
            // RunningLove × 0.05.
            if (grounded && dist < reach + 4.5f && dist > reach + 2f && now >= _nextMove
                && Random.value < Style.RunningLove * 0.05f)
            {
                RunningAttack(dist);
                return Next(yaw);
            }
            if (grounded && dist < reach + 2.2f && now >= _nextMove && Random.value < Style.JumpLove * 0.06f)
            {
                JumpAttack();
                return Next(yaw);
            }
            // Sprints (Dodge held) when more than 6 beyond reach and stamina is above half.
            bool far = dist > reach + 6f;
            return With(yaw, new SimVec2(0f, 1f), false, far && stamina > 0.5f);
        }

        if (grounded && now >= _nextMove && stamina > 0.2f)
        {
            // Delay before the next move choice, e.g. Aggression 0.5 gives Lerp 1.15 s, scaled by
            // 0.8–1.3.
            _nextMove = now + Mathf.Lerp(1.8f, 0.5f, Style.Aggression) * Random.Range(0.8f, 1.3f);
            float pick = Random.value;
            // Weighted pick by subtraction: ChargeLove 0.4 gives a 0.2 chance of a charged heavy,
            // and BackstepLove 0.5 the next 0.15. Any remainder becomes a combo of 1 to ComboMax
            // hits, since the integer Range excludes its upper bound.
            if ((pick -= Style.ChargeLove * 0.5f) < 0f)
                ChargedHeavy();
            else if ((pick -= Style.BackstepLove * 0.3f) < 0f)
                BackstepAttack();
            else if ((pick -= Style.RollAttackLove * 0.3f) < 0f)
                RollAttack();
            else
                Combo(Random.Range(1, Style.ComboMax + 1), 0f);
            return Next(yaw);
        }

        if (now >= _strafeFlip)
        {
            _strafeFlip = now + Random.Range(0.8f, 2.5f);
            // The strafe side is reconsidered every 0.8–2.5 s and flips 70% of the time.
            _strafe = Random.value < 0.7f ? -_strafe : _strafe;
        }

        // Preferred distance, e.g. reach 3 gives 2.85 at Aggression 0 and 1.65 at 1, with a ±0.4
        // dead zone where only strafing happens.
        float spacing = Mathf.Lerp(0.95f, 0.55f, Style.Aggression) * reach;
        float forward = dist > spacing + 0.4f ? 0.6f : dist < spacing - 0.4f ? -0.6f : 0f;
        return With(yaw, new SimVec2(0.55f * _strafe, forward), Random.value < Style.GuardLove, false);
    }

    // Reacts to the target's swing or to an incoming projectile; null when nothing threatens.
    private SimInput? Danger(Player me, float dist, float now, float stamina)
    {
        // Non-humanoid targets yield no attack and so never count as swinging.
        Attack attack = Target is Humanoid humanoid ? CurrentAttack(humanoid) : null;
        bool swinging = Target.InAttack() && attack != null;

        // A new swing is a different Attack object or a fresh start; with probability 1 −
        // Awareness it is marked answered and so ignored.
        if (swinging && (attack != _seenAttack || !_targetWasAttacking))
        {
            _seenAttack = attack;
            _swingSeenAt = now;
            _answered = Random.value > Style.Awareness;
        }

        // When a swing ends, punishing is armed with probability 0.4 + 0.5 × Aggression, e.g. 0.65
        // at 0.5.
        if (!swinging && _targetWasAttacking)
            _punish = Random.value < 0.4f + 0.5f * Style.Aggression;

        _targetWasAttacking = swinging;

        // Answers once, no earlier than Style.Reaction seconds after the swing was seen; out of
        // range it keeps re-checking each tick.
        if (swinging && !_answered && now - _swingSeenAt >= Style.Reaction)
        {
            Attack.AttackType type = attack.m_attackType;
            bool shot = type == Attack.AttackType.Projectile || type == Attack.AttackType.TriggerProjectile;
            // Danger radius, e.g. range 2 plus radii 0.5 and 0.5 plus 0.6 gives 3.6, with 1.5 more
            // for area attacks.
            float threat = attack.m_attackRange + Target.GetRadius() + me.GetRadius() + 0.6f;
            if (type == Attack.AttackType.Area)
                threat += 1.5f;

            if (shot || dist <= threat)
            {
                _answered = true;

                // Projectile swings are answered at any distance with a sideways roll, and area
                // swings with a backward roll.
                if (shot)
                    return Roll(new SimVec2(Random.value < 0.5f ? -1f : 1f, 0f), stamina);

                if (type == Attack.AttackType.Area)
                    return Roll(new SimVec2(0f, -1f), stamina);

                // One roll of the dice covers both choices: guard with chance GuardLove, then
                // backstep with the next BackstepLove × 0.6.
                float pick = Random.value;
                if (pick < Style.GuardLove && stamina > 0.15f)
                {
                    Drop();
                    return new SimInput { Guard = new SimButton { Held = true, Pressed = true } };
                }

                if (pick < Style.GuardLove + Style.BackstepLove * 0.6f && stamina > 0.2f)
                    return Backstep();

                // Horizontal swings are escaped mostly backward or forward; others mostly
                // sideways.
                SimVec2 way = type == Attack.AttackType.Horizontal
                    ? new SimVec2(Random.Range(-0.4f, 0.4f), Random.value < 0.6f ? -1f : 1f)
                    : new SimVec2(Random.value < 0.5f ? -1f : 1f, Random.Range(-0.3f, 0.3f));
                return Roll(way, stamina);
            }
        }

        // Scans projectiles every 0.1 s. The first threatening one decides the outcome: a sideways
        // roll with chance Awareness, otherwise the scan stops until the next check.
        if (now >= _shotCheckAt)
        {
            _shotCheckAt = now + 0.1f;
            foreach (Projectile projectile in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
            {
                if (projectile == null || !Threat(projectile, me))
                    continue;

                if (Random.value >= Style.Awareness)
                    break;

                return Roll(new SimVec2(Random.value < 0.5f ? -1f : 1f, 0f), stamina);
            }
        }

        return null;
    }

    // An enemy projectile closing in that will pass near the body.
    private static bool Threat(Projectile projectile, Player me)
    {
        Character owner = ProjectileOwner(projectile);
        if (owner == null || owner == me || !BaseAI.IsEnemy(owner, me))
            return false;

        Vector3 vel = ProjectileVel(projectile);
        Vector3 toMe = me.GetCenterPoint() - projectile.transform.position;
        float speed = vel.magnitude;
        // Rejects slow projectiles, those more than 12 away, and those not heading toward the
        // body.
        if (speed < 1f || toMe.magnitude > 12f || Vector3.Dot(vel, toMe) <= 0f)
            return false;

        // Time to closest approach and the offset at that moment, e.g. vel (10,0,0) and toMe
        // (5,0,1) give 0.5 s and a miss of 1, which counts as a threat.
        float arrival = Vector3.Dot(toMe, vel) / (speed * speed);
        Vector3 miss = toMe - vel * arrival;
        return arrival < 0.6f && miss.magnitude < 1.2f;
    }

    /// <summary>
    /// Keeps the other input fields and presses the chosen buttons; plans follow each Tap tick with
    /// an Up tick so the sim sees a release.
    /// </summary>
    private static SimInput Tap(SimInput input, bool light = false, bool heavy = false, bool dodge = false, bool jump = false)
    {
        var button = new SimButton { Held = true, Pressed = true };
        if (light) input.Light = button;
        if (heavy) input.Heavy = button;
        if (dodge) input.Dodge = button;
        if (jump) input.Jump = button;
        return input;
    }

    private static SimInput Up(SimInput input, bool light = false, bool heavy = false, bool dodge = false, bool jump = false)
    {
        var button = new SimButton { Released = true };
        if (light) input.Light = button;
        if (heavy) input.Heavy = button;
        if (dodge) input.Dodge = button;
        if (jump) input.Jump = button;
        return input;
    }

    private SimInput Roll(SimVec2 way, float stamina)
    {
        // Below 12% stamina it guards instead, leaving the plan intact.
        if (stamina < 0.12f)
            return new SimInput { Guard = new SimButton { Held = true, Pressed = true } };

        var input = new SimInput { Mv = way };
        Drop();
        // Queues the release for the next tick while still moving the same way.
        _plan.Enqueue((Up(new SimInput { Mv = way }, dodge: true), 1));
        return Tap(input, dodge: true);
    }

    private void Drop()
    {
        _plan.Clear();
        _step = default;
    }

    private SimInput Backstep()
    {
        Drop();
        _plan.Enqueue((Up(default, dodge: true), 1));
        return Tap(default, dodge: true);
    }

    private void Combo(int hits, float forward)
    {
        for (int hit = 0; hit < hits; hit++)
        {
            var input = new SimInput { Mv = new SimVec2(0f, forward) };
            _plan.Enqueue((Tap(input, light: true), 1));
            _plan.Enqueue((Up(default, light: true), 1));
            // 18–29 idle ticks between hits.
            _plan.Enqueue((default, Random.Range(18, 30)));
        }
    }

    private void ChargedHeavy()
    {
        bool full = Random.value < 0.6f;
        var hold = new SimInput { Heavy = new SimButton { Held = true } };
        _plan.Enqueue((Tap(default, heavy: true), 1));
        // Holds heavy for 70 ticks in 60% of cases, otherwise 20–44.
        _plan.Enqueue((hold, full ? 70 : Random.Range(20, 45)));
        _plan.Enqueue((Up(default, heavy: true), 1));
        _plan.Enqueue((default, 30));
    }

    private void JumpAttack()
    {
        var ahead = new SimInput { Mv = new SimVec2(0f, 1f) };
        _plan.Enqueue((Tap(ahead, jump: true), 1));
        _plan.Enqueue((Up(ahead, jump: true), 1));
        _plan.Enqueue((ahead, 10));
        bool heavy = Random.value < 0.4f;
        // The positional flags select light or heavy, never both.
        _plan.Enqueue((Tap(ahead, !heavy, heavy), 1));
        _plan.Enqueue((Up(default, !heavy, heavy), 1));
        _plan.Enqueue((default, 40));
    }

    private void RollAttack()
    {
        var way = new SimVec2(Random.value < 0.5f ? -0.7f : 0.7f, 0.7f);
        _plan.Enqueue((Tap(new SimInput { Mv = way }, dodge: true), 1));
        _plan.Enqueue((Up(new SimInput { Mv = way }, dodge: true), 1));
        _plan.Enqueue((default, 24));
        _plan.Enqueue((Tap(default, light: true), 1));
        _plan.Enqueue((Up(default, light: true), 1));
        _plan.Enqueue((default, 25));
    }

    private void BackstepAttack()
    {
        _plan.Enqueue((Tap(default, dodge: true), 1));
        _plan.Enqueue((Up(default, dodge: true), 1));
        _plan.Enqueue((default, 16));
        _plan.Enqueue((Tap(default, light: true), 1));
        _plan.Enqueue((Up(default, light: true), 1));
        _plan.Enqueue((default, 25));
    }

    private void RunningAttack(float dist)
    {
        var run = new SimInput { Mv = new SimVec2(0f, 1f), Dodge = new SimButton { Held = true } };
        _plan.Enqueue((Tap(new SimInput { Mv = new SimVec2(0f, 1f) }, dodge: true), 1));
        // Sprint time grows with distance, e.g. 5 gives 40 ticks, clamped to 25–60.
        _plan.Enqueue((run, Mathf.Clamp((int)(dist * 8f), 25, 60)));
        _plan.Enqueue((Tap(run, light: true), 1));
        // Releases the light attack and the sprint together.
        _plan.Enqueue((Up(default, light: true, dodge: true), 1));
        _plan.Enqueue((default, 30));
    }

    private SimInput Next(float yaw)
    {
        // Fetches the next entry only when the current one is used up; an empty plan yields
        // default input with Ticks below zero, which Think treats as idle.
        if (_step.Ticks <= 0)
            _step = _plan.Count > 0 ? _plan.Dequeue() : default;

        SimInput input = _step.Input;
        _step.Ticks--;
        input.CamYaw = yaw;
        return input;
    }

    private static SimInput With(float yaw, SimVec2 mv, bool guard = false, bool sprint = false)
    {
        var input = new SimInput { CamYaw = yaw, Mv = mv };
        if (guard)
            input.Guard = new SimButton { Held = true };
        // The sim treats a held Dodge as sprint.
        if (sprint)
            input.Dodge = new SimButton { Held = true };
        return input;
    }

    // Drives the game's own controls, used for weapons the simulation doesn't cover.
    public void Vanilla(CaldeNia.Controller self)
    {
        Player me = self.GetComponent<Player>();
        float now = Time.fixedTime;
        if (me == null || me.IsDead())
            return;

        if (now >= _pickAt)
        {
            _pickAt = now + 0.5f;
            Target = PickTarget(me);
        }
        self.LockTarget = Target;

        ItemDrop.ItemData weapon = me.GetCurrentWeapon();

        if (Target == null)
        {
            _holding = false;
            // With no leader the offset is zero, so it stands still without turning.
            Vector3 toLeader = Leader != null ? Leader.transform.position - me.transform.position : Vector3.zero;
            toLeader.y = 0f;
            if (toLeader.sqrMagnitude > 0.01f)
                me.SetLookDir(toLeader.normalized, 0f);
            me.SetControls(toLeader.magnitude > 3f ? Vector3.forward : Vector3.zero,
                false, false, false, false, false, false, false, false, toLeader.magnitude > 8f, false, false);
            return;
        }

        Vector3 toTarget = Target.transform.position - me.transform.position;
        toTarget.y = 0f;
        float dist = toTarget.magnitude;
        bool ranged = Mimic.Ranged(weapon);
        Attack attack = weapon != null ? weapon.m_shared.m_attack : null;

        Vector3 aim = Target.GetCenterPoint() - me.GetEyePoint();
        // Raises bow aim by 3.5% of the distance, e.g. 0.7 at 20.
        if (attack != null && attack.m_bowDraw)
            aim.y += dist * 0.035f;
        me.SetLookDir(aim.normalized, 0f);

        float range = attack != null ? attack.m_attackRange : 2f;
        float minDist = ranged ? 6f : 0f;
        // Ranged fighters hold between 6 and their range clamped to 10–22; melee fighters close to
        // at least 1.6 plus the target's radius.
        float maxDist = ranged ? Mathf.Clamp(range, 10f, 22f) : Mathf.Max(range, 1.6f) + Target.GetRadius();

        if (now >= _vStrafeFlip)
        {
            _vStrafeFlip = now + Random.Range(1f, 2.5f);
            _vStrafe = -_vStrafe;
        }

        // Local-axis movement: advance, back away while strafing, or strafe in place.
        Vector3 move = dist > maxDist ? Vector3.forward
            : dist < minDist ? new Vector3(0.5f * _vStrafe, 0f, -1f)
            : new Vector3(0.6f * _vStrafe, 0f, 0f);
        if (me.InAttack() || _holding)
            move = Vector3.zero;

        bool dodge = false;
        // Per-tick dodge chance of Awareness × 0.08 against a nearby swinging target, at most once
        // every 1.2 s.
        if (!_holding && Target.InAttack() && dist < 4f + Target.GetRadius() && now >= _vDodgeAt
            && Random.value < Style.Awareness * 0.08f)
        {
            _vDodgeAt = now + 1.2f;
            dodge = true;
            move = new Vector3(Random.value < 0.5f ? -1f : 1f, 0f, -0.3f);
        }

        bool press = false;
        bool hold = false;
        bool inRange = dist <= maxDist + 0.5f;

        if (attack != null && attack.m_bowDraw)
        {
            if (_holding)
            {
                // Keeps drawing until the bow is full and _holdUntil (0.7–1.9 s after starting)
                // has passed, then waits 0.3–0.9 s before the next shot.
                hold = me.GetAttackDrawPercentage() < 1f || now < _holdUntil;
                if (!hold)
                {
                    _holding = false;
                    _shotAt = now + Random.Range(0.3f, 0.9f);
                }
            }
            else if (inRange && now >= _shotAt && !me.InAttack())
            {
                _holding = hold = true;
                _holdUntil = now + 0.3f + Random.Range(0.4f, 1.6f);
            }

            // Abandons the hold if the draw is still empty 3 s past its planned end.
            if (_holding && me.GetAttackDrawPercentage() <= 0f && now > _holdUntil + 3f)
                _holding = false;
        }
        else if (attack != null && attack.m_loopingAttack)
        {
            if (_holding)
            {
                hold = now < _holdUntil;
                if (!hold)
                {
                    _holding = false;
                    _shotAt = now + Random.Range(0.6f, 1.5f);
                }
            }
            else if (inRange && now >= _shotAt && !me.InAttack())
            {
                // Looping attacks are pressed once and then held for 1.5–3.5 s.
                press = hold = _holding = true;
                _holdUntil = now + Random.Range(1.5f, 3.5f);
            }
        }
        else
        {
            // Reload-requiring weapons wait until loaded; _tapped makes the press alternate so no
            // two consecutive ticks both press.
            if (inRange && now >= _shotAt && !me.InAttack()
                && (attack == null || !attack.m_requiresReload || me.IsWeaponLoaded()))
            {
                press = !_tapped;
                _tapped = press;
                if (press)
                    _shotAt = now + (ranged ? Random.Range(0.4f, 1.1f) : Mathf.Lerp(1.6f, 0.5f, Style.Aggression));
            }
            else
                _tapped = false;
        }

        // Runs when more than 6 beyond the preferred distance.
        me.SetControls(move, press, hold, false, false, false, false, false, false, dist > maxDist + 6f, false, dodge);
    }

    private SimInput Follow(Player me)
    {
        SimInput input = default;
        if (Leader == null)
            return input;

        Vector3 toLeader = Leader.transform.position - me.transform.position;
        toLeader.y = 0f;
        // Stays idle within 3; walks at 0.6, goes full speed beyond 8 and sprints beyond 14.
        if (toLeader.magnitude < 3f)
            return input;

        input.CamYaw = CaldeNia.Space.YawToSim(Mathf.Atan2(toLeader.x, toLeader.z) * Mathf.Rad2Deg);
        input.Mv = new SimVec2(0f, toLeader.magnitude > 8f ? 1f : 0.6f);
        if (toLeader.magnitude > 14f)
            input.Dodge = new SimButton { Held = true };
        return input;
    }

    private Character PickTarget(Player me)
    {
        if (Prey != null)
        {
            if (!Prey.IsDead() && Vector3.Distance(Prey.transform.position, me.transform.position) <= SightRange * 2f)
                return Prey;
            return null;
        }

        // Scores are distances from the leader and must beat SightRange. The current target gets 4
        // off so it is kept, and enemies targeting the leader get 6 off, e.g. 33 becomes 27 and
        // qualifies at range 30.
        Vector3 center = Leader != null ? Leader.transform.position : me.transform.position;
        Character best = null;
        float bestScore = SightRange;

        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (candidate == null || candidate == me || candidate.IsDead() || !BaseAI.IsEnemy(me, candidate))
                continue;

            // Skips flyers more than 3 above the fighter.
            if (candidate.IsFlying() && candidate.transform.position.y - me.transform.position.y > 3f)
                continue;

            float score = Vector3.Distance(candidate.transform.position, center);
            if (candidate == Target)
                score -= 4f;

            if (Leader != null)
            {
                BaseAI ai = candidate.GetBaseAI();
                if (ai != null && ai.GetTargetCreature() == Leader)
                    score -= 6f;
            }

            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }

    private static float Reach(CaldeNia.Controller self)
    {
        ItemDrop.ItemData right = self.Right;
        // With no right-hand item the reach is 1.6; otherwise the attack range is clamped to
        // 1.6–3.2.
        return Mathf.Clamp(right != null ? right.m_shared.m_attack.m_attackRange : 1.6f, 1.6f, 3.2f);
    }
}
