using System;
using System.Collections.Generic;
using UnityEngine;
using CaldeNia.Sim;

namespace CaldeNia.Anim
{
    /// Picks the clip the player's body shows and blends the overlays on top of it.
    public partial class Chooser
    {
        const int POLE_STANCE = 3;
        const uint IDLE = 0;
        const uint GUARD = 100;
        const uint WALK = 20000, RUN = 20100, SPRINT = 20200;
        const uint CROUCH_IDLE = 300000, CROUCH_WALK = 320000, CROUCH_RUN = 320100;
        const uint RUN_STOP = 22100;
        const uint CROUCH_RUN_STOP = 322100;
        const uint CROUCH_ENTER = 390000, CROUCH_EXIT = 390001;
        const float STOP_WITHIN = 0.3f;     /// start braking if still moving within this long of releasing
        const string AIR_LOOP = "a000_202040", FALL_START = "a000_004000";
        const float FALL_START_FRAMES = 24;
        const string THROWN_START = "a000_004060", THROWN_LOOP = "a000_004010";
        const float THROWN_START_FRAMES = 55;
        const string DEATH = "a000_017002";
        const float LAYER_BLEND = 0.12f;

        readonly Clips _clips;
        readonly int[] _leftArm, _rightArm, _leftFingers, _rightFingers;
        readonly int _chest;              /// Spine2
        readonly int _lWeapon, _rWeapon;
        readonly int _lHand;
        public readonly ErPose Shown;
        readonly ErPose _from, _target, _layer, _base, _blended;
        bool _hasShown;
        float _fade, _fadeLen, _phase;
        public int ShieldStyle;
        public string GuardClip;
        public float GuardAlong;
        public float GuardWeight;
        public float SprintLean = 1f;     /// the share of the sprint's forward lean kept, 0 to 1, from the settings
        float _guard;
        float _carry;
        float _swap;
        string _rest;                     /// a one-shot clip (crouch enter/exit, run stop) played before the idle
        float _restFrame;
        float _ran;                       /// how long since the player was last running
        uint _ranDir;                     /// the direction last moved in; picks the stop clip
        bool _crouched;
        bool _still = true;
        float _jumpHold;

        public string Clip { get; private set; }
        public float Frame { get; private set; }
        public bool Looped { get; private set; }

        public Chooser(Clips clips)
        {
            _clips = clips;
            int n = clips.Bones.Length;
            Shown = new ErPose(n);
            _from = new ErPose(n);
            _target = new ErPose(n);
            _layer = new ErPose(n);
            _base = new ErPose(n);
            _blended = new ErPose(n);
            _chest = clips.Bone("Spine2");
            _lWeapon = clips.Bone("L_Weapon");
            _rWeapon = clips.Bone("R_Weapon");
            _lHand = clips.Bone("L_Hand");
            _leftFingers = Indices(clips, "L_", Fingers);
            _rightFingers = Indices(clips, "R_", Fingers);
            _leftArm = Concat(Indices(clips, "", new[] {
                "L_Clavicle", "L_UpperArm", "L_Forearm", "L_Hand", "L_Weapon" }), _leftFingers);
            _rightArm = Concat(Indices(clips, "", new[] {
                "R_Clavicle", "R_UpperArm", "R_Forearm", "R_Hand", "R_Weapon" }), _rightFingers);
        }

