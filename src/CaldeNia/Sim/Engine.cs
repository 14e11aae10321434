/*
 * Defines the per-action frame data the simulation queries each step, and the small value keys
 * used to find that data. ActionDef holds one action's timing windows, hits and per-frame tables.
 * It answers frame queries either by scanning half-open windows or by blending between whole-frame
 * rows. Moveset and ActionId are comparable keys whose lookups all go through ErData, so
 * ErData.Load must have run first. ActionId packs a tag and three bytes into one int, which is
 * also the dictionary key inside ErData. It also carries fixed start costs and the speed each
 * action leaves the body moving at.
 */
using System;
using IxleVik.ErPort;

namespace CaldeNia.Sim
{
    /// <summary>
    /// One action's data, filled field by field in file order by ErData.ReadAction. Frame values
    /// are floats, so every query below accepts fractional frames, and each window it tests
    /// includes its start frame but not its end.
    /// </summary>
    public class ActionDef
    {
        public string Name, Source;

        public float Total, InputFrom, InputDodgeFrom;

        /// <summary>The frames where each button cancels the action.</summary>
        public float CancelLight, CancelHeavy, CancelDodge, CancelJump, CancelGuard, CancelMove, CancelLeft;

        /// <summary>The frames where the body is intangible.</summary>
        public float IframesFrom, IframesTo;

        public bool JumpFrames;
        public float Stamina;
        /// <summary>
        /// Hit windows in file order; FirstHit gives the first one, or null when the array is
        /// empty.
        /// </summary>
        public Hit[] Hits;

        /// <summary>The heavy charge: the frames where the button is read into it.</summary>
        public bool HasCharge;
        public float ChargeFrom, ChargeTo;

        /// <summary>Turning: where the body cannot turn at all, and where it turns
        /// at a capped rate, in degrees per second.</summary>
        public float[][] NoTurn, Turn;

        /// <summary>Root motion, indexed by whole frames: [left, up, forward].</summary>
        public float[][] Motion;

        /// <summary>Speed multipliers applied by frame windows: [from, to, factor from, factor to].</summary>
        public float[][] Speed;

        public float GuardFrom, GuardTo;

        public float ChainLightFrom, ChainLightTo;
        /// <summary>
        /// A swing byte of zero turns the light chain off whatever its frames say; a nonzero value
        /// is what LightAt returns inside the window.
        /// </summary>
        public byte ChainLightSwing;
        public float ChainHeavyFrom, ChainHeavyTo;

        /// <summary>
        /// Example: with swing 2 and a window from 10 to 20, frame 10 gives 2, and frame 20 gives 0
        /// because the end is excluded.
        /// </summary>
        public int LightAt(float frame)
        {
            if (ChainLightSwing != 0 && frame >= ChainLightFrom && frame < ChainLightTo) return ChainLightSwing;
            return 0;
        }
        /// <summary>
        /// No flag gates this window, so equal From and To values make it never true.
        /// </summary>
        public bool Heavy2At(float frame) => frame >= ChainHeavyFrom && frame < ChainHeavyTo;

        /// <summary>
        /// Instance form that reads this action's own Speed rows.
        /// </summary>
        public float SpeedAt(float frame) => SpeedAt(Speed, frame);

        /// <summary>The factor of the window the frame is in, blended across the window.</summary>
        public static float SpeedAt(float[][] windows, float frame)
        {
            // The first window holding the frame wins, and the factor runs linearly from row[2] at
            // row[0] toward row[3] at row[1]. Example: for row [10, 20, 1, 0.5] at frame 15, the
            // result is 1 + (0.5 - 1) * 5 / 10 = 0.75.
            foreach (var row in windows)
                if (frame >= row[0] && frame < row[1])
                    return row[2] + (row[3] - row[2]) * (frame - row[0]) / (row[1] - row[0]);
            // Frames outside every window run at the normal factor of 1.
            return 1f;
        }

