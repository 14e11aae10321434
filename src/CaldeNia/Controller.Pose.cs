/*
 * Builds the character's procedural pose each frame. Pose eases the override weight toward on or
 * off and asks the chooser for a shown pose. It retargets that pose into local bone rotations,
 * smooths body height over steps and plants the feet with ground raycasts. It then fits the
 * left-hand grip and the arm-out corrections, and writes bones, attach rotations and the hips
 * position into _pose. FadeOutPose only eases that weight back to zero. Status and ShaftSections
 * build readout strings from the same retarget and chooser state. A set of static reflection
 * handles, caches, masks and buffers is shared by every controller, and BeforeCloth writes the
 * pose and then the bow for each controller in All.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using MagicaCloth2;

namespace CaldeNia
{
    public partial class Controller : MonoBehaviour
    {
        /// <summary>
        /// Frame stamp and three spine indices for the bow pose, each starting at -1.
        /// </summary>
        int _bowFrame = -1;
        int _bowSpine = -1;
        int _bowSpine1 = -1;
        int _bowSpine2 = -1;

        readonly Bindings _bindings = new Bindings();
        readonly PhysicsLevel _level = new PhysicsLevel();
        readonly Combat _combat = new Combat();
        readonly Combat.Blade _rightBlade = new Combat.Blade();
        readonly Combat.Blade _leftBlade = new Combat.Blade();
        float _povGuardAt = -10f;

        readonly HashSet<GameObject> _hidden = new HashSet<GameObject>();

        readonly Dictionary<GameObject, Behaviour[]> _hiddenLights = new Dictionary<GameObject, Behaviour[]>();
        /// <summary>
        /// Keyed by GameObject, so each object has at most one stored rest vector.
        /// </summary>
        readonly Dictionary<GameObject, Vector3> _poleRest = new Dictionary<GameObject, Vector3>();
        int _posedFrame = -1;
        int _stepFrame = -1;
        /// <summary>
        /// Keeps one update mode per MagicaCloth component.
        /// </summary>
        readonly Dictionary<MagicaCloth, ClothUpdateMode> _clothModes = new Dictionary<MagicaCloth, ClothUpdateMode>();

        public readonly List<string> Log = new List<string>();

        // Why Active is false, kept for the status readout.
        public string Why = "";

        /// <summary>
        /// Holds three rotations for the left arm as shown, one slot per entry.
        /// </summary>
        readonly Quaternion[] _leftArmShown = new Quaternion[3];
        float _chopUntil = -1f;
        float _lastDodgeRoll = -1f;
        int _seenParries = -1;
        bool _stickCentred = true;
        float _meterBefore = -1f;

        /// <summary>
        /// Blends _weight even when inactive, so switching off fades the override out instead of
        /// cutting it. It returns after that blend when inactive or when there is no chooser, and
        /// returns again if the chooser reports no pose this frame. When feet is false, PlaceFeet
        /// gets a dt of 0.
        /// </summary>
        void Pose(Sim.Player p, float dt, float alpha, float time, bool feet = true)
        {
            if (_pose == null) return;
            float a = Active ? 1f : 0f;
            // The weight moves at 1/0.15 per second, so a full blend takes 0.15 s. At dt 0.03 it
            // moves 0.2 per call.
            _weight = Mathf.MoveTowards(_weight, a, dt / 0.15f);
            _pose.Weight = _weight;
            if (!Active || _chooser == null) return;
            _chooser.SprintLean = Settings.SprintLean.Value / 100f;

            if (!_chooser.Update(p, time, dt, alpha)) return;

            Vector3 root;
            // Solve fills _local with bone rotations and gives a root position in character space.
            _retarget.Solve(_chooser.Shown, _local, out root);

            // Grounded means not airborne and the sim state is neither Air nor Dead. Any of these
            // clears step smoothing below.
            bool grounded = !p.Airborne() && p.State != CaldeNia.Sim.StateKind.Air && p.State != CaldeNia.Sim.StateKind.Dead;
            float charY = transform.position.y;
            float down = charY;

            // The target is interpolated between the last two sim ticks by alpha, clamped to 0..1.
            // advance is the horizontal distance the root moved since the previous call.
            Vector3 tickTo = Vector3.Lerp(_tickFrom, _tickTo, Mathf.Clamp01(alpha));
            float advance = new Vector2(tickTo.x - _rootAt.x, tickTo.z - _rootAt.z).magnitude;
            float speed;
            bool rightArmed, lockHeld, guarding;
            int slot;
            Vector3 bodyWorld;
            // Snaps body height and clears the ease when airborne or when height jumps by more
            // than 1 m. Otherwise a height change larger than 0.05 + 1.2 × advance counts as a
            // step. Standing still and stepping up 0.3 m gives dy 0.3 > 0.05, so the ease becomes
            // -0.3 and the body starts at its old height. Walking 0.5 m in a frame raises the
            // threshold to 0.65, so slopes are not treated as steps.
            if (!grounded || Mathf.Abs(down - _bodyY) > 1f)
            {
                _bodyY = down;
                _stepEase = 0f;
            }
            else
            {
                float dy = down - _rootY;
                if (Mathf.Abs(dy) > 0.05f + 1.2f * advance)
                    _stepEase -= dy;
                // Exponential decay of the step offset: at dt 1/60 it keeps about 0.77 per frame.
                // A -0.3 ease is therefore -0.23 after the first frame.
                _stepEase *= Mathf.Exp(-16f * dt);
                _bodyY = down + _stepEase;
            }
            _rootY = down;
            _rootAt = tickTo;
            // Shifts the root by the smoothed height minus the real height, so the drawn body lags
            // steps while the character moves at once.
            root += new Vector3(0f, _bodyY - charY, 0f);

            // Speed uses the full tick displacement over the tick length Dt, not the interpolated
            // step. LiftReach runs from 0.5 at 0.5 m/s or slower down to 0.15 at 3 m/s or faster.
            // At 1.75 m/s it is 0.325.
            speed = new Vector2(_tickTo.x - _tickFrom.x, _tickTo.z - _tickFrom.z).magnitude
                 / Dt;
            _retarget.LiftReach = Mathf.Lerp(0.5f, 0.15f, Mathf.InverseLerp(0.5f, 3f, speed));
            // The callback takes a character-space foot point and casts down from 1 m above the
            // smoothed body height for up to 1.8 m. It returns ground height relative to the body,
            // between +1 and -0.8, or null when nothing is hit.
            _retarget.PlaceFeet(_local, ref root, delegate(Vector3 charPoint)
            {
                Vector3 at = transform.TransformPoint(charPoint);
                RaycastHit hit;
                if (Physics.Raycast(new Vector3(at.x, _bodyY + 1f, at.z), Vector3.down, out hit,
                                    1.8f, PhysicsLevel.GroundMask,
                                    QueryTriggerInteraction.Ignore))
                    return hit.point.y - _bodyY;
                return (float?)null;
            }, grounded, feet ? dt : 0f);

            // The left hand only grips the right weapon when it is not a paired item, no swap is
            // under way, the weapon has a handle, and the grip is not one-handed unless the chooser
            // guards it two-handed.
            rightArmed = !Hands.IsPair(Right) && !p.SwapState.HasValue && !Handless(p.Weapon)
                         && (p.Grip != CaldeNia.Sim.Grip.OneHand || Anim.Chooser.GuardsTwoHanded(p));

            // During a jump or airborne, the grip hold eases toward 1 over 0.2 seconds,
            // except during air attacks or one-handed.
            lockHeld = !p.AirAttackState.HasValue && p.Grip != CaldeNia.Sim.Grip.OneHand
                       && (p.State == CaldeNia.Sim.StateKind.Air
                           || (p.State == CaldeNia.Sim.StateKind.Act && IsJumpAct(p.Act.Id.Tag)));
            // It also eases back to 0 at the same rate once the hold ends, so the grip releases
            // over 0.2 s too.
            _gripHold = Mathf.MoveTowards(_gripHold, lockHeld ? 1f : 0f, dt / 0.2f);

            // Cleared every frame before the arm corrections; ArmPeak below keeps the running
            // maximum across frames.
            _retarget.ArmDepth = 0f;
            // The first arm-out pass runs before the left-hand grip and the second after it, so
            // this order must stay.
            if (Settings.ArmsOutOfTorso) _retarget.KeepArmOut(0, _local, root);
            guarding = p.Guarding || (p.State == CaldeNia.Sim.StateKind.Act && p.Act.Id == CaldeNia.Sim.ActionId.GuardHit);
            // Grip strength is 0 whenever the right weapon cannot be held with both hands.
            _grip = rightArmed
                ? _retarget.GripLeftHand(_chooser.Shown, _local, root, _gripHold,
                                         _chooser.GuardAlong, _chooser.GuardWeight) : 0f;
            if (Settings.ArmsOutOfTorso)
            {
                // Skipped while guarding with a live grip, so a two-handed guard keeps its full
                // grip. Otherwise the grip fades linearly as the arm is pushed out. At 0.04 m the
                // factor is 0.5, and at 0.08 m or more it is 0. The unscaled value stays in
                // _gripRaw.
                if (!guarding || _grip <= 0f)
                {
                    _armOut = _retarget.KeepArmOut(1, _local, root);
                    _gripRaw = _grip;
                    _grip *= Mathf.Clamp01(1f - _armOut / 0.08f);
                    SteadyLeftArm(_armOut, dt);
                }
            }
            ArmPeak = Mathf.Max(ArmPeak, _retarget.ArmDepth);

            // The hand is only closed when some grip remains after the arm-out scaling.
            if (_grip > 0f) _retarget.CloseLeftHand(_local, _grip);

            // Bones fill slots 0 to _local.Length-1. The right attach takes the next slot if
            // present, then the left attach the one after. With 50 bones and both attaches that is
            // 50 and 51; with only a left attach, the left uses 50.
            for (int i = 0; i < _local.Length; i++)
                _pose.Set(i, _local[i]);
            slot = _local.Length;

            if (_retarget.RightAttach != null)
                _pose.Set(slot++, _retarget.RightAttachRotation(_chooser.Shown, _bladeRight));
            if (_retarget.LeftAttach != null)
                _pose.Set(slot, _retarget.LeftAttachRotation(_chooser.Shown,
                    _bladeLeft,
                    _leftShield ? ShieldFaceAxis : LeftBladeAxis));

            // The root is in character space. It goes to world space, then into the hips' parent
            // space, which SetHipsLocal receives.
            bodyWorld = transform.TransformPoint(root);
            _pose.SetHipsLocal(_retarget.Hips.parent.InverseTransformPoint(bodyWorld));
        }

        /// <summary>
        /// Returns 2, 0 or 1. The name comes from the drop prefab when there is one, else the
        /// shared name. A timed-block bonus above 1 with no "Tower" in the name gives 2 if the name
        /// has "Buckler", else 0. A name with "Tower" or a bonus of 1 or less gives 1.
        /// </summary>
        static int ShieldStyle(ItemDrop.ItemData shield)
        {
            string n = shield.m_dropPrefab != null ? shield.m_dropPrefab.name : shield.m_shared.m_name;
            return shield.m_shared.m_timedBlockBonus > 1f
                   && n.IndexOf("Tower", StringComparison.OrdinalIgnoreCase) < 0
                 ? (n.IndexOf("Buckler", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0)
                 : 1;
        }

        /// <summary>
        /// Relies on enum order: Jump itself, or any tag from Jumps up to but not including Climb.
        /// </summary>
        internal static bool IsJumpAct(Sim.ActionTag t)
        {
            return t == CaldeNia.Sim.ActionTag.Jump
                || (t >= CaldeNia.Sim.ActionTag.Jumps && t < CaldeNia.Sim.ActionTag.Climb);
        }

        /// <summary>
        /// Same 0.15 s blend rate as Pose, without touching the chooser or retargeter.
        /// </summary>
        public void FadeOutPose(float dt)
        {
            if (_pose == null) return;
            _weight = Mathf.MoveTowards(_weight, 0f, dt / 0.15f);
            _pose.Weight = _weight;
        }

        /// <summary>
        /// When inactive, it reports Why, the Spine1 and RightForeArm local Euler angles (null
        /// where the bone isn't found) and the animator's layer-0 state hash. When active, it gives
        /// the action and its frame for Act states. It adds angle gaps between each placed weapon
        /// axis and the shown one, and grip distances.
        /// </summary>
        public string Status()
        {
            Sim.Player p = this.Sim;
            string state, detail;
            if (!Active)
            {
                Transform spine = Utils.FindChild(transform, "Spine1");
                Transform arm = Utils.FindChild(transform, "RightForeArm");
                return string.Format("inactive ({0}) spine {1:F1} forearm {2:F1} animator {3} {4}",
                    Why, (spine != null ? (Vector3?)spine.localRotation.eulerAngles : null),
                    (arm != null ? (Vector3?)arm.localRotation.eulerAngles : null),
                    _animator.enabled, _animator.GetCurrentAnimatorStateInfo(0).shortNameHash);
            }
            state = p.State != CaldeNia.Sim.StateKind.Act ? p.State.ToString()
                : p.Act.Id.ToString() + string.Format(" f={0:0.0}", p.Act.F);

            detail = "";
            if (_retarget?.RightAttach != null && _bladeRight != Vector3.zero
                && _chooser != null)
            {
                int wp = Clips.Bone("R_Weapon");
                Vector3 placed = _retarget.RightAttach.TransformDirection(_bladeRight);
                // The shown blade direction is the chooser's R_Weapon rotation applied to up,
                // turned into world space by the character rotation.
                Vector3 shown = transform.rotation * (_chooser.Shown.Rot[wp] * Vector3.up);
                detail = string.Format(" blade {0:0}deg off ER, pointing {1:F2}",
                    Vector3.Angle(placed, shown), placed);
            }
            if (_retarget?.LeftAttach != null && _bladeLeft != Vector3.zero && _chooser != null)
            {
                Vector3 placed = _retarget.LeftAttach.TransformDirection(_bladeLeft);
                Vector3 shown = transform.rotation
                                * _retarget.LeftWeaponAxis(_chooser.Shown,
                                    _leftShield ? ShieldFaceAxis : LeftBladeAxis);
                // The left pointing is printed in character space, while the right pointing above
                // stays in world space.
                Vector3 inCharacter = transform.InverseTransformDirection(placed);
                detail += string.Format(" left {0} {1:0}deg off ER, pointing {2:F2} (char)",
                    _leftShield ? "shield face" : "blade",
                    Vector3.Angle(placed, shown), inCharacter);
            }
            if (_grip > 0f && _retarget?.Bones != null)
            {
                Transform hand = _retarget.Bones.Find(delegate(Transform b) { return b.name == "LeftHand"; });
                if (hand != null)
                    detail += string.Format(" grip off by {0:0.00} m", Vector3.Distance(hand.position,
                                transform.TransformPoint(_retarget.GripTarget)))
                    + string.Format(" (attach computed {0:F2} vs real {1:F2},",
                        transform.InverseTransformPoint(transform.TransformPoint(_retarget.GripAttach)),
                        transform.InverseTransformPoint(_retarget.RightAttach.position))
                    + string.Format(" wrist {0:F2}, wrist to shaft line {1:0.00} m, ER {2:0.00} m)",
                        transform.InverseTransformPoint(hand.position), ShaftDistance(hand.position),
                        _retarget.GripErOff);
            }
            // Weapon names come from indexing ErData.Weapons with the sim's right and left weapon
            // ids.
            return string.Format("{0}{1} weapon {2}/{3} {4} ",
                                 Active ? "active" : "inactive (" + Why + ")", detail,
                                 CaldeNia.Sim.ErData.Weapons[p.Weapon].Name, CaldeNia.Sim.ErData.Weapons[p.Left].Name, p.Grip)
                   + string.Format("state {0} speed {1:0.00} stamina {2:0.0} clip {3} f={4:0.0} pose weight {5:0.00} guard {6} ",
                        state, p.Speed, p.Stamina, _chooser?.Clip, _chooser?.Frame, _weight, _chooser?.GuardClip)
                   + string.Format("crouch {0} sneaking {1} vh crouch {2} sneak {3} worst bone {4} grip {5:0.00} arms in (peak) {6:0.000} m fall top {7:0.00} y {8:0.00} steps '{9}' lock {10} last hit {11}",
                        p.Crouching, Sneaking, _vp.IsCrouching(), _vp.IsSneaking(), _pose?.WorstBone(),
                        _grip, ArmPeak, MaxAirAltitude(_vp), base.transform.position.y, _steps?.Last,
                        LockTarget != null ? LockTarget.name : "-", _combat.LastHit);
        }

        // The shaft's cross-section at successive spans along its long axis, plus every mesh part's
        // placed extents.
        public string ShaftSections()
        {
            // Returns "no item" without a right attach or with a zero blade axis.
            if (_retarget?.RightAttach == null || _bladeRight == Vector3.zero) return "no item";
            List<string> lines = new List<string>();
            // For each span it averages the vertices, in right-attach space, whose dot with
            // _bladeRight lies within 0.05 of the span. Span 0.3 takes values from 0.25 to 0.35. A
            // span with no match prints "-".
            foreach (float span in new float[] { -0.6f, -0.3f, 0f, 0.3f, 0.6f, 1.0f })
            {
                Vector3 sum = Vector3.zero;
                int n = 0;
                foreach (MeshFilter part in _retarget.RightAttach.GetComponentsInChildren<MeshFilter>())
                {
                    // Unreadable meshes are left out of the sections but still appear in the
                    // extents below.
                    if (part.sharedMesh == null || !part.sharedMesh.isReadable) continue;
                    foreach (Vector3 v in part.sharedMesh.vertices)
                    {
                        Vector3 local = _retarget.RightAttach.InverseTransformPoint(part.transform.TransformPoint(v));
                        if (Mathf.Abs(Vector3.Dot(local, _bladeRight) - span) < 0.05f)
                        {
                            sum += local;
                            n++;
                        }
                    }
                }
                lines.Add(n > 0 ? string.Format("{0:+0.0;-0.0}: {1:F3} ({2})", span, sum / n, n)
                                : string.Format("{0:+0.0;-0.0}: -", span));
            }
            foreach (MeshFilter part in _retarget.RightAttach.GetComponentsInChildren<MeshFilter>())
            {
                if (part.sharedMesh == null) continue;
                Bounds b = part.sharedMesh.bounds;
                // Starts min and max at the extremes so the first corner sets both.
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z; i = 5 gives (+, -, +). The box
                // is aligned to the attach axes and encloses the mesh's local bounds after
                // transforming.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 o = _retarget.RightAttach.InverseTransformPoint(part.transform.TransformPoint(corner));
                    min = Vector3.Min(min, o);
                    max = Vector3.Max(max, o);
                }
                lines.Add(string.Format("part {0} [{1}] center {2:F3} size {3:F3}", part.name,
                    part.GetComponent<Renderer>()?.enabled, (min + max) * 0.5f, max - min));
            }
            // Adds the left attach position in right-attach space, or nothing when there is no
            // left attach.
            Transform lg = _retarget.LeftAttach;
            string grip = lg != null
                ? string.Format(" left grip point in right attach space {0:F3}",
                    _retarget.RightAttach.InverseTransformPoint(lg.position))
                : "";
            return string.Join("; ", lines) + grip;
        }

        // Perpendicular distance from a point to the shaft's line.
        float ShaftDistance(Vector3 p)
        {
            Vector3 origin = _retarget.RightAttach.position;
            Vector3 dir = _retarget.RightAttach.TransformDirection(_bladeRight).normalized;
            // Removes the part of v along the shaft, leaving the perpendicular offset. A point 1 m
            // along and 0.1 m aside gives 0.1.
            Vector3 v = p - origin;
            return (v - dir * Vector3.Dot(v, dir)).magnitude;
        }

        public Anim.Retarget Retargeter { get { return _retarget; } }
        public Anim.Chooser Chooser { get { return _chooser; } }

        /// <summary>
        /// Thirteen upper-body bones by name, from the spine through head and both arms to the
        /// hands.
        /// </summary>
        static readonly string[] BowUpperBones =
        {
            "Spine", "Spine1", "Spine2", "Neck", "Head",
            "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
            "RightShoulder", "RightArm", "RightForeArm", "RightHand",
        };

        /// <summary>
        /// Field accessors built with RhSafe.FieldRef from the game's private field names. Each
        /// reads or writes that field on a given instance by reference, as MaxAirAltitude(_vp) does
        /// in Status.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Vector3> RootMotion =
            RhSafe.FieldRef<Character, Vector3>("m_rootMotion");
        static readonly AccessTools.FieldRef<Character, Vector3> CurrentVel =
            RhSafe.FieldRef<Character, Vector3>("m_currentVel");
        static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            RhSafe.FieldRef<Character, float>("m_maxAirAltitude");
        static readonly AccessTools.FieldRef<Character, bool> Running =
            RhSafe.FieldRef<Character, bool>("m_running");
        static readonly AccessTools.FieldRef<Character, float> LastGroundTouch =
            RhSafe.FieldRef<Character, float>("m_lastGroundTouch");
        static readonly AccessTools.FieldRef<Character, float> JumpTimer =
            RhSafe.FieldRef<Character, float>("m_jumpTimer");
        static readonly AccessTools.FieldRef<Character, Vector3> PushForce =
            RhSafe.FieldRef<Character, Vector3>("m_pushForce");
        static readonly AccessTools.FieldRef<Character, bool> HasGroundContact =
            RhSafe.FieldRef<Character, bool>("m_groundContact");
        static readonly AccessTools.FieldRef<Character, Vector3> ContactNormal =
            RhSafe.FieldRef<Character, Vector3>("m_groundContactNormal");
        static readonly AccessTools.FieldRef<Character, Vector3> ContactPoint =
            RhSafe.FieldRef<Character, Vector3>("m_groundContactPoint");
        static readonly AccessTools.FieldRef<Character, Collider> LowestContact =
            RhSafe.FieldRef<Character, Collider>("m_lowestContactCollider");
        static readonly AccessTools.FieldRef<Character, bool> Sliding =
            RhSafe.FieldRef<Character, bool>("m_sliding");
        static readonly AccessTools.FieldRef<Character, bool> WallRunning =
            RhSafe.FieldRef<Character, bool>("m_wallRunning");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            RhSafe.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
            RhSafe.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");

        // PlayerController.TakeInput as a delegate; null if the game version ever stops carrying
        // the method.
        static readonly MethodInfo TakeInput =
            HarmonyLib.AccessTools.Method(typeof(PlayerController), "TakeInput");
        /// <summary>
        /// Built only when the method lookup succeeded; callers must check for null before calling.
        /// </summary>
        static readonly Func<PlayerController, bool, bool> TakeInputFast = TakeInput != null
            ? HarmonyLib.AccessTools.MethodDelegate<Func<PlayerController, bool, bool>>(TakeInput)
            : null;

        static readonly MethodInfo SetCrouchM =
            HarmonyLib.AccessTools.Method(typeof(Player), "SetCrouch");

        static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef =
            RhSafe.FieldRef<Character, Vector3>("m_moveDir");

        /// <summary>
        /// Every controller that BeforeCloth visits; being static, it is shared by all instances.
        /// </summary>
        static readonly List<Controller> All = new List<Controller>();

        /// <summary>
        /// Stable hashes of fixed strings, so the same key is computed on every run.
        /// </summary>
        static readonly int StateKey = "eh_pose".GetStableHashCode();
        static readonly int DataKey = "eh_data".GetStableHashCode();

        static readonly AccessTools.FieldRef<VisEquipment, int> RightHash =
            RhSafe.FieldRef<VisEquipment, int>("m_currentRightItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
            RhSafe.FieldRef<VisEquipment, int>("m_currentLeftItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, int> RightQuality =
            RhSafe.FieldRef<VisEquipment, int>("m_currentRightItemQuality");
        static readonly AccessTools.FieldRef<VisEquipment, int> LeftQuality =
            RhSafe.FieldRef<VisEquipment, int>("m_currentLeftItemQuality");
        static readonly AccessTools.FieldRef<VisEquipment, int> LeftVariant =
            RhSafe.FieldRef<VisEquipment, int>("m_currentLeftItemVariant");

        /// <summary>
        /// One cached pair per string key, shared by all controllers.
        /// </summary>
        static readonly Dictionary<string, SkinnedPair> SkinnedCache = new Dictionary<string, SkinnedPair>();

        /// <summary>
        /// Looked up by exact weapon name; names not listed have no entry.
        /// </summary>
        static readonly Dictionary<string, float> PoleTip = new Dictionary<string, float>
        {
            { "Halberd", 1.87f },
            { "Banished Knight's Halberd", 1.9f },
            { "Short Spear", 1.66f },
            { "Smithscript Spear", 1.66f },
            { "Great Spear", 2.26f },
            { "Guardian's Swordspear", 1.84f },
            { "Cross-Naginata", 2.0f },
        };

        /// <summary>
        /// The left weapon axis used in Pose and Status: ShieldFaceAxis when _leftShield is set,
        /// else LeftBladeAxis. Both are static and writable, so a change affects every controller.
        /// </summary>
        public static Vector3 LeftBladeAxis = Vector3.down;
        public static Vector3 ShieldFaceAxis = Vector3.forward;

        static readonly MethodInfo AttachBackItem = HarmonyLib.AccessTools.Method(typeof(VisEquipment), "AttachBackItem");
        static readonly MethodInfo TriggerEquipEffect = HarmonyLib.AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect");

        static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightBack =
            RhSafe.FieldRef<VisEquipment, GameObject>("m_rightBackItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftBack =
            RhSafe.FieldRef<VisEquipment, GameObject>("m_leftBackItemInstance");

        /// <summary>
        /// For each controller in All, writes its pose first and then its bow.
        /// </summary>
        static readonly MagicaManager.UpdateMethod BeforeCloth = delegate
        {
            foreach (Controller be in All)
            {
                be.WritePose();
                be.WriteBow();
            }
        };

        /// <summary>
        /// Maps each trail to one controller; TrailScratch is a reusable list.
        /// </summary>
        static readonly Dictionary<MeleeWeaponTrail, Controller> TrailOwners =
            new Dictionary<MeleeWeaponTrail, Controller>();
        static readonly List<MeleeWeaponTrail> TrailScratch = new List<MeleeWeaponTrail>();

        static readonly AccessTools.FieldRef<Player, float> StaminaField =
            RhSafe.FieldRef<Player, float>("m_stamina");
        static readonly AccessTools.FieldRef<Player, float> RegenTimer =
            RhSafe.FieldRef<Player, float>("m_staminaRegenTimer");

        static readonly MethodInfo OnSneaking =
            HarmonyLib.AccessTools.Method(typeof(Player), "OnSneaking");

        static readonly AccessTools.FieldRef<Character, Heightmap.Biome> LastBiome =
            RhSafe.FieldRef<Character, Heightmap.Biome>("m_lastBiome");
        static readonly AccessTools.FieldRef<Character, Heightmap> LastHeightmap =
            RhSafe.FieldRef<Character, Heightmap>("m_lastHeightmap");
        static readonly AccessTools.FieldRef<Character, Vector3> LastGroundHeight =
            RhSafe.FieldRef<Character, Vector3>("m_lastGroundHeight");
        static readonly AccessTools.FieldRef<Character, Vector3> LastDeepSnowWalkPos =
            RhSafe.FieldRef<Character, Vector3>("m_lastDeepSnowWalkPos");
        static readonly AccessTools.FieldRef<Character, Vector3> LastSnowPieceRemove =
            RhSafe.FieldRef<Character, Vector3>("m_lastSnowPieceRemove");
        static readonly AccessTools.FieldRef<Character, bool> IceShoes =
            RhSafe.FieldRef<Character, bool>("m_iceShoes");
        static readonly AccessTools.FieldRef<Character, bool> Skating =
            RhSafe.FieldRef<Character, bool>("m_skating");
        /// <summary>
        /// Fixed overlap buffer of 32 colliders, static and so shared by every controller.
        /// </summary>
        static readonly int SnowPieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "item", "terrain");
        static readonly Collider[] SnowPieces = new Collider[32];

        static readonly int SlipperyMask = LayerMask.GetMask("static_solid", "Default");

        static readonly System.Reflection.FieldInfo Vagons =
            HarmonyLib.AccessTools.Field(typeof(Vagon), "m_instances");

        /// <summary>
        /// Buffer of 24 colliders; the mask starts at -1.
        /// </summary>
        static readonly Collider[] ChopHits = new Collider[24];
        static int _chopMask = -1;

        static readonly System.Reflection.MethodInfo DodgeStamina =
            HarmonyLib.AccessTools.Method(typeof(Player), "GetDodgeStaminaUse");
        static readonly Attack EitrProbe = new Attack();
        static float _valheimDodge = -1f;

        static readonly int ParryKey = "eh_parry".GetStableHashCode();

        static readonly int SightMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

        /// <summary>
        /// True while the hit has a throw kind and the current action frame is before the hit's To.
        /// With To 12 and frame 10 it is true.
        /// </summary>
        bool ThrowPending(Sim.Hit h) { return h.Throw != CaldeNia.Sim.ThrowKind.None && Sim.Act.F < h.To; }

        sealed class PairSplit
        {
            public GameObject Instance;
            public Vector3[] R0;
            public Vector3[] L0;
            public float[] DriftR;
            public float[] DriftL;
            public float Next;
        }
    }
}