        static int[] Indices(Clips c, string prefix, string[] names)
        {
            var list = new List<int>();
            foreach (string n in names)
            {
                int i = c.Bone(prefix + n);
                // Bones missing from the bank are dropped, so these lists can be shorter or empty.
                if (i >= 0) list.Add(i);
            }
            return list.ToArray();
        }
        static int[] Concat(int[] a, int[] b)
        {
            var r = new int[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }

        public static string ClipName(int category, uint id)
        {
            // For example, ClipName(3, 20100) gives "a003_020100".
            return $"a{category:000}_{id:000000}";
        }

        /// Shield guard clips have per-style variants: the 19200-19229 range steps
        /// by 100 per style, 19500 and the guard clip by 10.
        public static string ShieldClip(string name, int style)
        {
            if (style == 0 || !name.StartsWith("a000_") || !uint.TryParse(name.Substring(5), out uint id))
                return name;
            // For example, "a000_019210" with style 2 gives "a000_019410", and "a000_000100" with
            // style 1 gives "a000_000110". Style 0 or a non-numeric suffix returns the name
            // unchanged.
            if (id >= 19200 && id < 19230) return ClipName(0, id + (uint)(100 * style));
            if (id != 19500 && id != GUARD) return name;
            return ClipName(0, id + (uint)(10 * style));
        }

        bool ShieldGuards(Sim.Player p)
        {
            // The shield variant is used only with grip 0, a shield in the left hand, and a guard
            // that is not held with the right.
            return p.Grip == Grip.OneHand && p.Left == ErData.SHIELD && !p.GuardsWithRight();
        }
        internal static bool GuardsTwoHanded(Sim.Player p)
        {
            return p.GuardsWithRight() && p.Left != p.Weapon && (p.Guarding || (p.State == StateKind.Act && p.Act.Id == ActionId.GuardHit));
        }

        void Playing(Sim.Player p, float time, float dt, float ahead, out string name, out float frame, out bool looped)
        {
            looped = false;
            var air = p.AirAttackState;
            if (air != null)
            {
                var a = air.Value;
                name = a.Def.Source;
                // Looks ahead by the clip's playback speed at the current frame.
                frame = a.F + ahead * a.Def.SpeedAt(a.F);
                return;
            }

            int cat = Stance(p);
            bool groundIdle = p.State == StateKind.Ground;
            bool idling = groundIdle && p.Speed < 0.05f;
            float slowest = p.Crouching
                ? (ErData.CROUCH_WALK_SPEED + ErData.CROUCH_RUN_SPEED) / 2
                : (ErData.WALK_SPEED + ErData.RUN_SPEED) / 2;
            // Reset while moving faster than the midpoint between the walk and run speeds;
            // otherwise it counts up. A stop plays only if that was under 0.3 s ago.
            _ran = groundIdle && p.Speed > slowest ? 0 : _ran + dt;
            if (!idling)
            {
                _rest = null;
            }
            else if (p.Crouching != _crouched)
            {
                _rest = ClipName(0, p.Crouching ? CROUCH_ENTER : CROUCH_EXIT);
                _restFrame = 0;
            }
            else if (!_still && _ran < STOP_WITHIN)
            {
                int l = p.Grip == Grip.OneHand ? 0 : cat;
                var tries = p.Crouching
                    ? new[] { ClipName(0, CROUCH_RUN_STOP) }
                    : new[] { ClipName(l, RUN_STOP + _ranDir), ClipName(l, RUN_STOP) };
                _rest = null;
                foreach (string t in tries)
                    if (_clips.Get(t) != null) { _rest = t; _restFrame = 0; break; }
            }
            // Must be updated after the checks above. The stop test reads the previous tick's
            // value, so a stop starts only on the first idle tick after moving.
            _still = idling;
            _crouched = p.Crouching;
            if (_rest != null)
            {
                // Advances at 30 fps before sampling, so the first shown frame is 30*dt, not 0.
                _restFrame += 30f * dt;
                var rc = _clips.Get(_rest);
                // Ends once the frame reaches Frames - 1. A clip missing from the bank ends at
                // once.
                if (rc != null && _restFrame < rc.Frames - 1)
                {
                    name = _rest; frame = _restFrame; return; /// once, holding the clip's end pose
                }
                _rest = null; /// done — the idle takes over this frame
            }

            switch (p.State)
            {
                case StateKind.Dead:
                    name = DEATH; frame = p.DeadT + ahead; return;
                case StateKind.Air:
                    if (p.Air.Thrown && p.Air.F < THROWN_START_FRAMES)
                    {
                        name = THROWN_START; frame = p.Air.F + ahead; return;
                    }
                    if (p.Air.Thrown)
                    {
                        // Loops run off absolute time, so entering them does not restart them from
                        // frame 0.
                        name = THROWN_LOOP; frame = time * 30f; looped = true; return;
                    }
                    // Only falls that did not come from a jump get the start clip, and only for
                    // the first 24 frames.
                    if (!p.Air.Jumped && p.Air.F < FALL_START_FRAMES)
                    {
                        name = FALL_START; frame = p.Air.F + ahead; return;
                    }
                    name = AIR_LOOP; frame = time * 30f; looped = true; return;
                case StateKind.Act:
                    name = p.Act.Id.Def().Source;
                    if (ShieldGuards(p)) name = ShieldClip(name, ShieldStyle);
                    frame = p.Act.F + ahead * p.Act.Id.Def().SpeedAt(p.Act.F);
                    return;
                default:
                    looped = true;
                    if (p.Speed < 0.05f)
                    {
                        name = p.Crouching ? ClipName(0, CROUCH_IDLE) : ClipName(cat, IDLE);
                        frame = time * 30f;
                        return;
                    }
                    var fwd = p.Facing();
                    float front = p.MoveDir.Dot(fwd);
                    float side = p.MoveDir.Dot(new Vec3(fwd.Z, 0, -fwd.X));
                    // Ties go to forward/backward.
                    uint sub = (uint)(Mathf.Abs(front) >= Mathf.Abs(side)
                        ? (front < 0 ? 1 : 0)   /// forward / backward
                        : (side < 0 ? 3 : 2));  /// left / right
                    _ranDir = sub;
                    uint actual; float top;
                    if (p.Crouching && p.Speed > slowest)
                    {
                        actual = CROUCH_RUN + sub; top = ErData.CROUCH_RUN_SPEED;
                    }
                    else if (p.Crouching)
                    {
                        actual = CROUCH_WALK + sub; top = ErData.CROUCH_WALK_SPEED;
                    }
                    else if (p.Sprinting && p.Speed > ErData.RUN_SPEED)
                    {
                        actual = SPRINT; /// forward only — no backwards or side sprint clips
                        top = ErData.SPRINT_SPEED;
                    }
                    else if (p.Speed > slowest)
                        /// each direction keeps its own top speed
                    {
                        actual = RUN + sub;
                        // Indexed by sub: 0 forward, 1 back, 2 and 3 sides.
                        top = new[] { ErData.RUN_SPEED, ErData.RUN_BACK_SPEED, ErData.RUN_SIDE_SPEED, ErData.RUN_SIDE_SPEED }[sub];
                    }
                    else
                    {
                        actual = WALK + sub; top = ErData.WALK_SPEED;
                    }
                    /// the loop's frame advance scales with movement speed
                    name = ClipName(cat, actual);
                    /// falls back to the 000 set when the stance has no clip for it
                    if (p.Grip == Grip.OneHand || p.Crouching || _clips.Get(name) == null) name = ClipName(0, actual);
                    var loco = _clips.Get(name);
                    // 1 when the clip is missing, so the phase still advances without dividing by
                    // zero.
                    float len = loco != null ? loco.Frames - 1 : 1;
                    // The phase (0..1) is shared by all movement loops, so switching walk to run
                    // keeps the step timing. At the clip's top speed it plays at 30 fps; at half
                    // that speed, at 15.
                    _phase = Frac(_phase + p.Speed / top * 30f * dt / len);
                    frame = _phase * len;
                    return;
            }
        }

        static float Frac(float x) => x - Mathf.Floor(x);

        const float CARRY_SWING = 0.6f;
        const float CARRY_SWING_MAX = 20f;
        const float POLE_SWING = 0.15f;
        const float POLE_SWING_MAX = 6f;

        /// The carried weapon's right-arm pose, swayed along with the shown arm.
        void Carry(string name, float time, float weight, float dt, bool onChest)
        {
            // Runs before the weight and clip checks, so the swing keeps easing toward 1 on looped
            // clips and 0 on one-shots even while nothing is carried.
            _swingW = Mathf.MoveTowards(_swingW, Looped ? 1f : 0f, dt / 0.2f);
            if (weight <= 0f) return;
            var clip = _clips.Get(name);
            if (clip == null) return;
            // -2 means not yet looked up; Bone returns -1 for a missing bone, which disables the
            // swing.
            if (_rUpper == -2) { _rUpper = _clips.Bone("R_UpperArm"); _rClavicle = _clips.Bone("R_Clavicle"); }
            var delta = Quaternion.identity;
            if (_rUpper >= 0 && _swingW > 0 && UpperMean(Clip) is Quaternion mean)
            {
                var swing = Quaternion.Inverse(mean) * Shown.Rot[_rUpper];
                swing.ToAngleAxis(out float ang, out Vector3 axis);
                float cap = onChest ? POLE_SWING_MAX : CARRY_SWING_MAX;
                // ToAngleAxis gives 0..360, so angles are first mapped to -180..180. For example,
                // 350° becomes -10°, times 0.6 is -6°, which is within the ±20° cap. On the chest
                // the factor is 0.15 and the cap ±6°.
                ang = Mathf.Clamp((ang > 180 ? ang - 360 : ang) * (onChest ? POLE_SWING : CARRY_SWING) * _swingW, -cap, cap);
                delta = Quaternion.AngleAxis(ang, axis);
            }
            _clips.Sample(clip, time * 30f, true, _layer);
            // Re-expresses the swing so it turns about the layer's upper arm. Every right-arm bone
            // except the clavicle then gets the same turn, so the chain moves as one.
            var upperDelta = _rUpper >= 0 ? _layer.Rot[_rUpper] * delta * Quaternion.Inverse(_layer.Rot[_rUpper]) : Quaternion.identity;
            /// on the chest the arm follows the shown Spine2, eased
            var seat = onChest && _chest >= 0 ? Shown.Rot[_chest] * Quaternion.Inverse(_layer.Rot[_chest]) : Quaternion.identity;
            // 1 - exp(-dt/0.2) eases at the same speed at any frame rate, about 0.08 per tick at
            // 60 fps. Off the chest the seat resets to identity, so the next chest carry eases in
            // from the clip pose.
            _seat = onChest ? Quaternion.Slerp(_seat, seat, 1f - Mathf.Exp(-dt / 0.2f)) : Quaternion.identity;
            seat = _seat;
            foreach (int b in _rightArm)
            {
                var want = seat * (b == _rClavicle ? _layer.Rot[b] : upperDelta * _layer.Rot[b]);
                Shown.Rot[b] = Quaternion.Slerp(Shown.Rot[b], want, weight);
            }
        }
        int _rClavicle;
        float _swingW;
        float _brace;
        int _rUpper = -2;
        Quaternion _seat = Quaternion.identity;

        /// The right upper arm's mean rotation over a clip, sampled at 12 points and cached.
        Quaternion? UpperMean(string name)
        {
            if (name == null) return null;
            // Cached per clip name for the lifetime of this object, so a clip must not change
            // under the same name.
            if (_upperMean.TryGetValue(name, out var q)) return q;
            var clip = _clips.Get(name);
            if (clip == null) return null;
            const int N = 12;
            var sum = Vector4.zero;
            var first = Quaternion.identity;
            for (int i = 0; i < N; i++)
            {
                // Samples i/12 of the last frame for i = 0..11, so the last frame itself is never
                // sampled. For 61 frames that is frames 0, 5, 10 … 55. This overwrites _base, and
                // it needs _rUpper already resolved to a real bone, which only Carry does before
                // calling.
                _clips.Sample(clip, (clip.Frames - 1) * i / (float)N, false, _base);
                var r = _base.Rot[_rUpper];
                if (i == 0) first = r;
                // q and -q are the same rotation, so each sample is flipped into the first
                // sample's hemisphere before summing. Without this, opposite-signed samples cancel
                // and the mean drifts or collapses.
                float sign = Quaternion.Dot(first, r) < 0 ? -1 : 1;
                sum += new Vector4(r.x, r.y, r.z, r.w) * sign;
            }
            sum.Normalize();
            return _upperMean[name] = new Quaternion(sum.x, sum.y, sum.z, sum.w);
        }
        readonly Dictionary<string, Quaternion> _upperMean = new Dictionary<string, Quaternion>();

        int[] _legs;

        /// Blends the pelvis and legs toward a clip's pose.
        void LegsOverlay(string name, float time, float weight)
        {
            if (weight <= 0f) return;
            var clip = _clips.Get(name);
            if (clip == null) return;
            if (_legs == null)
            {
                var list = new List<int>();
                for (int i = 0; i < _clips.Bones.Length; i++)
                {
                    string n = _clips.Bones[i];
                    // Matches by substring, so any bone whose name contains one of these parts is
                    // included.
                    if (n == "Pelvis" || n.Contains("Thigh") || n.Contains("Calf")
                        || n.Contains("Foot") || n.Contains("Toe")) list.Add(i);
                }
                _legs = list.ToArray();
            }
            _clips.Sample(clip, time * 30f, true, _layer);
            foreach (int b in _legs)
            {
                Shown.Rot[b] = Quaternion.Slerp(Shown.Rot[b], _layer.Rot[b], weight);
                Shown.Pos[b] = Vector3.Lerp(Shown.Pos[b], _layer.Pos[b], weight);
            }
        }

        /// Turns the upper body's pelvis-to-head axis toward upright, about the pelvis.
        void Unlean(float amount, float weight)
        {
            if (weight <= 0f || amount <= 0f) return;
            UpperBones();
            if (_pelvis < 0 || _head < 0) return;
            var o = Shown.Pos[_pelvis];
            var up = Shown.Pos[_head] - o;
            // Coincident pelvis and head give no axis to turn.
            if (up.sqrMagnitude < 1e-6f) return;
            up.Normalize();
            // amount is the fraction of the way to upright; weight then scales the whole turn.
            var fix = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(up, Vector3.Slerp(up, Vector3.up, amount)), weight);
            for (int b = 0; b < _upper.Length; b++)
                if (_upper[b])
                {
                    Shown.Rot[b] = fix * Shown.Rot[b];
                    Shown.Pos[b] = o + fix * (Shown.Pos[b] - o);
                }
        }
        void UpperBones()
        {
            if (_pelvis != -2) return;
            _pelvis = _clips.Bone("Pelvis");
            _head = _clips.Bone("Head");
            _upper = new bool[_clips.Bones.Length];
            for (int i = 0; i < _upper.Length; i++)
            {
                string n = _clips.Bones[i];
                // Everything except the pelvis, the root bones and any bone whose name contains a
                // leg part.
                _upper[i] = n != "Pelvis" && n != "RootPos" && n != "Master" && n != "RootRotY" && n != "RootRotXZ"
                    && !n.Contains("Thigh") && !n.Contains("Calf") && !n.Contains("Foot") && !n.Contains("Toe");
            }
        }
        int _pelvis = -2, _head;
        bool[] _upper;
        float _sprintW;

