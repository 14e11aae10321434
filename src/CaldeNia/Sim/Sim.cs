/*
 * Provides block-based level collision, angle and segment math, and a training dummy that can be
 * struck and can swing back. BlockLevel gives ground height from the blocks covering a point, and
 * moves a body by trying the full step first, then each axis alone. Dummy is advanced by Step once
 * per 60 Hz step and runs a small state machine from idle through windup, strike and recover. Step
 * returns an Incoming when the strike lands. TakeHit is called from outside and can push the dummy
 * into stagger or death. ActiveHit holds a live hit's values, with sweep arrays sized by
 * Player.SWEEP_STEPS.
 */
using System.Collections.Generic;

namespace CaldeNia.Sim
{
    // === collision ===============================================

    /// <summary>A level of axis-aligned blocks. The body steps up at most 0.35.</summary>
    public class BlockLevel : ILevel
    {
        public readonly List<Block> Blocks = new List<Block>();

        /// <summary>
        /// Starts from 0, so a point no block covers reads as ground level 0. Block edges count as
        /// covering.
        /// </summary>
        public float Height(float x, float z)
        {
            var h = 0f;
            foreach (var b in Blocks)
                if (x >= b.MinX && x <= b.MaxX && z >= b.MinZ && z <= b.MaxZ) h = F.Max(h, b.Top);
            return h;
        }

        /// <summary>
        /// A move is accepted when the ground at the target is at most 0.35 above pos.Y. Otherwise
        /// it tries X alone, then Z alone, so an angled move into a wall still slides along it. Y
        /// is never changed here. Example: at y 1, a top of 1.3 is stepped onto and a top of 1.4
        /// blocks.
        /// </summary>
        public void Slide(ref Vec3 pos, Vec3 delta)
        {
            const float step = 0.35f;
            var here = pos.Y + step;
            var nx = pos.X + delta.X;
            var nz = pos.Z + delta.Z;
            if (Height(nx, nz) <= here) { pos.X = nx; pos.Z = nz; }
            else if (Height(nx, pos.Z) <= here) pos.X = nx;
            else if (Height(pos.X, nz) <= here) pos.Z = nz;
        }

        /// <summary>
        /// The arguments are x range, then z range, then top height.
        /// </summary>
        void Add(float x0, float x1, float z0, float z1, float top) =>
            Blocks.Add(new Block { MinX = x0, MaxX = x1, MinZ = z0, MaxZ = z1, Top = top });

        /// <summary>A flat plane.</summary>
        public static BlockLevel Flat() => new BlockLevel();

        /// <summary>The training arena, step for step.</summary>
        public static BlockLevel Arena()
        {
            var a = new BlockLevel();
            a.Add(-8, -6, 4, 6, 1);
            a.Add(-11, -8, 4, 6, 1.75f);
            a.Add(-13, -11, 4, 6, 2.5f);
            a.Add(-14, -13, -4, 8, 2.5f);
            a.Add(-15, -12, 9.5f, 13.5f, 2.5f);
            a.Add(9, 10.5f, 0f, 1.5f, 1);
            a.Add(10.5f, 12, 0f, 1.5f, 2);
            a.Add(-4, -1, -13.5f, -10.5f, 0.3f);
            a.Add(-3.5f, -1.5f, -13, -11, 0.6f);
            a.Add(12.5f, 16, -7, -4, 1.5f);
            // Four pillars, each 1 by 1, centred at x -6, -2, 2 and 6, with tops at 3.5.
            foreach (var cx in new float[] { -6, -2, 2, 6 })
                a.Add(cx - 0.5f, cx + 0.5f, -9, -8, 3.5f);
            // Fifteen steps, each 0.3 wide, running from x 8 to 12.5 and rising by 0.1 each. Every
            // rise is within the 0.35 step limit.
            for (var i = 0; i < 15; i++) { var from = 8 + i * 0.3f; a.Add(from, from + 0.3f, -7, -4, (i + 1) * 0.1f); }
            // Eighty-four steps, each 0.5 wide, running from x 8 to 50 and rising by 0.25 each, up
            // to a top of 21.
            for (var i = 0; i < 84; i++) { var from = 8 + i * 0.5f; a.Add(from, from + 0.5f, 10, 13, (i + 1) * 0.25f); }
            var w = 50f;
            // A platform from x 50 to 55 at height 21, meeting the top of the long stair.
            a.Add(w, w + 5, 8, 15, 21);
            return a;
        }

        public struct Block { public float MinX, MinZ, MaxX, MaxZ, Top; }
    }

    // === math =====================================================