        /// <summary>Root motion at a frame, blended between the two whole frames around it.</summary>
        public void MotionAt(float frame, out float left, out float up, out float forward)
        {
            // An action with no motion rows moves nothing, and this early return avoids indexing
            // an empty table.
            if (Motion.Length == 0) { left = up = forward = 0; return; }
            var last = Motion.Length - 1;
            frame = F.Clamp(frame, 0, last);
            // Row i and the row after it are mixed, with the upper row capped at the last, so the
            // final row blends only with itself. Example: with i 2 and frame 2.25, mix is 0.25,
            // and each component is row 2 plus a quarter of the step to row 3.
            var i = Math.Min((int)F.Floor(frame), last);
            var rowA = Motion[i];
            var rowB = Motion[Math.Min(i + 1, last)];
            var mix = frame - i;
            left = rowA[0] + (rowB[0] - rowA[0]) * mix;
            up = rowA[1] + (rowB[1] - rowA[1]) * mix;
            forward = rowA[2] + (rowB[2] - rowA[2]) * mix;
        }

        /// <summary>
        /// Only the vertical part of MotionAt is returned; the other two outputs are discarded.
        /// </summary>
        public float UpAt(float frame) { MotionAt(frame, out _, out var up, out _); return up; }

        public Hit FirstHit => Hits.Length > 0 ? Hits[0] : null;
        /// <summary>
        /// Any NoTurn row [from, to) that holds the frame forbids turning; with no rows at all,
        /// turning is always allowed.
        /// </summary>
        public bool CanTurn(float frame)
        {
            foreach (var row in NoTurn) if (frame >= row[0] && frame < row[1]) return false;
            return true;
        }
        public float TurnRate(float frame)
        {
            // The first Turn row [from, to, rate] that holds the frame sets the cap. Frames
            // outside every row get 360 degrees per second.
            foreach (var row in Turn) if (frame >= row[0] && frame < row[1]) return row[2];
            return 360f;
        }
        /// <summary>
        /// Blade rows hold two points per whole frame, [ax, ay, az, bx, by, bz], indexed relative
        /// to from. Both points are blended between neighbouring rows, as in MotionAt. An empty
        /// table returns false with both points zero.
        /// </summary>
        public static bool BladeAt(float[][] blade, float from, float frame, out Vec3 a, out Vec3 b)
        {
            a = b = Vec3.Zero;
            if (blade.Length == 0) return false;
            var last = blade.Length - 1;
            var f = F.Clamp(frame - F.Floor(from), 0, last);
            var rowA = blade[(int)f];
            var rowB = blade[Math.Min((int)f + 1, last)];
            var mix = F.Fract(f);
            a = new Vec3(rowA[0] + (rowB[0] - rowA[0]) * mix,
                         rowA[1] + (rowB[1] - rowA[1]) * mix,
                         rowA[2] + (rowB[2] - rowA[2]) * mix);
            b = new Vec3(rowA[3] + (rowB[3] - rowA[3]) * mix,
                         rowA[4] + (rowB[4] - rowA[4]) * mix,
                         rowA[5] + (rowB[5] - rowA[5]) * mix);
            return true;
        }
    }

    /// <summary>A weapon's attack set: which weapon, held in one hand or two.</summary>
    public struct Moveset : IEquatable<Moveset>
    {
        /// <summary>The list index of the active hand's own weapon.</summary>
        public byte Weapon;
        public bool TwoHand;
        /// <summary>
        /// The weapon index is cast to a byte, so indexes above 255 wrap.
        /// </summary>
        public Moveset(int weapon, bool twoHand) { Weapon = (byte)weapon; TwoHand = twoHand; }
        /// <summary>
        /// ErData returns null for combinations the data lacks, which is what Has tests.
        /// </summary>
        public ActionDef Attack(AttackKind kind) => ErData.Attack(Weapon, TwoHand, kind);
        public bool Has(AttackKind kind) => Attack(kind) != null;
        public AirAttackDef Air(bool heavy) => ErData.Air(Weapon, TwoHand, heavy ? 1 : 0);
        /// <summary>
        /// Always reads the one-hand table with kind 2, whatever TwoHand holds.
        /// </summary>
        public AirAttackDef AirPaired() => ErData.Air(Weapon, false, 2);
        /// <summary>
        /// Indexes the loaded weapon list directly, with no range check.
        /// </summary>
        public WeaponInfo Info => ErData.Weapons[Weapon];