        /// Aim pitch, applied to the upper body about the pelvis.
        public float AimShown => _aim;
        float _aim, _aimRate;
        const float AIM_EASE = 0.15f;

        void Aim(float pitch)
        {
            if (Mathf.Abs(pitch) < 0.0001f) return;
            UpperBones();
            if (_pelvis < 0) return;
            var o = Shown.Pos[_pelvis];
            // Turns about X by pitch, in radians; a positive pitch tips the forward axis upward.
            // Positions rotate about the pelvis so the upper body stays attached.
            var Rx = Quaternion.FromToRotation(Vector3.forward, new Vector3(0, Mathf.Sin(pitch), Mathf.Cos(pitch)));
            for (int b = 0; b < _upper.Length; b++)
                if (_upper[b])
                {
                    Shown.Rot[b] = Rx * Shown.Rot[b];
                    Shown.Pos[b] = o + Rx * (Shown.Pos[b] - o);
                }
        }

        static readonly string[] Fingers = {
            "Finger0", "Finger01", "Finger02", "Finger1", "Finger11", "Finger12",
            "Finger2", "Finger21", "Finger22", "Finger3", "Finger31", "Finger32",
            "Finger4", "Finger41", "Finger42"
        };

        /// Fingers follow the weapon bone's offset from the layer pose.
        void CloseHand(int weapon, int[] fingers)
        {
            if (weapon < 0) return;
            // The weapon bone's change from the layer pose, applied to each finger. This keeps the
            // layer's grip around the weapon, so _layer must still hold the clip just sampled.
            var delta = Shown.Rot[weapon] * Quaternion.Inverse(_layer.Rot[weapon]);
            foreach (int b in fingers) Shown.Rot[b] = delta * _layer.Rot[b];
        }