    public static class SimMath
    {
        public static Vec3 DirOf(float yaw) => new Vec3(F.Sin(yaw), 0, F.Cos(yaw));
        public static float YawOf(Vec3 dir) => F.Atan2(dir.X, dir.Z);

        /// <summary>
        /// Shifts the difference by pi, wraps it by a full turn and shifts it back, giving the
        /// signed short way round.
        /// </summary>
        public static float AngleDiff(float from, float to) =>
            F.RemEuclid(to - from + 3.1415927f, 6.2831855f) - 3.1415927f;

        /// <summary>
        /// The result is not re-wrapped, so yaw can drift past a full turn over many calls.
        /// </summary>
        public static float TurnToward(float yaw, float goal, float maxStep) =>
            yaw + F.Clamp(AngleDiff(yaw, goal), -maxStep, maxStep);

        public static float Approach(float value, float goal, float maxStep) =>
            value + F.Clamp(goal - value, -maxStep, maxStep);

        /// <summary>The distance between the closest two points of the two segments.</summary>
        public static float SegmentDistance(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
        {
            var u = b - a;
            var v = d - c;
            var w = a - c;
            var A = u.Dot(u);
            var B = u.Dot(v);
            var C = v.Dot(v);
            var D = u.Dot(w);
            var E = v.Dot(w);
            var discriminant = A * C - B * B;
            var s = discriminant > 1e-8f ? F.Clamp((B * E - C * D) / discriminant, 0, 1) : 0f;
            var t = C > 1e-8f ? F.Clamp((B * s + E) / C, 0, 1) : 0f;
            if (A > 1e-8f) s = F.Clamp((B * t - D) / A, 0, 1);
            return (a + u * s).Distance(c + v * t);
        }
    }

    // === moves ===================================================

    public class ActiveHit
    {
        public float Attack, Mv, GuardDamage, Stop;
        public float Radius;
        public Vec3[] SweepA = new Vec3[Player.SWEEP_STEPS], SweepB = new Vec3[Player.SWEEP_STEPS];
    }

    /// <summary>A training dummy: it takes hits and, when aggressive, swings back.</summary>
    public class Dummy
    {
        public const float RADIUS = 0.5f, HEIGHT = 2.3f;

        public const float MAX_HP = 1200f;

        public Vec3 Pos;
        /// <summary>
        /// Starts facing pi; Step then turns it toward the player.
        /// </summary>
        public float Yaw = 3.1415927f;
        public float Hp = MAX_HP, Poise = MaxPoise;

        /// <summary>
        /// All timers below are in seconds and are advanced by Dt per step.
        /// </summary>
        const float Dt = 1f / 60;
        const float MaxPoise = 60;
        const float AggroRange = 4.2f;
        const float Cooldown = 1.6f;
        public const float WINDUP = 0.9f;
        const float TrackUntil = 0.6f;
        public const float STRIKE = 0.1f;
        const float Recover = 1.2f;
        const float Stagger = 1.6f;
        const float Respawn = 4f;
        /// <summary>
        /// Swings are taken in turn by _next: middle, low small, large, then the large throw, after
        /// which the order repeats.
        /// </summary>
        static readonly (bool Low, HurtLevel Level)[] Swings =
        {
            (false, HurtLevel.Middle),
            (true, HurtLevel.Small),
            (false, HurtLevel.Large),
            (false, HurtLevel.LargeThrow),
        };

        public const float HEAD_HEIGHT = 2.45f, HEAD_RADIUS = 0.3f;

        public DState State = DState.Idle;
        public bool Low;
        public float T;
        public bool Aggressive;
        /// <summary>
        /// Both are cleared at the start of each windup.
        /// </summary>
        public bool Connected, EvadeLogged;
        public HurtLevel Level = HurtLevel.Middle;
        /// <summary>
        /// While positive, Step only counts this down, freezing every timer and state.
        /// </summary>
        public float HitStop;
        /// <summary>
        /// A byte counter, so it wraps after 255 swings, and _next % 4 then restarts at 0.
        /// </summary>
        byte _next;
        float _sinceHit;

        public Dummy(Vec3 pos) { Pos = pos; }

        public bool Alive => State != DState.Dead;
        public bool Hostile => Aggressive && Alive;

        /// <summary>
        /// Every state change restarts T, so each duration is measured from entry.
        /// </summary>
        void Enter(DState state, bool low = false) { State = state; Low = low; T = 0; }

        /// <summary>
        /// Cancels only an attack in progress; stagger and death are left to run out.
        /// </summary>
        public void Calm()
        {
            if (State == DState.Windup || State == DState.Strike || State == DState.Recover)
                Enter(DState.Idle);
        }