        public bool Equals(Moveset o) => Weapon == o.Weapon && TwoHand == o.TwoHand;
        public override bool Equals(object obj) => obj is Moveset o && Equals(o);
        /// <summary>
        /// Distinct for every weapon byte and hand pair: weapon 3 held two-handed hashes to 7.
        /// </summary>
        public override int GetHashCode() => Weapon * 2 + (TwoHand ? 1 : 0);
        public static bool operator ==(Moveset a, Moveset b) => a.Equals(b);
        public static bool operator !=(Moveset a, Moveset b) => !a.Equals(b);
    }

    /// <summary>An action's identity, for looking its derived data up: one tag and
    /// up to three small fields, the shape of every action the engine knows.</summary>
    public struct ActionId : IEquatable<ActionId>
    {
        public ActionTag Tag;
        public byte A, B, C;

        public ActionId(ActionTag tag, byte a = 0, byte b = 0, byte c = 0) { Tag = tag; A = a; B = b; C = c; }

        public static ActionId Roll(Load l, Dir d) => new ActionId(ActionTag.Roll, (byte)l, (byte)d, 0);
        public static ActionId CrouchRoll(Load l, Dir d) => new ActionId(ActionTag.CrouchRoll, (byte)l, (byte)d, 0);
        public static ActionId Jump(JumpKind k) => new ActionId(ActionTag.Jump, (byte)k, 0, 0);
        public static ActionId LandStrafeWalk(Dir d) => new ActionId(ActionTag.LandStrafeWalk, (byte)d, 0, 0);
        public static ActionId LandStrafe(Dir d) => new ActionId(ActionTag.LandStrafe, (byte)d, 0, 0);
        /// <summary>
        /// Attack stores weapon in A, hand in B and kind in C, while Skill below stores ash, part
        /// and weapon. This is why Moveset and Kind read different bytes depending on the tag.
        /// </summary>
        public static ActionId Attack(Moveset m, AttackKind k) =>
            new ActionId(ActionTag.Attack, m.Weapon, (byte)(m.TwoHand ? 1 : 0), (byte)k);
        public static ActionId Hurt(HurtLevel l, Dir d) => new ActionId(ActionTag.Hurt, (byte)l, (byte)d, 0);
        public static ActionId Skill(int ash, int part, int weapon) =>
            new ActionId(ActionTag.Skill, (byte)ash, (byte)part, (byte)weapon);

        public bool IsAttack => Tag == ActionTag.Attack || Tag == ActionTag.Skill;
        public bool IsSkill => Tag == ActionTag.Skill;
        public int SkillPart => B;
        /// <summary>
        /// A skill is always treated as one-handed, using the weapon byte from C.
        /// </summary>
        public Moveset Moveset => Tag == ActionTag.Skill ? new Moveset(C, false) : new Moveset(A, B != 0);
        public AttackKind Kind => Tag == ActionTag.Skill ? AttackKind.Skill : (AttackKind)C;
        public bool IsRollLike => Tag == ActionTag.Roll || Tag == ActionTag.CrouchRoll;

        /// <summary>
        /// Unlike ErData.Action, a missing entry throws here instead of yielding null, and ToString
        /// names the id in the message.
        /// </summary>
        public ActionDef Def()
        {
            var def = Tag == ActionTag.Skill ? ErData.Skill(A, B, C) : ErData.Action(this);
            if (def == null) throw new InvalidOperationException("no extracted data for " + this);
            return def;
        }

        /// <summary>
        /// A fixed cost per tag for entering the action; every tag not listed costs nothing here.
        /// </summary>
        public float StartCost()
        {
            switch (Tag)
            {
                case ActionTag.Roll:
                case ActionTag.CrouchRoll:
                    return 12f;
                case ActionTag.Backstep:
                    return 8f;
                case ActionTag.Jump:
                    return 10f;
                default:
                    return 0f;
            }
        }