        /// Arm bones blended toward a clip's pose, at a fixed frame or looping with time (30 fps).
        void Overlay(string name, float? at, float time, int[] arms, int[] arms2, float weight)
        {
            if (weight <= 0f) return;
            var clip = _clips.Get(name);
            if (clip == null) return;
            // A fixed frame is clamped to the clip, not wrapped.
            if (at != null) _clips.Sample(clip, at.Value, false, _layer);
            else _clips.Sample(clip, time * 30f, true, _layer);
            Apply(arms, Quaternion.identity, weight);
            if (arms2 != null) Apply(arms2, Quaternion.identity, weight);
        }

        void Apply(int[] bones, Quaternion seat, float weight)
        {
            foreach (int b in bones)
                Shown.Rot[b] = Quaternion.Slerp(Shown.Rot[b], seat * _layer.Rot[b], weight);
        }

        /// Poses Shown for this frame: the clip the sim asks for, faded in from the last one, with
        /// the overlays on top. alpha is how far the render frame sits past the last sim step, in
        /// steps; time runs the loops. False when there is nothing new to show: the bank lacks the
        /// clip, or the same frame of the same clip is asked again at once.
        public bool Update(Sim.Player p, float time, float dt, float alpha)
        {
            // A sim step moves an action half a frame, so alpha steps look that many half frames
            // ahead.
            Playing(p, time, dt, alpha * 0.5f, out string name, out float frame, out bool looped);
            var clip = _clips.Get(name);
            if (clip == null || name == Clip && frame == Frame && dt <= 0f) return false;

            // A new clip, or a one-shot started over, fades in over the clip's own blend frames from
            // the pose last shown. The first clip ever shown has nothing to fade from.
            if (name != Clip || !looped && frame < Frame)
            {
                if (_hasShown) _from.CopyFrom(_blended);
                _fade = 0f;
                _fadeLen = _hasShown ? clip.Blend / 30f : 0f;
            }
            Clip = name;
            Frame = frame;
            Looped = looped;
            _clips.Sample(clip, frame, looped, _target);
            _fade += dt;
            float w = _fade < _fadeLen ? _fade / _fadeLen : 1f;
            for (int b = 0; b < _blended.Rot.Length; b++)
            {
                _blended.Rot[b] = Quaternion.Slerp(_from.Rot[b], _target.Rot[b], w);
                _blended.Pos[b] = Vector3.Lerp(_from.Pos[b], _target.Pos[b], w);
            }
            // The overlays below write into Shown; _blended keeps the clip alone, so the next fade
            // starts from the clip and not from overlays that are about to change.
            Shown.CopyFrom(_blended);
            _hasShown = true;

            int cat = Stance(p);
            float ease = dt / LAYER_BLEND;

            // The empty-handed 000 set (walking with one hand, crouching, rolling…) carries the
            // weapon in the stance's idle arm. A weapon change moves the arm itself.
            bool carry = cat != 0 && name.StartsWith("a000_") && !p.SwapState.HasValue
                && !p.AirAttackState.HasValue && p.State != StateKind.Dead;
            _carry = Mathf.MoveTowards(_carry, carry ? 1f : 0f, ease);
            Carry(ClipName(cat, IDLE), time, _carry, dt, cat == POLE_STANCE);
            if (_carry > 0f && _clips.Get(ClipName(cat, IDLE)) != null) CloseHand(_rWeapon, _rightFingers);

            // A weapon change plays on the arms, over whatever the legs are doing: its start clip,
            // then its end clip.
            _swap = Mathf.MoveTowards(_swap, p.SwapState.HasValue ? 1f : 0f, ease);
            if (p.SwapState is Swap s)
            {
                var sd = ErData.Swap(s.Kind);
                bool started = s.F < sd.StartLen;
                Overlay(started ? sd.Start : sd.End, started ? s.F : s.F - sd.StartLen, time, _leftArm, _rightArm, _swap);
            }

            Guard(p, cat, time, ease);

            // Elden Ring's sprint leans further forward than Valheim's stooped body needs; only
            // the SprintLean share of it is kept.
            _sprintW = Mathf.MoveTowards(_sprintW, p.Sprinting && p.State == StateKind.Ground ? 1f : 0f, ease);
            Unlean(1f - SprintLean, _sprintW);

            _aim = Mathf.SmoothDamp(_aim, p.AimPitch, ref _aimRate, AIM_EASE, Mathf.Infinity, dt);
            Aim(_aim);
            return true;
        }

