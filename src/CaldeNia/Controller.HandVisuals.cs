/*
 * Drives the held, docked, sheathed and twin item visuals for a character against its current
 * grip, and turns them into the blade segments that combat reads. HandVisuals parents and shows
 * the hand items, sheathes the idle one and recomputes blade axes, ranges and radii only when the
 * grip, the instances or the twin change. TrackBlades then moves the two Combat.Blade segments
 * from those stored values. Weapon pairs with no axis of their own are split over time by
 * SplitPair, cached in SkinnedCache and applied through UsePair. RestoreHandVisuals undoes the
 * reparenting, hiding and twin, and forces the next HandVisuals call to recompute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeNia.Anim;
using CaldeNia.Sim;
using HarmonyLib;
using IxleVik;
using UnityEngine;
using static StringExtensionMethods;

namespace CaldeNia {
public partial class Controller : MonoBehaviour {
    // Hands, VisEquipment's instances and the trail blades, against the current grip. A
    // two-hand-left grip docks the left item on the right hand, so its blade rides that hand.
    private void HandVisuals(Sim.Player p) {
        // Without the VisEquipment or the retarget nothing is moved, hidden or recomputed.
        if (_vis == null || _retarget == null) return;
        var shown = RightInstance(_vis);
        var left = LeftInstance(_vis);
        var leftDocked = p.Grip == Grip.TwoHandLeft;
        var (thrownRight, thrownLeft) = Combat.ThrownHands(p);

        if (left != null && _retarget.LeftAttach != null && _retarget.RightAttach != null) {
            // SetParent with false keeps the item's local pose, so it sits on the new hand exactly
            // as it sat on the old one; reparenting only on change avoids doing it on every call.
            var dock = leftDocked ? _retarget.RightAttach : _retarget.LeftAttach;
            if (left.transform.parent != dock) left.transform.SetParent(dock, false);
            // The left item shows in one-hand or docked grips, and is hidden while the hand
            // actually holding it has thrown; when docked that hand is the right one, so
            // thrownRight decides.
            Show(left, (p.Grip == Grip.OneHand || leftDocked) && SwapHiding() != SwapKind.NextLeft
                    && !(leftDocked ? thrownRight : thrownLeft));
        }
        if (shown != null) {
            // A docked left item takes the right hand, so the right instance is hidden then.
            Show(shown, !leftDocked && SwapHiding() != SwapKind.NextWeapon && !thrownRight);
        }

        SheatheIdleHand(p);

        // The twin copies whatever instance sits in the right hand, which is the left item when it
        // is docked.
        var twinChanged = TwinBlade(p, leftDocked ? left : shown, thrownLeft);

        bool equipped = false;
        // Axes, ranges and radii are only rebuilt on a change; RestoreHandVisuals forces this by
        // setting _lastGrip to 255.
        if (twinChanged || p.Grip != _lastGrip || shown != _lastRightInstance || left != _lastLeftInstance) {
            equipped = true;
            // Poles are put back at rest and their rest table emptied before the axes are measured
            // again and slid anew.
            RestorePoles();
            _lastGrip = p.Grip;
            _lastRightInstance = shown;
            _lastLeftInstance = left;
            var blade = leftDocked ? Left : Right;
            _bladeRight = BladeAxis(_retarget.RightAttach, blade,
                out _rangeRight, out _radiusRight);
            // ShieldStyle is the shield's own style when Left is a shield, 2 when the left hand is
            // empty, and 0 for any other left item.
            _leftShield = Left != null && Left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            if (_chooser != null) _chooser.ShieldStyle = _leftShield ? ShieldStyle(Left) : Left == null ? 2 : 0;
            // A twin takes over the left attach, so the left side is no longer handled as a
            // shield.
            _leftShield &= _twin == null;
            // ShieldFace fills no range or radius, so for a shield _rangeLeft and _radiusLeft keep
            // their earlier values.
            _bladeLeft = _twin != null ? BladeAxis(_retarget.LeftAttach, null, out _rangeLeft, out _radiusLeft)
                         : leftDocked || Left == null ? Vector3.zero    // one-hand grip: nothing in the left hand
                         : _leftShield ? ShieldFace(_retarget.LeftAttach)
                         : BladeAxis(_retarget.LeftAttach, Left,
                             out _rangeLeft, out _radiusLeft);
            // A pair with no blade axis of its own is split from the skinned surface,
            // memoised by prefab.
            _skinnedBlades = false;
            _pairSplit = null;
            _offsetRight = _offsetLeft = Vector3.zero;
            // A non-unarmed pair whose right axis came out zero is split from its skinned mesh;
            // the result is keyed by drop prefab name, or by shared name when there is no prefab.
            if (Hands.IsPair(Right) && Right.m_shared.m_skillType != Skills.SkillType.Unarmed
                && _bladeRight == Vector3.zero) {
                _pairKey = Right.m_dropPrefab != null ? Right.m_dropPrefab.name : Right.m_shared.m_name;
                _pairSplit = null;
                // A cached split is applied at once; otherwise a PairSplit starts sampling the
                // shown instance in SplitPair.
                if (SkinnedCache.TryGetValue(_pairKey, out var memo)) UsePair(memo);
                else _pairSplit = new PairSplit { Instance = shown };
            }
            // Clearing drops segments left over from the previous equipment.
            _rightBlade.Clear();
            _leftBlade.Clear();
        }

        // Poles slide once per recompute, and never for split pairs, whose offsets come from the
        // split itself.
        if (equipped && !_skinnedBlades) {
            _rangeRight = SlidePole(leftDocked ? left : shown, leftDocked ? Left : Right,
                _retarget.RightAttach, _bladeRight, _rangeRight);
            if (!_leftShield && _bladeLeft != Vector3.zero)
                _rangeLeft = SlidePole(left, Left, _retarget.LeftAttach, _bladeLeft, _rangeLeft);
        }

        _rightBlade.Item = leftDocked ? Left : Right;
        _rightBlade.Instance = leftDocked ? left : shown;

        // The left blade follows only left-hand weapons and torches. Its instance is nulled while
        // docked, so Track sees it as not shown and clears it.
        var leftBladed = Hands.IsLeftWeapon(Left) || Left != null && Left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        _leftBlade.Item = leftBladed ? Left : null;
        _leftBlade.Instance = leftBladed && !leftDocked ? left : null;
    }

    // A copy of the held blade on the left hand for weapons of the twin category, without
    // colliders or trails; returns whether the twin was created or dropped.
    private bool TwinBlade(Sim.Player p, GameObject knife, bool thrownLeft) {
        // The twin is wanted only in a two-hand grip, with a right-hand instance and left attach
        // present, no pair in the right hand, and weapon category 53.
        var wanted = p.Grip != Grip.OneHand && knife != null && _retarget.LeftAttach != null
            && !Hands.IsPair(Right) && ErData.Weapons[p.Moveset().Weapon].Category == 53;
        var changed = false;
        // A twin of a different instance, or one no longer wanted, is dropped before any new one
        // is made.
        if (_twin != null && (!wanted || _twinOf != knife)) {
            DropTwin();
            changed = true;
        }
        if (wanted && _twin == null) {
            _twinOf = knife;
            _twin = Instantiate(knife, _retarget.LeftAttach, false);
            // Colliders and trails are removed so the copy neither collides nor draws trails of
            // its own.
            foreach (var c in _twin.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var t in _twin.GetComponentsInChildren<MeleeWeaponTrail>(true)) Destroy(t);
            changed = true;
        }
        if (_twin != null) {
            // The twin hides when the left hand has thrown, or when the swap hiding targets the
            // hand holding the original: NextLeft in the two-hand-left grip, NextWeapon otherwise.
            var visible = !thrownLeft
                && SwapHiding() != (p.Grip == Grip.TwoHandLeft ? SwapKind.NextLeft : SwapKind.NextWeapon);
            foreach (var r in _twin.GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
        }
        // A true result makes HandVisuals rebuild the blade axes.
        return changed;
    }

    private void DropTwin() {
        if (_twin != null) {
            // Destroy only takes effect at the end of the frame, so detaching first keeps the twin
            // out of the left attach's children for the rest of this frame.
            _twin.transform.SetParent(null, false);
            Destroy(_twin);
        }
        _twin = null;
        _twinOf = null;
    }

    // Sheathes the item the two-hand grip leaves idle on the back.
    private void SheatheIdleHand(Sim.Player p) {
        // Two-hand-right leaves Left idle and two-hand-left leaves Right idle; the one-hand grip
        // leaves nothing to sheathe.
        var item = p.Grip == Grip.TwoHandRight ? Left : p.Grip == Grip.TwoHandLeft ? Right : null;
        if (Hands.IsPair(Right)) item = null;
        // Same item, already hung or nothing to hang: only the grip is noted. A wanted item that
        // failed to attach is tried again on each call.
        if (item == _sheathed && (_sheathedBack != null || item == null)) {
            _sheathGrip = p.Grip;
            return;
        }
        // A grip change while both equipped items stay as they were counts as drawing or sheathing
        // rather than equipping.
        var pickup = _sheathGrip != p.Grip
            && Right == _lastRight && Left == _lastLeft;

        if (_sheathedBack != null) {
            UnityEngine.Object.Destroy(_sheathedBack);
            _sheathedBack = null;
        }
        // With nothing to sheathe, the previously sheathed item is the one coming into the hand,
        // so it gets the equip effect.
        var previous = item ?? _sheathed;
        _sheathed = item;
        _sheathGrip = p.Grip;
        if (item != null && item.m_dropPrefab != null && AttachBackItem != null) {
            // The back item is made through AttachBackItem from the prefab name's stable hash, the
            // variant, whether it is the right item, and the quality.
            _sheathedBack = AttachBackItem.Invoke(_vis, new object[] { item.m_dropPrefab.name.GetStableHashCode(), item.m_variant, item == Right, item.m_quality }) as GameObject;
        }
        _sheathMirrored = false;
        // A sheathed left hand weapon is turned outward, and its mirrored pose is stored so
        // CrossSheathed can re-hang it each call.
        if (_sheathedBack != null && item == Left && Hands.IsHandWeapon(Left)) {
            FaceOut(_sheathedBack.transform);
            _sheathMirrored = Mirrored(_sheathedBack.transform, out _sheathBone, out _sheathLocal);
        }

        // The equip effect is skipped for remote characters.
        if (pickup && previous != null && !Remote) {
            TriggerEquipEffect?.Invoke(_vp, new object[] { previous });
        }
    }

    // Hangs the left back item mirrored across the body from the right one when both share a parent.
    private void CrossSheathed() {
        // The stored mirrored pose is reapplied on every call because the bone it hangs from
        // moves.
        if (_sheathMirrored && _sheathedBack != null) Hang(_sheathedBack.transform, _sheathBone, _sheathLocal);

        var ra = _vis != null ? RightBack(_vis) : null;
        var la = _vis != null ? LeftBack(_vis) : null;
        // Both back items must hang under one parent; otherwise the cache is cleared so it is
        // rebuilt when they do.
        if (ra == null || la == null || ra.transform.parent != la.transform.parent) {
            _crossRight = null;
            return;
        }
        var r = ra.transform;
        // The mirrored pose is recomputed only when either back transform is a new object.
        if (r != _crossRight || la.transform != _crossLeft) {
            // FaceOut runs once per right back transform.
            if (r != _facedRight) {
                FaceOut(r);
                _facedRight = r;
            }
            // Without a skinned ancestor nothing is cached, so the next call tries again and the
            // left item is not hung.
            if (!Mirrored(r, out _crossBone, out _crossLocal)) return;
            _crossRight = r;
            _crossLeft = la.transform;
        }
        Hang(la.transform, _crossBone, _crossLocal);
    }

    private static void Hang(Transform item, Transform bone, Matrix4x4 local) {
        // The bone's world matrix times the stored local gives the world pose; column 3 holds the
        // position.
        var m = bone.localToWorldMatrix * local;
        item.SetPositionAndRotation(m.GetColumn(3), m.rotation);
    }

    // The skinned bone a carrier hangs under and its transform relative to that bone,
    // reflected across the body's X axis.
    private bool Mirrored(Transform from, out Transform bone, out Matrix4x4 local) {
        local = Matrix4x4.identity;
        if ((bone = SkinnedAncestor(from, out var bind)) == null) return false;
        var mirror = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
        // bind places the bone at its bind pose in this object's space, so drawn is the item's
        // pose at bind time, independent of the current animation.
        var drawn = bind * bone.worldToLocalMatrix * from.localToWorldMatrix;
        // Conjugating by the X reflection mirrors position and rotation while keeping the
        // determinant, so the copy is not turned inside out; e.g. x = 0.2 becomes -0.2.
        // bind.inverse brings the result back relative to the bone.
        local = bind.inverse * (mirror * drawn * mirror);
        return true;
    }

    // Turns the item half a turn about its largest part's longest axis when its bulk points
    // toward the body.
    private void FaceOut(Transform item) {
        // The largest mesh is chosen by its world-scaled bounds diagonal.
        var head = item.GetComponentsInChildren<MeshFilter>().Where(m => m.sharedMesh != null)
            .OrderByDescending(m => m.transform.TransformVector(m.sharedMesh.bounds.size).magnitude)
            .FirstOrDefault();
        if (head == null) return;

        var s = head.sharedMesh.bounds.size;
        // Its longest local axis wins, with ties going to x, then y.
        var axis = s.x >= s.y && s.x >= s.z ? Vector3.right : s.y >= s.z ? Vector3.up : Vector3.forward;
        var along = item.InverseTransformDirection(head.transform.TransformDirection(axis)).normalized;

        // All mesh corners are gathered into one box in the item's own space.
        var bounds = new Bounds();
        var has = false;
        foreach (var m in item.GetComponentsInChildren<MeshFilter>()) {
            if (m.sharedMesh == null) continue;
            foreach (var c in Corners(m.sharedMesh.bounds)) {
                var v = item.InverseTransformPoint(m.transform.TransformPoint(c));
                if (has) bounds.Encapsulate(v); else { bounds = new Bounds(v, Vector3.zero); has = true; }
            }
        }
        var centre = bounds.center;
        // lateral is the part of the bulk's centre off the long axis, i.e. which way the bulk
        // sticks out.
        var lateral = centre - along * Vector3.Dot(centre, along);
        // Bulk under 0.03 world units off the axis has no side to flip toward.
        if (item.TransformVector(lateral).magnitude < 0.03f) return;

        var on = base.transform.InverseTransformPoint(item.TransformPoint(centre)).x;
        var toward = base.transform.InverseTransformDirection(item.TransformDirection(lateral)).x;
        // on is which side of the body the bulk sits and toward is which way it sticks out;
        // opposite signs mean it points inward. E.g. on = 0.15 and toward = -0.1 gives a half
        // turn, making toward positive.
        if (on * toward < 0f) item.localRotation *= Quaternion.AngleAxis(180f, along);
    }

    // The nearest ancestor that is a bone of the body mesh, with its bind pose in this
    // object's local space.
    private Transform SkinnedAncestor(Transform t, out Matrix4x4 bind) {
        bind = Matrix4x4.identity;
        var body = _vis != null ? _vis.m_bodyModel : null;
        if (body == null) return null;
        // The search starts at the parent and takes the first ancestor that is a body bone with a
        // bind pose.
        for (var b = t.parent; b != null; b = b.parent) {
            var i = Array.IndexOf(body.bones, b);
            if (i >= 0 && i < body.sharedMesh.bindposes.Length) {
                // bindposes[i].inverse maps bone space to mesh space; the body's world matrix and
                // this object's inverse then express that bind pose in this object's space.
                bind = base.transform.worldToLocalMatrix * body.transform.localToWorldMatrix * body.sharedMesh.bindposes[i].inverse;
                return b;
            }
        }
        return null;
    }

    private void RestoreHandVisuals() {
        // The back item is removed even when the VisEquipment or retarget is gone.
        if (_sheathedBack != null) {
            UnityEngine.Object.Destroy(_sheathedBack);
            _sheathedBack = null;
        }
        _sheathed = null;

        if (_vis == null || _retarget == null) return;
        DropTwin();
        var shown = RightInstance(_vis);
        var left = LeftInstance(_vis);

        if (left != null && _retarget.LeftAttach != null) {
            left.transform.SetParent(_retarget.LeftAttach, false);
            left.SetActive(true);
        }
        shown?.SetActive(true);
        // A copy is walked because Show removes entries from _hidden.
        foreach (var h in _hidden.ToList()) Show(h, true);
        _hidden.Clear();
        // Unless some grip has the value 255, the next HandVisuals sees a grip change and rebuilds
        // everything.
        _lastGrip = (Grip)255;
    }

    private void TrackBlades() {
        if (_retarget == null) return;
        // Splitting first lets a split that finishes this frame be tracked at once.
        SplitPair();
        // A pair not yet split tracks both fists instead.
        var skinned = Hands.IsPair(Right) && !_skinnedBlades;
        var blade = Sim.Grip == Grip.TwoHandLeft ? Left : Right;
        if (blade == null || skinned) {
            TrackFist(_rightBlade, "RightHand", "RightHandMiddle1");
        } else {
            Track(_rightBlade, _retarget.RightAttach, _bladeRight, _rangeRight, _offsetRight);
            _rightBlade.Radius = _radiusRight;
        }
        // The right segment uses the right attach and the left one the left attach, each with its
        // own offset.
        if (_skinnedBlades) {
            // Both blades are this one instance's skin, the left one tracked on the left attach.
            _leftBlade.Item = Right;
            _leftBlade.Instance = _rightBlade.Instance;
            Track(_leftBlade, _retarget.LeftAttach, _bladeLeft, _rangeLeft, _offsetLeft);
            _leftBlade.Radius = _radiusLeft;
        } else if (skinned || (Sim.Grip == Grip.OneHand ? Left == null : blade == null)) {
            _leftBlade.Item = skinned ? Right : null;
            if (!skinned) _leftBlade.Instance = null;
            TrackFist(_leftBlade, "LeftHand", "LeftHandMiddle1");
        } else if (Sim.Grip != Grip.OneHand) {
            _leftBlade.Clear();
        } else {
            // Track clears this segment itself when the left instance is null or hidden.
            Track(_leftBlade, _retarget.LeftAttach, _bladeLeft, _rangeLeft);
            _leftBlade.Radius = _radiusLeft;
        }

        if (PovCompat.Active && !Remote) {
            // Heavy comes from the air attack state when there is one; otherwise from whether the
            // current act is an attack of a heavy kind.
            var heavy = Sim.AirAttackState?.Heavy
                ?? (Sim.State == StateKind.Act && Sim.Act.Id.IsAttack && HeavyMove(Sim.Act.Id.Kind));
            PovCompat.ScaleBlade(_vp, _rightBlade, _rightBlade.Item ?? blade, heavy);
            PovCompat.ScaleBlade(_vp, _leftBlade, _leftBlade.Item, heavy);
        }
    }

    // A bare fist: from the wrist's parent out past the knuckle.
    private void TrackFist(Combat.Blade blade, string wrist, string knuckle) {
        // Missing bones clear the segment instead of leaving it where it was.
        var w = _retarget.Bones.Find(t => t.name == wrist);
        var k = _retarget.Bones.Find(t => t.name == knuckle);
        if (w == null || k == null) {
            blade.Clear();
            return;
        }
        var dir = (k.position - w.position).normalized;
        // The segment starts at the wrist's parent, or at the wrist when it has none, and ends
        // FIST_REACH beyond the knuckle along the wrist-to-knuckle direction.
        var root = w.parent != null ? w.parent.position : w.position;
        blade.Move(root, k.position + dir * FIST_REACH);
        blade.Radius = 0f;
    }

    private void Track(Combat.Blade blade, Transform attach, Vector3 axis, Vector2 range, Vector3 offset = default(Vector3)) {
        // A missing attach, a zero axis or a hidden instance each clear the segment.
        if (attach == null || axis == Vector3.zero || !Shown(blade.Instance)) {
            blade.Clear();
            return;
        }
        // Both ends are in attach space; e.g. axis (0,0,1), range (0.1,0.9) and no offset give
        // points 0.1 and 0.9 along the attach's z.
        blade.Move(attach.TransformPoint(offset + axis * range.x), attach.TransformPoint(offset + axis * range.y));
    }

    // Splits a pair's skinned mesh into its two blades by how its vertices move relative to
    // either hand's attach, sampled every 0.1 s.
    private void SplitPair() {
        var sp = _pairSplit;
        // Sampling runs at most every 0.1 s.
        if (sp == null || Time.time < sp.Next) return;
        sp.Next = Time.time + 0.1f;
        // A destroyed instance ends the split without caching anything.
        if (sp.Instance == null) { _pairSplit = null; return; }

        var ra = _retarget.RightAttach;
        var la = _retarget.LeftAttach;
        var verts = BakeSkinned(sp.Instance);
        // The first sample, or a change in vertex count, records rest positions in each attach's
        // space, resets the drift and waits for the next sample.
        if (sp.R0 == null || sp.R0.Length != verts.Count) {
            sp.R0 = verts.Select(v => ra.InverseTransformPoint(v)).ToArray();
            sp.L0 = verts.Select(v => la.InverseTransformPoint(v)).ToArray();
            sp.DriftR = new float[verts.Count];
            sp.DriftL = new float[verts.Count];
            return;
        }
        int carried = 0;
        for (int i = 0; i < verts.Count; i++) {
            // A vertex's drift is the largest distance it has moved from its rest point relative
            // to each hand. A vertex carried by the right hand keeps a small DriftR and a growing
            // DriftL.
            sp.DriftR[i] = Mathf.Max(sp.DriftR[i], (ra.InverseTransformPoint(verts[i]) - sp.R0[i]).magnitude);
            sp.DriftL[i] = Mathf.Max(sp.DriftL[i], (la.InverseTransformPoint(verts[i]) - sp.L0[i]).magnitude);
            if (Mathf.Abs(sp.DriftR[i] - sp.DriftL[i]) > 0.05f) carried++;
        }
        // At least 90% of vertices must be told apart by over 0.05 before splitting; e.g. 900 of
        // 1000.
        if (carried < verts.Count * 0.9f) return;
        var rightVerts = new List<Vector3>();   // vertices that stay with the right attach
        var leftVerts = new List<Vector3>();  // vertices that stay with the left attach
        for (int i = 0; i < verts.Count; i++) {
            // Vertices stored in their rest positions in the owning attach's space, as FitBlade
            // receives them; those still undecided are left out.
            if (sp.DriftL[i] - sp.DriftR[i] > 0.05f) rightVerts.Add(sp.R0[i]);
            else if (sp.DriftR[i] - sp.DriftL[i] > 0.05f) leftVerts.Add(sp.L0[i]);
        }
        var pair = default(SkinnedPair);
        pair.AxisRight = FitBlade(rightVerts, out pair.OffsetRight, out pair.RangeRight, out pair.RadiusRight);
        pair.AxisLeft = FitBlade(leftVerts, out pair.OffsetLeft, out pair.RangeLeft, out pair.RadiusLeft);
        Plugin.Trace("blade: " + _pairKey + " split by motion: right " + rightVerts.Count
            + " vertices, reach " + pair.RangeRight.y.ToString("0.00")
            + " m, radius " + pair.RadiusRight.ToString("0.000") + " m; left " + leftVerts.Count
            + ", reach " + pair.RangeLeft.y.ToString("0.00") + " m, radius "
            + pair.RadiusLeft.ToString("0.000") + " m");
        // The split is cached by _pairKey, sampling stops and the result is applied.
        SkinnedCache[_pairKey] = pair;
        _pairSplit = null;
        UsePair(pair);
    }

    private void UsePair(SkinnedPair pair) {
        _bladeRight = pair.AxisRight;
        _offsetRight = pair.OffsetRight;
        _offsetLeft = pair.OffsetLeft;
        _rangeRight = pair.RangeRight;
        _radiusRight = pair.RadiusRight;
        _bladeLeft = pair.AxisLeft;
        _rangeLeft = pair.RangeLeft;
        _radiusLeft = pair.RadiusLeft;
        // Only when both axes were found are the blades treated as split; otherwise TrackBlades
        // keeps tracking fists.
        _skinnedBlades = _bladeRight != Vector3.zero && _bladeLeft != Vector3.zero;
        _rightBlade.Clear();
        _leftBlade.Clear();
    }

    // Hides or shows a carrier by its renderers. Hiding switches off its lights — through
    // their LightLod where one is enabled — and remembers what to switch back on.
    private void Show(GameObject item, bool show) {
        // Nothing happens when the item is already in the requested state, so hiding twice cannot
        // overwrite the remembered lights.
        if (item == null || show != _hidden.Contains(item)) return;
        if (show) _hidden.Remove(item);
        else _hidden.Add(item);
        foreach (var r in item.GetComponentsInChildren<Renderer>(true)) r.enabled = show;
        if (!show) {
            var suppressed = new List<Behaviour>();
            foreach (var l in item.GetComponentsInChildren<Light>(true)) {
                var lod = l.GetComponent<LightLod>();
                // An enabled LightLod is switched off and remembered in place of its light. A
                // light with a disabled LightLod, or one already off, is not remembered and stays
                // off when shown again.
                if (lod != null && lod.enabled) {
                    lod.enabled = false;
                    suppressed.Add(lod);
                } else if (l.enabled && lod == null) {
                    suppressed.Add(l);
                }
                l.enabled = false;
            }
            _hiddenLights[item] = suppressed.ToArray();
        } else if (_hiddenLights.TryGetValue(item, out var lights)) {
            _hiddenLights.Remove(item);
            // Remembered behaviours destroyed in the meantime are skipped.
            foreach (var l in lights.Where(b => b != null)) l.enabled = true;
        }
    }

    /// <summary>
    /// Active in the hierarchy and not hidden by Show.
    /// </summary>
    private bool Shown(GameObject item) => item != null && item.activeInHierarchy && !_hidden.Contains(item);

    // Slides the visible pole along its blade axis so its tip lands on the moveset's tip
    // length; returns the range moved by the same amount.
    private Vector2 SlidePole(GameObject instance, ItemDrop.ItemData item, Transform attach,
            Vector3 axis, Vector2 range) {
        if (instance == null || item == null || axis == Vector3.zero) return range;
        var key = MovesetClass(item);
        // Items with no moveset class or no PoleTip entry keep their range unchanged.
        if (key == null || !PoleTip.TryGetValue(key, out var wanted)) return range;
        // E.g. range (0.2, 1.5) and a wanted tip of 1.8 give a slide of 0.3 and a range of (0.5,
        // 1.8).
        var slide = wanted - range.y;
        // The rest position is kept from the first slide, so later slides start from rest instead
        // of adding up.
        if (!_poleRest.ContainsKey(instance)) _poleRest[instance] = instance.transform.localPosition;
        // The attach-space axis is carried into the parent's space, since localPosition is
        // measured there.
        var axisInParent = instance.transform.parent.InverseTransformVector(attach.TransformVector(axis));
        instance.transform.localPosition = _poleRest[instance] + axisInParent.normalized * slide;
        Plugin.Trace("pole: " + item.m_shared.m_name + " slid " + slide.ToString("+0.00;-0.00")
            + " m (tip " + range.y.ToString("0.00") + " → " + wanted.ToString("0.00") + ")");
        return range + Vector2.one * slide;
    }

    private void RestorePoles() {
        foreach (var kv in _poleRest) {
            // Instances destroyed since they were slid are skipped.
            if (kv.Key != null) kv.Key.transform.localPosition = kv.Value;
        }
        _poleRest.Clear();
    }

    // The shield's face: the thinnest axis of its meshes' bounds, signed toward their centre.
    private static Vector3 ShieldFace(Transform attach) {
        if (attach == null) return Vector3.zero;
        var bounds = new Bounds();
        var has = false;
        foreach (var m in attach.GetComponentsInChildren<MeshFilter>()) {
            if (m.sharedMesh == null) continue;
            foreach (var corner in Corners(m.sharedMesh.bounds)) {
                var v = attach.InverseTransformPoint(m.transform.TransformPoint(corner));
                if (!has) { bounds = new Bounds(v, Vector3.zero); has = true; } else bounds.Encapsulate(v);
            }
        }
        if (!has) return Vector3.zero;
        var s = bounds.size;
        var c = bounds.center;
        // The thinnest side gives the face, ties going to x then y, signed by the centre's side;
        // e.g. size (0.6, 0.05, 0.7) with centre y -0.1 gives down.
        var face = s.x <= s.y && s.x <= s.z ? Vector3.right * Sign(c.x) : s.y <= s.z ? Vector3.up * Sign(c.y) : Vector3.forward * Sign(c.z);
        Plugin.Trace("shield: bounds " + bounds.center.ToString("F2") + " size " + bounds.size.ToString("F2") + " → face " + face);
        return face;
    }

    /// <summary>
    /// Zero counts as positive, so a centred shield faces along the positive axis.
    /// </summary>
    private static float Sign(float v) => v < 0f ? -1f : 1f;
}
}