        public float ExitSpeed()
        {
            switch (Tag)
            {
                case ActionTag.Roll:
                    // A roll with load byte 2 leaves at 40 percent of run speed, so a run speed of
                    // 5 gives 2.
                    return A == 2 ? ErData.RUN_SPEED * 0.4f : ErData.RUN_SPEED;
                case ActionTag.LandRun:
                    return ErData.RUN_SPEED;
                case ActionTag.CrouchRoll:
                    return ErData.CROUCH_RUN_SPEED;
                case ActionTag.LandSprint:
                    return ErData.SPRINT_SPEED;
                case ActionTag.LandStrafeWalk:
                    return ErData.WALK_SPEED;
                case ActionTag.LandStrafe:
                    // Strafe direction byte 0 exits at run speed, 1 at back speed, and any other
                    // value at side speed.
                    if (A == 0) return ErData.RUN_SPEED;
                    if (A == 1) return ErData.RUN_BACK_SPEED;
                    return ErData.RUN_SIDE_SPEED;
                default:
                    // Tags not listed leave the body with zero exit speed.
                    return 0f;
            }
        }

        /// <summary>
        /// Tag goes in the top byte, then A, B and C. This int is ErData's dictionary key, so the
        /// loader and every lookup must pack ids the same way. Example: tag 3 with A 1, B 2 and C 4
        /// gives 0x03010204.
        /// </summary>
        public int Key => (byte)Tag << 24 | A << 16 | B << 8 | C;
        public bool Equals(ActionId o) => Tag == o.Tag && A == o.A && B == o.B && C == o.C;
        public override bool Equals(object o) => o is ActionId id && Equals(id);
        public override int GetHashCode() => Key;
        public static bool operator ==(ActionId a, ActionId b) => a.Equals(b);
        public static bool operator !=(ActionId a, ActionId b) => !a.Equals(b);

        /// <summary>
        /// A weapon name is used only when Weapons is loaded and the byte is in range; otherwise
        /// the raw number is printed.
        /// </summary>
        public override string ToString()
        {
            switch (Tag)
            {
                case ActionTag.Roll:
                case ActionTag.CrouchRoll:
                    return $"{Tag}({(Load)A}, {(Dir)B})";
                case ActionTag.Jump:
                    return $"Jump({(JumpKind)A})";
                case ActionTag.LandStrafeWalk:
                case ActionTag.LandStrafe:
                    return $"{Tag}({(Dir)A})";
                case ActionTag.Attack:
                    var weapon = ErData.Weapons != null && A < ErData.Weapons.Length ? ErData.Weapons[A].Name : A.ToString();
                    return $"Attack({weapon}{(B != 0 ? " 2H" : "")}, {(AttackKind)C})";
                case ActionTag.Hurt:
                    return $"Hurt({(HurtLevel)A}, {(Dir)B})";
                case ActionTag.Skill:
                    var ash = A < ErAshes.All.Length ? ErAshes.All[A].Name : A.ToString();
                    var held = ErData.Weapons != null && C < ErData.Weapons.Length ? ErData.Weapons[C].Name : C.ToString();
                    return $"Skill({ash} part {B}, {held})";
                default:
                    return Tag.ToString();
            }
        }

        /// <summary>
        /// Shared ids for tags that carry no fields; all three bytes are zero.
        /// </summary>
        public static readonly ActionId Backstep = new ActionId(ActionTag.Backstep, 0, 0, 0);
        public static readonly ActionId SprintStop = new ActionId(ActionTag.SprintStop, 0, 0, 0);
        public static readonly ActionId LandLight = new ActionId(ActionTag.LandLight, 0, 0, 0);
        public static readonly ActionId LandRun = new ActionId(ActionTag.LandRun, 0, 0, 0);
        public static readonly ActionId LandSprint = new ActionId(ActionTag.LandSprint, 0, 0, 0);
        public static readonly ActionId LandHeavy = new ActionId(ActionTag.LandHeavy, 0, 0, 0);
        public static readonly ActionId LandFall = new ActionId(ActionTag.LandFall, 0, 0, 0);
        public static readonly ActionId GuardHit = new ActionId(ActionTag.GuardHit, 0, 0, 0);
        public static readonly ActionId GuardBreak = new ActionId(ActionTag.GuardBreak, 0, 0, 0);
        public static readonly ActionId GuardBlow = new ActionId(ActionTag.GuardBlow, 0, 0, 0);

        // Items
        public static readonly ActionId UseItem = new ActionId(ActionTag.UseItem, 0, 0, 0);
        /// <summary>
        /// Like UseItem, this is a bare tag with zero fields.
        /// </summary>
        public static readonly ActionId UseGrease = new ActionId(ActionTag.UseGrease, 0, 0, 0);
    }
}