        /// The guard held on the ground, on the arms: the shield arm with a shield, else the
        /// weapon arm, and both when the weapon is held in two hands. Standing still, the legs take
        /// the guard's stance too. Sets what the left hand's grip needs of it.
        void Guard(Sim.Player p, int cat, float time, float ease)
        {
            bool guarding = p.Guarding && p.State == StateKind.Ground;
            _guard = Mathf.MoveTowards(_guard, guarding ? 1f : 0f, ease);
            bool shield = ShieldGuards(p);
            bool both = !shield && (p.Grip != Grip.OneHand || GuardsTwoHanded(p));
            string name = shield ? ShieldClip(ClipName(0, GUARD), ShieldStyle) : ClipName(cat, GUARD);
            if (_clips.Get(name) == null) name = ClipName(0, GUARD);
            GuardClip = _guard > 0f && _clips.Get(name) != null ? name : null;
            GuardWeight = 0f;
            if (GuardClip == null) return;

            LegsOverlay(name, time, p.Speed < 0.05f ? _guard : 0f);
            Overlay(name, null, time, shield ? _leftArm : _rightArm, both ? _leftArm : null, _guard);
            if (shield) CloseHand(_lWeapon, _leftFingers);
            else CloseHand(_rWeapon, _rightFingers);
            // How far along the right weapon the left hand sits in the guard clip, for the grip.
            if (both && _lHand >= 0 && _rWeapon >= 0)
            {
                GuardAlong = Vector3.Dot(_layer.Pos[_lHand] - _layer.Pos[_rWeapon], _layer.Rot[_rWeapon] * Vector3.up);
                GuardWeight = _guard;
            }
        }

