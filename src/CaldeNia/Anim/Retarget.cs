/*
 * Retargets poses from a source skeleton, addressed by Clips bone indices, onto the bones of a
 * Unity skinned mesh, then adjusts the result with simple two-bone IK. The constructor reads the
 * mesh's bind poses into rest rotations and positions in player-root space, pairs bones through
 * the Map table and stores an alignment rotation for each pair. Solve must run first each frame:
 * it clears and refills the shared _model table of root-space rotations, writes local rotations
 * into the caller's array (indexed like Bones) and returns a scaled hips position. GripLeftHand,
 * CloseLeftHand, KeepArmOut, PlaceFeet and the attach-rotation methods then read _model and
 * overwrite entries of that same local array, so the order they are called in decides which
 * adjustment wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CaldeNia.Anim
{
    /// <summary>
    /// Drives the player skeleton from an Elden Ring pose.
    /// </summary>
    public class Retarget
    {
        /// <summary>
        /// Target bones in Map order; entry i pairs with _er[i] and _align[i], and i is also the
        /// slot in every local-rotation array the methods write. Map lists the spine, then arms and
        /// fingers, then legs, each from the body outward, so Solve normally meets a mapped parent
        /// before its child.
        /// </summary>
        public readonly List<Transform> Bones = new List<Transform>();
        /// <summary>
        /// Source bone index for each Bones entry, as returned by Clips.Bone.
        /// </summary>
        private readonly List<int> _er = new List<int>();
        /// <summary>
        /// Per bone, the rotation turning the source rest direction toward its child onto the
        /// target's rest direction toward its child.
        /// </summary>
        private readonly List<Quaternion> _align = new List<Quaternion>();
        /// <summary>
        /// Rest rotation of each skinned bone in player-root space, taken from its bind pose.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> _restModel = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Rest position of each skinned bone in player-root space; Offset subtracts pairs of
        /// these.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> _restPos = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Current root-space rotation per bone for this frame. Solve clears and refills it, the IK
        /// methods overwrite arm entries, and ParentModel caches derived parents in it.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> _model = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Ratio of the target hips rest height to the source pelvis rest height, applied to the
        /// hips position and to grip offsets; stays 1 if either bone is missing.
        /// </summary>
        private readonly float _scale = 1f;
        public Transform Hips;

        public Transform RightAttach;
        public Transform LeftAttach;
        private Quaternion _rightAttachLocal = Quaternion.identity;
        private Quaternion _leftAttachLocal = Quaternion.identity;
        /// <summary>
        /// Position of each attach point relative to its hand, rotated into the hand's frame as it
        /// stands at construction, so a posed hand rotation can carry it.
        /// </summary>
        private Vector3 _rightAttachOffset;
        private Vector3 _leftAttachOffset;

        /// <summary>
        /// Distance along the weapon axis where the left hand was last fully held; GripLeftHand
        /// reuses it when hold eases a loosening grip back on.
        /// </summary>
        private float _heldAlong = -0.25f;

        /// <summary>
        /// GripLeftHand ramps grip strength linearly between these two distances, dividing by their
        /// difference of 0.18.
        /// </summary>
        private const float GRIP_NEAR = 0.12f; // metres off the bone where the hand is fully held
        private const float GRIP_FAR = 0.3f;   // metres where it lets go

        /// <summary>
        /// Bones indices of LeftArm, LeftForeArm and LeftHand, looked up on the first GripLeftHand
        /// call; -1 marks a missing bone.
        /// </summary>
        private int[] _leftArm;

        /// <summary>
        /// Written by GripLeftHand: the final wrist target, the right-hand attach position in
        /// character space, and the source hand's distance off the weapon axis.
        /// </summary>
        public Vector3 GripTarget;
        public Vector3 GripAttach;
        public float GripErOff;
        /// <summary>
        /// Upper clamp, in the units of the ground callback, for how far PlaceFeet raises a foot.
        /// </summary>
        public float LiftReach = 0.5f;

        /// <summary>
        /// Pairs of Bones indices, a left finger joint then the right joint of the same name, built
        /// on the first CloseLeftHand call.
        /// </summary>
        private int[][] _fingerPairs;

        /// <summary>
        /// Arm bone indices per side (0 right, 1 left) plus the three spine bones, all looked up on
        /// the first KeepArmOut call.
        /// </summary>
        private int[][] _arms;
        private Transform _spineLow, _neck, _chestBone;
        /// <summary>
        /// Torso shape for OutOfTorso: TORSO_FRONT sets the half-extent along the chest's x axis,
        /// TORSO_DEEP along its z axis, and the cross section narrows to nothing TORSO_CLOSE above
        /// the neck.
        /// </summary>
        private const float TORSO_WIDE = 0.22f;
        private const float TORSO_FRONT = 0.22f;
        private const float TORSO_BACK = 0.15f;
        // Roughly a player's hand, fingers included.
        private const float HAND_REACH = 0.1f;
        /// <summary>
        /// Extra radius added to the torso when testing hand points, so the hand keeps a margin
        /// from the body.
        /// </summary>
        private const float HAND_PAD = 0.035f;
        private const float TORSO_CLOSE = 0.15f;
        private const float TORSO_DEEP = 0.185f;
        /// <summary>
        /// Forward shift of the ellipse centre along the chest's z axis at full taper, 0.035.
        /// </summary>
        private const float TORSO_SHIFT = TORSO_DEEP - TORSO_CLOSE;
        /// <summary>
        /// Deepest penetration seen on any first pass of KeepArmOut; it only grows here, so a
        /// caller must reset it.
        /// </summary>
        public float ArmDepth;

        /// <summary>
        /// Leg bone indices, left then right, each as thigh, shin, foot.
        /// </summary>
        private int[][] _legs;
        /// <summary>
        /// Smoothed hips drop; LastSink holds the value applied on the latest PlaceFeet call.
        /// </summary>
        private float _sink;
        public float LastSink;
        private const float FOOT_REACH = 0.5f;
        /// <summary>
        /// Rate per second for the exponential smoothing of foot lift; larger settles faster.
        /// </summary>
        private const float FOOT_SETTLE = 24f;

        /// <summary>
        /// Sink follows a falling target at rate 8 and recovers at 1.5, so the hips drop quickly
        /// and rise slowly.
        /// </summary>
        private const float SINK_SETTLE = 8f;
        private const float SINK_RISE = 1.5f;

        /// <summary>
        /// Returns the live array, not a copy: index 0 is the left foot, 1 the right.
        /// </summary>
        public float[] FootLift
        {
            get { return _footLift; }
        }
        private readonly float[] _footLift = new float[2];

        // Elden Ring bone, Valheim bone, Elden Ring child, Valheim child.
        private static readonly List<string[]> Map = BuildMap();

        /// <summary>
        /// Builds the pairing table. Each row names a source bone and its target bone, plus a child
        /// on each side used to aim the alignment; null children mark chain ends that take an
        /// inherited alignment. Both sides get a clavicle-to-hand chain and three joints per
        /// finger, then both legs get thigh to toe.
        /// </summary>
        private static List<string[]> BuildMap()
        {
            var map = new List<string[]>
            {
                new[] { "Pelvis", "Hips", "Spine", "Spine" },
                new[] { "Spine", "Spine", "Spine1", "Spine1" },
                new[] { "Spine1", "Spine1", "Spine2", "Spine2" },
                new[] { "Spine2", "Spine2", "Neck", "Neck" },
                new[] { "Neck", "Neck", "Head", "Head" },
                new[] { "Head", "Head", null, null },
            };
            foreach (var (pre, side) in new[] { ("L_", "Left"), ("R_", "Right") })
            {
                map.Add(new[] { pre + "Clavicle", side + "Shoulder", pre + "UpperArm", side + "Arm" });
                map.Add(new[] { pre + "UpperArm", side + "Arm", pre + "Forearm", side + "ForeArm" });
                map.Add(new[] { pre + "Forearm", side + "ForeArm", pre + "Hand", side + "Hand" });
                // The hand aims at the middle finger's first joint on both skeletons.
                map.Add(new[] { pre + "Hand", side + "Hand", pre + "Finger2", side + "HandMiddle1" });
                foreach (var (num, finger) in new[] { ("0", "Thumb"), ("1", "Index"), ("2", "Middle"), ("3", "Ring"), ("4", "Pinky") })
                {
                    string f0 = pre + "Finger" + num;
                    // For pre "L_", num "1", finger "Index", the rows pair L_Finger1, L_Finger11
                    // and L_Finger12 with LeftHandIndex1, LeftHandIndex2 and LeftHandIndex3.
                    string f1 = f0 + "1";
                    string f2 = f0 + "2";
                    map.Add(new[] { f0, side + "Hand" + finger + "1", f1, side + "Hand" + finger + "2" });
                    map.Add(new[] { f1, side + "Hand" + finger + "2", f2, side + "Hand" + finger + "3" });
                    map.Add(new[] { f2, side + "Hand" + finger + "3", null, null });
                }
            }
            foreach (var (pre, side) in new[] { ("L_", "Left"), ("R_", "Right") })
            {
                map.Add(new[] { pre + "Thigh", side + "UpLeg", pre + "Calf", side + "Leg" });
                map.Add(new[] { pre + "Calf", side + "Leg", pre + "Foot", side + "Foot" });
                map.Add(new[] { pre + "Foot", side + "Foot", pre + "Toe0", side + "ToeBase" });
                map.Add(new[] { pre + "Toe0", side + "ToeBase", null, null });
            }
            return map;
        }

        /// <summary>
        /// Rows whose source bone has a negative index or whose target name is not among the
        /// skinned bones are left out and listed in Report; the remaining rows fill Bones, _er and
        /// _align in Map order.
        /// </summary>
        public Retarget(Clips clips, Transform playerRoot, SkinnedMeshRenderer body)
        {
            _clips = clips;
            _root = playerRoot;
            _erPelvis = clips.Bone("Pelvis");
            _erRoot = clips.Bone("RootPos");
            _erRWeapon = clips.Bone("R_Weapon");

            Matrix4x4[] binds = body.sharedMesh.bindposes;
            // A bind pose maps mesh space to bone space, so meshToRoot times its inverse gives
            // each bone's rest transform in player-root space.
            Matrix4x4 meshToRoot = playerRoot.worldToLocalMatrix * body.transform.localToWorldMatrix;

            var modelBones = new Dictionary<string, Transform>();
            // Stops at the shorter of the bones and bindposes arrays; a repeated bone name keeps
            // the later bone.
            for (int i = 0; i < body.bones.Length && i < binds.Length; i++)
            {
                Transform b = body.bones[i];
                if (b == null) continue;
                Matrix4x4 rest = meshToRoot * binds[i].inverse;
                _restModel[b] = rest.rotation;
                _restPos[b] = rest.GetColumn(3);
                modelBones[b.name] = b;
            }

            var sb = new System.Text.StringBuilder();
            Quaternion parentAlign = Quaternion.identity;
            foreach (string[] m in Map)
            {
                int er = clips.Bone(m[0]);
                if (er < 0 || !modelBones.TryGetValue(m[1], out Transform b))
                {
                    sb.Append(" skip " + m[0] + "->" + m[1] + ";");
                    continue;
                }

                int tipEr = m[2] == null ? -1 : clips.Bone(m[2]);
                Transform tip = m[3] != null && modelBones.TryGetValue(m[3], out Transform t) ? t : null;

                // Inherited down the chain, not reset: a fingertip carries none of its own.
                Quaternion align = parentAlign;
                // Only when both children resolve is a fresh alignment computed, turning the
                // source rest bone-to-child direction into the target's.
                if (tipEr >= 0 && tip != null)
                {
                    align = Quaternion.FromToRotation(
                        clips.Rest.Pos[tipEr] - clips.Rest.Pos[er], _restPos[tip] - _restPos[b]);
                }
                else if (m[0] == "Head")
                {
                    // The head resets to identity rather than taking the neck's alignment.
                    align = Quaternion.identity;
                }
                parentAlign = align;

                Bones.Add(b);
                _er.Add(er);
                _align.Add(align);
                if (m[1] == "Hips") Hips = b;
            }

            if (Hips != null && _erPelvis >= 0)
            {
                // Example: target hips 1.0 high and source pelvis 1.1 high give a scale of 0.909.
                _scale = _restPos[Hips].y / clips.Rest.Pos[_erPelvis].y;
            }

            Transform rh = modelBones.TryGetValue("RightHand", out Transform r) ? r : null;
            Transform lh = modelBones.TryGetValue("LeftHand", out Transform l) ? l : null;
            // Attach points are found by name under each hand; either may be null, and the methods
            // using them check for that.
            RightAttach = rh != null ? rh.Find("RightHand_Attach") : null;
            LeftAttach = lh != null ? lh.Find("LeftHand_Attach") : null;
            if (RightAttach != null)
            {
                _rightAttachLocal = RightAttach.localRotation;
                _rightAttachOffset = Quaternion.Inverse(rh.rotation) * (RightAttach.position - rh.position);
            }
            if (LeftAttach != null)
            {
                _leftAttachLocal = LeftAttach.localRotation;
                _leftAttachOffset = Quaternion.Inverse(lh.rotation) * (LeftAttach.position - lh.position);
            }
            _erLWeapon = clips.Bone("L_Weapon");
            _erLHand = clips.Bone("L_Hand");
            // Mapped count against table rows, the scale, which attach points exist, then each
            // skipped row.
            Report = $"mapped {Bones.Count}/{Map.Count} bones, hips scale {_scale:0.000}, attach R={RightAttach != null} L={LeftAttach != null}{sb}";
        }

        private readonly Clips _clips;
        private readonly Transform _root;
        private readonly int _erPelvis, _erRoot, _erRWeapon, _erLWeapon, _erLHand;
        public string Report { get; }

        /// <summary>
        /// Root-space rotation of a bone from the latest Solve and adjustments; identity for null
        /// or for any bone not in _model.
        /// </summary>
        public Quaternion ModelOf(Transform bone)
        {
            if (bone == null || !_model.TryGetValue(bone, out Quaternion model))
            {
                return Quaternion.identity;
            }
            return model;
        }

        /// <summary>
        /// Per bone, the source rotation relative to the source rest is composed with the inverse
        /// alignment and then the target rest rotation, giving a root-space rotation stored in
        /// _model. The local rotation divides out the parent's model rotation, which ParentModel
        /// supplies or derives. local needs at least Bones.Count slots.
        /// </summary>
        public void Solve(ErPose er, Quaternion[] local, out Vector3 hips)
        {
            _model.Clear();
            for (int i = 0; i < Bones.Count; i++)
            {
                int src = _er[i];
                Quaternion model = er.Rot[src] * Quaternion.Inverse(_clips.Rest.Rot[src])
                                   * Quaternion.Inverse(_align[i]) * _restModel[Bones[i]];
                _model[Bones[i]] = model;
                local[i] = Quaternion.Inverse(ParentModel(Bones[i])) * model;
            }
            // The hips keep the pelvis height but drop the root's horizontal travel, then scale:
            // pelvis (1, 1.1, 3), root (1, 0, 2) and scale 0.9 give (0, 0.99, 0.9). er.Pos is
            // indexed with the pelvis index directly.
            Vector3 pelvis = er.Pos[_erPelvis];
            Vector3 root = _erRoot >= 0 ? er.Pos[_erRoot] : Vector3.zero;
            hips = new Vector3(pelvis.x - root.x, pelvis.y, pelvis.z - root.z) * _scale;
        }

        /// <summary>
        /// The right weapon uses the source weapon bone's up axis.
        /// </summary>
        public UnityEngine.Quaternion RightAttachRotation(ErPose er, UnityEngine.Vector3 bladeLocal)
        {
            return AttachRotation(er, RightAttach, _rightAttachLocal, _erRWeapon, bladeLocal, Vector3.up);
        }

        public UnityEngine.Quaternion LeftAttachRotation(ErPose er, UnityEngine.Vector3 bladeLocal, UnityEngine.Vector3 erAxis)
        {
            return AttachRotation(er, LeftAttach, _leftAttachLocal, _erLWeapon, bladeLocal, erAxis);
        }

        public UnityEngine.Vector3 LeftWeaponAxis(ErPose er, UnityEngine.Vector3 erAxis)
        {
            return _erLWeapon < 0 ? Vector3.zero : er.Rot[_erLWeapon] * erAxis;
        }

        /// <summary>
        /// Starts from the attach point's rest local rotation under its parent's current model
        /// rotation, then applies the smallest rotation turning bladeLocal, given in the attach
        /// frame, onto erAxis as rotated by the source weapon bone, and converts back to local.
        /// Returns the rest rotation when the attach point or source weapon bone is missing or
        /// bladeLocal is zero.
        /// </summary>
        private Quaternion AttachRotation(ErPose er, Transform attachPoint, Quaternion rest, int erWeapon, Vector3 bladeLocal, Vector3 erAxis)
        {
            if (attachPoint == null || erWeapon < 0 || bladeLocal == Vector3.zero)
            {
                return rest;
            }
            // A parent not posed this frame counts as identity.
            Quaternion parentModel = _model.TryGetValue(attachPoint.parent, out Quaternion pm) ? pm : Quaternion.identity;
            Quaternion cur = parentModel * rest;
            Vector3 blade = cur * bladeLocal;
            Vector3 target = er.Rot[erWeapon] * erAxis;
            Quaternion aligned = Quaternion.FromToRotation(blade, target) * cur;
            return Quaternion.Inverse(parentModel) * aligned;
        }

        public Quaternion RightAttachRest { get { return _rightAttachLocal; } }
        public Quaternion LeftAttachRest { get { return _leftAttachLocal; } }

        /// <summary>
        /// Puts the left hand on the weapon held in the right hand.
        /// </summary>
        /// <param name="guardAlong">metres along the weapon bone where a guard holds the hand</param>
        /// <param name="guard">blend of hand onto the bone for that hold; 0 to leave the tracking alone</param>
        public float GripLeftHand(ErPose er, Quaternion[] local, Vector3 hips, float hold = 0f, float guardAlong = 0f, float guard = 0f)
        {
            // Indices are cached once; later calls reuse them even if Bones changes.
            if (_leftArm == null)
            {
                _leftArm = new[] { "LeftArm", "LeftForeArm", "LeftHand" }.Select(n => Bones.FindIndex(b => b.name == n)).ToArray();
            }
            // Returns 0 and leaves local untouched when the right attach point, source left hand,
            // source right weapon or any left arm bone is missing.
            if (RightAttach == null || _erLHand < 0 || _erRWeapon < 0
                || _leftArm.Any(i => i < 0)) return 0f;

            // d is the source left hand relative to the weapon bone, split into a part along the
            // weapon's up axis and a perpendicular part whose length is the grip error.
            Vector3 weaponPos = er.Pos[_erRWeapon];
            Vector3 axis = er.Rot[_erRWeapon] * Vector3.up;
            Vector3 d = er.Pos[_erLHand] - weaponPos;
            Vector3 off = d - axis * Vector3.Dot(d, axis);
            float err = off.magnitude;
            GripErOff = err;
            // Strength is 1 up to GRIP_NEAR off the axis and falls linearly to 0 at 0.30; an error
            // of 0.21 gives 1 - 0.09/0.18 = 0.5.
            float strength = 1f - Mathf.Clamp01((err - GRIP_NEAR) / 0.18f);
            // A guard overrides the rest: it blends d toward the point guardAlong up the axis and
            // strength toward 1.
            if (guard > 0f)
            {
                d = Vector3.Lerp(d, axis * guardAlong, guard);
                strength = Mathf.Lerp(strength, 1f, guard);
            }
            else if (strength >= 1f)
            {
                // While fully held, remember where along the weapon the hand sits.
                _heldAlong = Vector3.Dot(d, axis);
            }
            else if (hold > 0f)
            {
                // Otherwise hold pulls a loosening hand back toward that remembered point and
                // raises strength by the same blend.
                d = Vector3.Lerp(d, axis * _heldAlong, hold);
                strength = Mathf.Lerp(strength, 1f, hold);
            }
            if (strength <= 0f) return 0f;

            Transform attachParent = RightAttach.parent; // RightHand
            // The grip target is the right hand's attach point in character space plus the source
            // offset d rescaled to the target skeleton.
            Vector3 attach = CharPos(attachParent, hips) + _model[attachParent] * _rightAttachOffset;
            GripAttach = attach;
            Vector3 target = attach + d * _scale;

            Transform upper = Bones[_leftArm[0]], fore = Bones[_leftArm[1]], hand = Bones[_leftArm[2]];
            if (LeftAttach != null)
            {
                // Slide the hand so its own attach point lands on the weapon's line.
                Vector3 atHand = target + _model[hand] * _leftAttachOffset;
                // Projects the left attach point onto the weapon line through the right attach
                // point and shifts the target by the difference.
                Vector3 onLine = attach + axis * Vector3.Dot(atHand - attach, axis);
                target += onLine - atHand;
            }

            // Current shoulder, elbow and wrist from this frame's model rotations and rest bone
            // offsets.
            Vector3 s = CharPos(upper, hips);
            Vector3 e = s + _model[upper] * Offset(upper, fore);
            Vector3 w = e + _model[fore] * Offset(fore, hand);
            // Strength blends between leaving the wrist where it is (0) and the full grip target
            // (1).
            target = Vector3.Lerp(w, target, strength);
            GripTarget = target;

            float lenUp = (e - s).magnitude, lenFore = (w - e).magnitude;
            Vector3 toTarget = target - s;
            // Clamping 1 mm inside the span the two lengths can reach keeps the triangle valid, so
            // the square root below never sees a negative and the arm never locks fully straight.
            float dist = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(lenUp - lenFore) + 1e-3f, lenUp + lenFore - 1e-3f);
            Vector3 aim = toTarget.sqrMagnitude > 1e-8f ? toTarget.normalized : Vector3.down;
            Vector3 reach = (w - s).sqrMagnitude > 1e-8f ? (w - s).normalized : Vector3.down;
            // The bend hint is the elbow's current offset from the shoulder-wrist line with a
            // small downward bias, so the elbow stays on its side; degenerate directions fall back
            // to down.
            Vector3 hint = e - s - reach * Vector3.Dot(e - s, reach) + Vector3.down * 0.02f;
            Vector3 bend = hint - aim * Vector3.Dot(hint, aim);
            bend = bend.sqrMagnitude > 1e-8f ? bend.normalized : Vector3.down;
            // Law of cosines: proj is how far along the aim line the elbow sits. Upper 0.3, fore
            // 0.25 and reach 0.4 give proj 0.234 and an elbow 0.187 off the line.
            float proj = (lenUp * lenUp - lenFore * lenFore + dist * dist) / (2f * dist);
            Vector3 elbow = s + aim * proj + bend * Mathf.Sqrt(Mathf.Max(lenUp * lenUp - proj * proj, 0f));
            Vector3 wrist = s + aim * dist;

            // The upper arm swings to the new elbow; the forearm takes that swing, then a second
            // one to the new wrist. The hand keeps its root-space rotation, so only its local
            // rotation changes.
            Quaternion upSwing = Quaternion.FromToRotation(e - s, elbow - s);
            Quaternion upNew = upSwing * _model[upper];
            Quaternion foreNew = Quaternion.FromToRotation(upSwing * (w - e), wrist - elbow) * upSwing * _model[fore];
            Quaternion handNew = _model[hand];

            local[_leftArm[0]] = Quaternion.Inverse(ParentModel(upper)) * upNew;
            local[_leftArm[1]] = Quaternion.Inverse(upNew) * foreNew;
            local[_leftArm[2]] = Quaternion.Inverse(foreNew) * handNew;
            // Arm entries in _model are updated so later methods see the gripped pose.
            _model[upper] = upNew;
            _model[fore] = foreNew;
            return strength;
        }

        /// Blends each left finger toward the matching right finger.
        public void CloseLeftHand(Quaternion[] local, float weight)
        {
            // Pairs are found once by name: each Bones name starting with LeftHand other than
            // LeftHand itself is matched to the name with Left replaced by Right, so
            // LeftHandIndex2 pairs with RightHandIndex2; names without a match are dropped.
            if (_fingerPairs == null)
            {
                var pairs = new List<int[]>();
                for (int i = 0; i < Bones.Count; i++)
                {
                    string n = Bones[i].name;
                    if (n.StartsWith("LeftHand") && n != "LeftHand")
                    {
                        int right = Bones.FindIndex(b => b.name == "Right" + n.Substring(4));
                        if (right >= 0) pairs.Add(new[] { i, right });
                    }
                }
                _fingerPairs = pairs.ToArray();
            }
            // Blends local rotations only, without touching _model; weight 0 leaves the left
            // joint, 1 copies the right one.
            foreach (int[] pair in _fingerPairs)
            {
                local[pair[0]] = Quaternion.Slerp(local[pair[0]], local[pair[1]], weight);
            }
        }

        /// <summary>
        /// Null until KeepArmOut has run once; side 0 is the right arm, 1 the left.
        /// </summary>
        public int[] ArmBones(int side)
        {
            return _arms?[side];
        }

        /// Pushes an arm out of the torso, returning how far its wrist moved.
        public float KeepArmOut(int side, Quaternion[] local, Vector3 hips)
        {
            if (_arms == null)
            {
                _arms = new int[2][];
                string[][] names = { new[] { "RightArm", "RightForeArm", "RightHand" },
                                     new[] { "LeftArm", "LeftForeArm", "LeftHand" } };
                for (int p = 0; p < 2; p++)
                {
                    _arms[p] = names[p].Select(n => Bones.FindIndex(b => b.name == n)).ToArray();
                }
                _spineLow = Bones.Find(b => b.name == "Spine");
                _neck = Bones.Find(b => b.name == "Neck");
                _chestBone = Bones.Find(b => b.name == "Spine2");
            }
            int[] a = _arms[side];
            // Returns 0 without changes if any arm bone, Spine, Neck or Spine2 is missing.
            if (a.Any(i => i < 0) || _spineLow == null || _neck == null || _chestBone == null) return 0f;
            Transform up = Bones[a[0]], fore = Bones[a[1]], hand = Bones[a[2]];
            // The middle finger's first joint, if present, gives the hand's direction; otherwise
            // the forearm direction scaled to HAND_REACH stands in.
            Transform lastMid = hand.Find(side == 0 ? "RightHandMiddle1" : "LeftHandMiddle1");
            Vector3 low = CharPos(_spineLow, hips);
            Vector3 high = CharPos(_neck, hips);
            Quaternion chest = _model.TryGetValue(_chestBone, out var c) ? c : Quaternion.identity;
            Vector3 wasWr = Vector3.zero, moved = Vector3.zero;
            // Up to four passes; each finds the deepest torso penetration along the arm, moves the
            // arm with TwoBone and rebuilds positions, stopping once no sample is more than 2 mm
            // inside.
            for (int pass = 0; pass < 4; pass++)
            {
                Vector3 sh = CharPos(up, hips), el = sh + _model[up] * Offset(up, fore), wr = el + _model[fore] * Offset(fore, hand);
                if (pass == 0) wasWr = wr;
                Vector3 upperDir = Vector3.zero, lowerDir = Vector3.zero;
                float upperDepth = 0f, lowerDepth = 0f;
                // Samples at a quarter, half, three quarters and the end of each segment; the
                // shoulder itself is skipped.
                for (int s = 1; s <= 4; s++)
                {
                    float t = s / 4f;
                    float over = OutOfTorso(Vector3.Lerp(sh, el, t), low, high, chest, 0f, out Vector3 surface);
                    if (over > upperDepth)
                    {
                        upperDepth = over;
                        // A point at fraction t of the upper arm moves about t times as far as the
                        // elbow when the arm pivots at the shoulder, so dividing by t gives the
                        // elbow move: a 0.02 push at t = 0.5 asks the elbow for 0.04.
                        upperDir = (surface - Vector3.Lerp(sh, el, t)) / t;
                    }
                    over = OutOfTorso(Vector3.Lerp(el, wr, t), low, high, chest, 0f, out surface);
                    if (over > lowerDepth)
                    {
                        lowerDepth = over;
                        lowerDir = surface - Vector3.Lerp(el, wr, t);
                    }
                }
                Vector3 bend = lastMid != null ? _model[hand] * Offset(hand, lastMid) : (wr - el).normalized * HAND_REACH;
                // Two hand points, halfway and fully along the hand, tested with HAND_PAD and
                // counted as forearm penetration.
                for (int s = 1; s <= 2; s++) // the hand past the wrist
                {
                    Vector3 at = wr + bend * s / 2f;
                    float over = OutOfTorso(at, low, high, chest, HAND_PAD, out Vector3 surface);
                    if (over > lowerDepth)
                    {
                        lowerDepth = over;
                        lowerDir = surface - at;
                    }
                }
                float z = Mathf.Max(upperDepth, lowerDepth);
                // Only the first pass, before any correction, feeds ArmDepth.
                if (pass == 0) ArmDepth = Mathf.Max(ArmDepth, z);
                if (z <= 2e-3f) break;
                // The elbow bend hint follows whichever push is larger, so the elbow is steered
                // out the same way.
                Vector3 aim = el + (upperDir.sqrMagnitude > lowerDir.sqrMagnitude ? upperDir : lowerDir);
                // The wrist moves by the forearm push; the upper-arm push is added only when
                // neither forearm nor hand touched the torso.
                Vector3 target = wr + lowerDir + (lowerDepth > 0f ? Vector3.zero : upperDir);
                TwoBone(a, sh, el, wr, target, aim - sh, local);
                // Wrist displacement since the first pass, which is returned; it stays zero if the
                // first pass found nothing.
                moved = CharPos(up, hips) + _model[up] * Offset(up, fore) + _model[fore] * Offset(fore, hand) - wasWr;
            }
            return moved.magnitude;
        }

        // How deep p sits inside the torso ellipse around the spine line, and the nearest point on its surface.
        private static float OutOfTorso(Vector3 p, Vector3 low, Vector3 high, Quaternion chest, float pad, out Vector3 surface)
        {
            // The torso is an elliptic cylinder around the segment from low to high, measured in
            // the chest rotation's frame; centre is the nearest point on that segment.
            Vector3 axis = high - low;
            float along = axis.sqrMagnitude > 1e-8f
                ? Mathf.Clamp01(Vector3.Dot(p - low, axis) / axis.sqrMagnitude) : 0f;
            Vector3 centre = low + axis * along;
            // rise is the signed distance past the neck along the spine; below the neck taper
            // stays 1, and above it narrows linearly to 0 at TORSO_CLOSE, so 0.075 above gives 0.5
            // and beyond that nothing is inside.
            float rise = axis.sqrMagnitude > 1e-8f ? Vector3.Dot(p - high, axis.normalized) : 0f;
            float taper = Mathf.Clamp01(1f - rise / TORSO_CLOSE);
            if (taper <= 0f) { surface = p; return 0f; }
            float bias = TORSO_SHIFT * taper;
            // The ellipse centre sits bias further along the chest's z axis; the chest y component
            // is set aside so the test is two-dimensional.
            Vector3 q = Quaternion.Inverse(chest) * (p - centre) - new Vector3(0f, 0f, bias);
            float qy = q.y;
            q.y = 0f;
            // A point on the axis gets a tiny forward direction so it is still pushed out.
            Vector3 dir = q.sqrMagnitude > 1e-8f ? q : Vector3.forward * 0.001f;
            float w = (TORSO_FRONT + pad) * taper, h = (TORSO_DEEP + pad) * taper;
            // ovr below 1 means inside. onSurface scales q along its own ray out to the ellipse,
            // not always the nearest boundary point. With taper 1 and no pad, q (0.11, 0, 0) gives
            // ovr 0.5, surface x 0.22, depth 0.11.
            float ovr = Mathf.Sqrt(dir.x * dir.x / (w * w) + dir.z * dir.z / (h * h));
            Vector3 onSurface = dir / ovr;
            // The surface point is returned in character space, keeping the original chest-y
            // component.
            surface = centre + chest * new Vector3(onSurface.x, qy, onSurface.z + bias);
            return ovr < 1f ? (onSurface - q).magnitude : 0f; // inside: the depth of the push needed
        }

        /// <summary>
        /// Same two-bone solve as GripLeftHand with a caller-given bend hint: clamps reach, places
        /// the elbow by the law of cosines, swings upper then forearm, keeps the hand's root-space
        /// rotation, and updates the two arm entries in _model.
        /// </summary>
        private void TwoBone(int[] arm, Vector3 s, Vector3 e, Vector3 w, Vector3 target, Vector3 bendHint, Quaternion[] local)
        {
            Transform up = Bones[arm[0]], fore = Bones[arm[1]], hand = Bones[arm[2]];
            float u = (e - s).magnitude, l = (w - e).magnitude;
            Vector3 toTarget = target - s;
            float d = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(u - l) + 1e-3f, u + l - 1e-3f);
            Vector3 aim = toTarget.sqrMagnitude > 1e-8f ? toTarget.normalized : Vector3.down;
            Vector3 bend = bendHint - aim * Vector3.Dot(bendHint, aim);
            bend = bend.sqrMagnitude > 1e-8f ? bend.normalized : Vector3.down;
            float proj = (u * u - l * l + d * d) / (2 * d);
            Vector3 elbow = s + aim * proj + bend * Mathf.Sqrt(Mathf.Max(u * u - proj * proj, 0f));
            Vector3 wrist = s + aim * d;

            Quaternion upSwing = Quaternion.FromToRotation(e - s, elbow - s);
            Quaternion upNew = upSwing * _model[up];
            Quaternion foreSwing = Quaternion.FromToRotation(upSwing * (w - e), wrist - elbow);
            Quaternion foreNew = foreSwing * upSwing * _model[fore];
            Quaternion handNew = _model[hand];

            local[arm[0]] = Quaternion.Inverse(ParentModel(up)) * upNew;
            local[arm[1]] = Quaternion.Inverse(upNew) * foreNew;
            local[arm[2]] = Quaternion.Inverse(foreNew) * handNew;
            _model[up] = upNew;
            _model[fore] = foreNew;
        }

        /// <summary>
        /// Walks up parents, summing each bone's rest offset rotated by its parent's current model
        /// rotation, starting from the hips position; Hips and top-level bones return hips itself.
        /// Every bone on the way must be in the rest tables, or the dictionary lookup throws.
        /// </summary>
        private Vector3 CharPos(Transform bone, Vector3 hips)
        {
            if (bone == Hips || bone.parent == null || bone.parent == _root)
            {
                return hips;
            }
            Transform parent = bone.parent;
            return CharPos(parent, hips) + ParentModel(bone) * Offset(parent, bone);
        }

        /// <summary>
        /// ground gets a foot's character-space position; its result, when present and planted,
        /// becomes that foot's wanted lift, clamped to [-FOOT_REACH, LiftReach], while no hit or
        /// not planted aims back at 0. With dt 0 the smoothed state is held and only reapplied.
        /// </summary>
        public void PlaceFeet(Quaternion[] local, ref Vector3 hips, Func<Vector3, float?> ground, bool planted, float dt)
        {
            if (_legs == null)
            {
                _legs = new[] { new[] { "LeftUpLeg", "LeftLeg", "LeftFoot" },
                                new[] { "RightUpLeg", "RightLeg", "RightFoot" } }
                    .Select(names =>
                    {
                        var a = new int[3];
                        for (int j = 0; j < 3; j++) a[j] = Bones.FindIndex(b => b.name == names[j]);
                        return a;
                    }).ToArray();
            }
            // Returns untouched when a thigh or the hips is missing.
            if (_legs[0][0] < 0 || _legs[1][0] < 0 || Hips == null) return;

            Quaternion hipsW = _model[Hips];
            Vector3[] thigh = new Vector3[2], knee = new Vector3[2], foot = new Vector3[2];
            for (int k = 0; k < 2; k++)
            {
                Transform up = Bones[_legs[k][0]], fore = Bones[_legs[k][1]], ft = Bones[_legs[k][2]];
                // Positions from the hips outward, using Hips as each thigh's parent.
                thigh[k] = hips + hipsW * Offset(Hips, up);
                knee[k] = thigh[k] + _model[up] * Offset(up, fore);
                foot[k] = knee[k] + _model[fore] * Offset(fore, ft);

                if (dt > 0f)
                {
                    float? hit = ground(foot[k]);
                    float want = planted && hit.HasValue ? Mathf.Clamp(hit.Value, -FOOT_REACH, LiftReach) : 0f;
                    // Frame-rate independent smoothing: at dt = 1/60 each step closes 1 - e^-0.4,
                    // about 0.33, of the remaining gap.
                    _footLift[k] += (want - _footLift[k]) * (1f - Mathf.Exp(-FOOT_SETTLE * dt));
                }
            }

            // Only a lower foot sinks the hips, and only when planted.
            float lowest = Mathf.Min(Mathf.Min(_footLift[0], _footLift[1]), 0f);
            // Sink chases the lower of the two lifts, never above 0, faster when going down.
            if (dt > 0f) _sink += (lowest - _sink) * (1f - Mathf.Exp(-(lowest < _sink ? SINK_SETTLE : SINK_RISE) * dt));
            // Not planted also resets _sink to 0, so the hips return at once; planted never lets
            // sink rise above 0.
            float sink = planted ? Mathf.Min(_sink, 0f) : _sink = 0f;
            LastSink = sink;
            // Changes the caller's hips through the ref parameter.
            hips.y += sink;

            for (int k = 0; k < 2; k++)
            {
                // Each foot then moves by its lift minus the shared sink: lifts -0.1 and 0.05 with
                // sink settled at -0.1 leave the left foot alone and raise the right by 0.15.
                float delta = _footLift[k] - sink;
                if (Mathf.Abs(delta) < 1e-4f) continue;
                Transform up = Bones[_legs[k][0]], fore = Bones[_legs[k][1]], ft = Bones[_legs[k][2]];
                // Shifts the chain down with the hips before solving.
                Vector3 tg = thigh[k] + Vector3.up * sink;
                Vector3 kn = knee[k] + Vector3.up * sink;
                Vector3 fo = foot[k] + Vector3.up * sink;
                float len0 = (kn - tg).magnitude, len1 = (fo - kn).magnitude;
                Vector3 entry = fo + Vector3.up * delta - tg;
                float z = Mathf.Clamp(entry.magnitude, Mathf.Abs(len0 - len1) + 1e-3f, len0 + len1 - 1e-3f);
                Vector3 aim = entry.sqrMagnitude > 1e-8f ? entry.normalized : Vector3.down;
                Vector3 hint = (fo - tg).sqrMagnitude > 1e-8f ? (fo - tg).normalized : Vector3.down;
                // Knee bend hint: the current knee offset from the hip-foot line plus a small
                // forward bias, then made perpendicular to the aim.
                Vector3 bend = kn - tg - hint * Vector3.Dot(kn - tg, hint) + Vector3.forward * 0.08f;
                bend -= aim * Vector3.Dot(bend, aim);
                bend = bend.sqrMagnitude > 1e-8f ? bend.normalized : Vector3.forward;
                float proj = (len0 * len0 - len1 * len1 + z * z) / (2f * z);
                Vector3 kneeD = tg + aim * proj + bend * Mathf.Sqrt(Mathf.Max(len0 * len0 - proj * proj, 0f));
                Vector3 footD = tg + aim * z;
                Quaternion swing0 = Quaternion.FromToRotation(kn - tg, kneeD - tg);
                Quaternion upNew = swing0 * _model[up];
                Quaternion swing1 = Quaternion.FromToRotation(swing0 * (fo - kn), footD - kneeD);
                Quaternion foreNew = swing1 * swing0 * _model[fore];
                Quaternion footNew = _model[ft];
                // Treats Hips as the thigh's parent, as thigh[k] does above. Leg entries in
                // _model are not updated here.
                local[_legs[k][0]] = Quaternion.Inverse(hipsW) * upNew;
                local[_legs[k][1]] = Quaternion.Inverse(upNew) * foreNew;
                local[_legs[k][2]] = Quaternion.Inverse(foreNew) * footNew;
            }
        }

        /// <summary>
        /// Child rest position minus parent rest position, in the parent's rest frame, so
        /// multiplying by the parent's posed model rotation gives the posed offset.
        /// </summary>
        private Vector3 Offset(Transform parent, Transform child) =>
            Quaternion.Inverse(_restModel[parent]) * (_restPos[child] - _restPos[parent]);

        /// <summary>
        /// Identity at the top of the rig, the _model value when present, otherwise derived from
        /// the grandparent chain with the parent's rest-relative local rotation and cached in
        /// _model until the next Solve clears it. Without rest data for the parent or grandparent
        /// it falls back to the parent's current scene rotation relative to the root.
        /// </summary>
        private Quaternion ParentModel(Transform bone)
        {
            Transform parent = bone.parent;
            if (parent == null || parent == _root)
            {
                return Quaternion.identity;
            }
            if (_model.TryGetValue(parent, out Quaternion model))
            {
                return model;
            }
            if (_restModel.TryGetValue(parent, out Quaternion rest) && parent.parent != null
                && _restModel.TryGetValue(parent.parent, out Quaternion parentRest))
            {
                Quaternion derived = ParentModel(parent) * (Quaternion.Inverse(parentRest) * rest);
                _model[parent] = derived;
                return derived;
            }
            return Quaternion.Inverse(_root.rotation) * parent.rotation;
        }
    }
}