        /// <summary>
        /// Damage is applied first, so a lethal hit kills without touching poise. The returned text
        /// is a log suffix, empty when neither happens. Example: with 60 poise and hits of 35
        /// poise, the second hit leaves -10, breaks poise and refills it to 60.
        /// </summary>
        public string TakeHit(float damage, float poise)
        {
            Hp -= damage;
            _sinceHit = 0;
            if (Hp <= 0) { Hp = 0; Enter(DState.Dead); return " - defeated"; }
            Poise -= poise;
            if (Poise <= 0) { Poise = MaxPoise; Enter(DState.Stagger); return " - poise broken"; }
            return "";
        }

        /// <summary>Advance one 60 Hz step. Returns the hit when this step connected.</summary>
        public Incoming Step(Vec3 player, bool playerDead)
        {
            // During hit stop even _sinceHit stops, so poise regeneration waits too.
            if (HitStop > 0) { HitStop -= Dt; return null; }
            T += Dt;
            _sinceHit += Dt;
            // Poise refills completely once 5 seconds pass without a hit.
            if (_sinceHit > 5) Poise = MaxPoise;

            var to = new Vec3(player.X - Pos.X, 0, player.Z - Pos.Z);
            var distance = to.Length();
            // Skipped when the player is within 0.01, where no direction is defined. The rate is
            // in degrees per second scaled by Dt, so 180 gives 3 degrees per step.
            void Track(float rate)
            {
                if (distance > 0.01f) Yaw = SimMath.TurnToward(Yaw, SimMath.YawOf(to), F.ToRadians(rate) * Dt);
            }
            switch (State)
            {
                case DState.Idle:
                    Track(180);
                    // A swing starts only after 1.6 seconds in Idle, and only with the player
                    // within 4.2 horizontally and within 1.5 vertically.
                    if (Aggressive && !playerDead && F.Abs(player.Y - Pos.Y) < 1.5f &&
                        T >= Cooldown && distance <= AggroRange)
                    {
                        Connected = false;
                        EvadeLogged = false;
                        var swing = Swings[_next % Swings.Length];
                        _next++;
                        Level = swing.Level;
                        Enter(DState.Windup, swing.Low);
                    }
                    break;
                case DState.Windup:
                    // Aim follows the player for the first 0.6 seconds of the 0.9-second windup,
                    // then stays fixed for the last 0.3.
                    if (T < TrackUntil) Track(240);
                    if (T >= WINDUP) Enter(DState.Strike, Low);
                    break;
                case DState.Strike:
                    // The strike lasts 0.1 seconds, about six steps, and can return a hit on any
                    // of them while Connected is false.
                    if (T >= STRIKE)
                    {
                        Enter(DState.Recover);
                    }
                    else if (!Connected)
                    {
                        // The low swing reaches 3.6 over a 180-degree half-angle, which passes for
                        // any direction. The others reach 3.4 within 40 degrees of facing.
                        var reach = Low ? 3.6f : 3.4f;
                        var arc = Low ? 180f : 40f;
                        var (damage, stamina) = Level switch
                        {
                            HurtLevel.Small => (120f, 30f),
                            HurtLevel.Middle => (160f, 40f),
                            HurtLevel.Large => (200f, 50f),
                            _ => (240f, MaxPoise),
                        };
                        var facing = SimMath.DirOf(Yaw);
                        var inArc = to.NormalizeOrZero().Dot(facing) >= F.Cos(F.ToRadians(arc));
                        // Only a target at about the dummy's own level is hit.
                        if (distance <= reach && inArc && F.Abs(player.Y - Pos.Y) < 2.5f)
                            return new Incoming { Damage = damage, Stamina = stamina, From = Pos, Low = Low, Level = Level };
                    }
                    break;
                case DState.Recover:
                    if (T >= Recover) Enter(DState.Idle);
                    break;
                case DState.Stagger:
                    if (T >= Stagger) Enter(DState.Idle);
                    break;
                case DState.Dead:
                    // After 4 seconds, a fresh dummy is copied in at the same place with the same
                    // aggression, which resets health, poise, yaw and swing order.
                    if (T >= Respawn)
                    {
                        var aggressive = Aggressive;
                        CopyFrom(new Dummy(Pos) { Aggressive = aggressive });
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Copies every field, so the instance that callers hold stays the same object.
        /// </summary>
        void CopyFrom(Dummy d)
        {
            Pos = d.Pos; Yaw = d.Yaw; Hp = d.Hp; Poise = d.Poise;
            State = d.State; Low = d.Low; T = d.T; Aggressive = d.Aggressive;
            Connected = d.Connected; EvadeLogged = d.EvadeLogged; Level = d.Level;
            HitStop = d.HitStop; _next = d._next; _sinceHit = d._sinceHit;
        }
    }
}