        /// The clip category of the held weapon's stance: its first stance in one hand,
        /// its second in two (the weapon held two-handed, the left one when that is the left).
        int Stance(Sim.Player p) => p.Moveset().Info.Stance[p.Grip == Grip.OneHand ? 0 : 1];
    }

    /// One animation's pose: a quaternion + translation per bone.
    public class ErPose
    {
        public readonly Quaternion[] Rot;
        public readonly Vector3[] Pos;
        public ErPose(int bones) { Rot = new Quaternion[bones]; Pos = new Vector3[bones]; }
        public void CopyFrom(ErPose o)
        {
            // Copies this pose's length, so the source must have at least as many bones.
            Array.Copy(o.Rot, Rot, Rot.Length);
            Array.Copy(o.Pos, Pos, Pos.Length);
        }
    }

    public class Clip
    {
        public string Name;
        public float Blend;
        public int Frames;
        internal short[] Rot;  // frames x bones x 4
        internal float[] Pos;  // frames x positioned x 3
    }

    public class Clips
    {
        readonly Dictionary<string, Clip> _clips = new Dictionary<string, Clip>();
        readonly Dictionary<string, int> _index = new Dictionary<string, int>();

        /// The bone and position-track lists, in the file's order.
        public string[] Bones;
        public int[] Positioned;
        /// The rest pose, as stored in the file.
        public ErPose Rest;
        public int Count => _clips.Count;

        public Clip Get(string name)
        {
            // Zero-frame clips count as missing, because Sample relies on Frames - 1 being a valid
            // frame.
            return name != null && _clips.TryGetValue(name, out Clip clip) && clip.Frames > 0 ? clip : null;
        }
        public int Bone(string name) => _index.TryGetValue(name, out int i) ? i : -1;

        public static Clips Load(string path)
        {
            using (var r = new System.IO.BinaryReader(System.IO.File.OpenRead(path)))
            {
                // Any other header or version throws.
                if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "EHAN" || r.ReadUInt32() != 2)
                    throw new System.IO.IOException("not an eldenheim_anims_all.bin (version 2)");
                int nBones = (int)r.ReadUInt32();
                int nClips = (int)r.ReadUInt32();
                var c = new Clips { Bones = new string[nBones] };
                for (int i = 0; i < nBones; i++)
                {
                    // Names are prefixed by a one-byte length, so at most 255 bytes. A repeated
                    // name maps to its last index.
                    c.Bones[i] = System.Text.Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte()));
                    c._index[c.Bones[i]] = i;
                }
                c.Rest = new ErPose(nBones);
                for (int i = 0; i < nBones; i++)
                {
                    c.Rest.Pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    c.Rest.Rot[i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                c.Positioned = new int[(int)r.ReadUInt32()];
                for (int i = 0; i < c.Positioned.Length; i++) c.Positioned[i] = r.ReadUInt16();
                for (int e = 0; e < nClips; e++)
                {
                    var clip = new Clip
                    {
                        Name = System.Text.Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte())),
                        Blend = r.ReadSingle(),
                        Frames = (int)r.ReadUInt32()
                    };
                    clip.Rot = new short[clip.Frames * nBones * 4];
                    clip.Pos = new float[clip.Frames * c.Positioned.Length * 3];
                    for (int f = 0; f < clip.Frames; f++)
                    {
                        // 8 bytes per bone is four shorts, so the byte offset f*nBones*8 equals
                        // short index f*nBones*4.
                        var q = r.ReadBytes(nBones * 8);
                        Buffer.BlockCopy(q, 0, clip.Rot, f * nBones * 8, q.Length);
                        for (int k = 0; k < c.Positioned.Length * 3; k++)
                            clip.Pos[f * c.Positioned.Length * 3 + k] = r.ReadSingle();
                    }
                    // A repeated clip name keeps the last one read.
                    c._clips[clip.Name] = clip;
                }
                return c;
            }
        }

        /// Samples a clip at a fractional frame into a pose: rotations slerped, the
        /// positioned bones' translations lerped between the two nearest frames.
        public void Sample(Clip clip, float frame, bool looped, ErPose into)
        {
            float last = clip.Frames - 1;
            // A looped clip wraps at the last frame, so that frame counts as frame 0. With 31
            // frames, frame 45 maps to 15. A one-frame clip always clamps to 0.
            frame = looped && last > 0f ? Mod(frame, last) : Mathf.Clamp(frame, 0f, last);
            // The Min keeps float rounding from indexing past the last frame.
            int f0 = Mathf.Min((int)Mathf.Floor(frame), clip.Frames - 1);
            int f1 = Mathf.Min(f0 + 1, clip.Frames - 1);
            float t = frame - f0;
            int nb = Bones.Length;
            for (int b = 0; b < nb; b++)
                into.Rot[b] = Quaternion.Slerp(Q(clip.Rot, (f0 * nb + b) * 4), Q(clip.Rot, (f1 * nb + b) * 4), t);
            int np = Positioned.Length;
            for (int k = 0; k < np; k++)
            {
                int i0 = (f0 * np + k) * 3;
                int i1 = (f1 * np + k) * 3;
                into.Pos[Positioned[k]] = Vector3.Lerp(
                    new Vector3(clip.Pos[i0], clip.Pos[i0 + 1], clip.Pos[i0 + 2]),
                    new Vector3(clip.Pos[i1], clip.Pos[i1 + 1], clip.Pos[i1 + 2]), t);
            }
        }

        /// A stored quaternion: four shorts scaled by 1/32767, renormalised.
        static Quaternion Q(short[] s, int at)
        {
            const float S = 1f / 32767;
            var q = new Quaternion(s[at] * S, s[at + 1] * S, s[at + 2] * S, s[at + 3] * S);
            float len = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // The negated test also sends NaN to identity.
            if (!(len > 1e-6f)) return Quaternion.identity;
            return new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len);
        }

        public static float Mod(float a, float b)
        {
            // C#'s % keeps the sign of a, so -5 mod 30 gives -5 and becomes 25.
            float r = a % b;
            return r < 0f ? r + b : r;
        }
    }
}
