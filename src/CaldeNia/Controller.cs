/*
 * Runs one player's combat simulation on its body, replicates its pose state and re-poses the arms
 * and spine with bow clips while a bow is drawn. One component sits on each Player, found or added
 * through For and registered in All for its lifetime. Each frame WriteBow advances the bow machine
 * once: TickBow reads the animator's draw flag, steps through draw, hold and loose clips, and
 * eases a blend weight. Then it samples the chosen clip, retargets it and blends it over the
 * bones. The preset methods multiply damage, stagger and stamina by percentage settings, and
 * Publish writes changed pose state to the owner's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MagicaCloth2;
using RuneheimCore;
using UnityEngine;
using CaldeNia.Anim;
using SimInput = CaldeNia.Sim.Input;
using Sg = CaldeNia.Sim.Grip;

namespace CaldeNia;

/// <summary>One player, one simulation: drives the body's animation from it and lays the bow
/// aiming pose over the vanilla one.</summary>
public partial class Controller : MonoBehaviour
{
    /// <summary>
    /// Cleared in OnDestroy when it still points at the destroyed component, so it never outlives
    /// its body.
    /// </summary>
    public static Controller Local;
    /// <summary>
    /// The shared clip library; TickBow turns the bow overlay off while this is null.
    /// </summary>
    public static CaldeNia.Anim.Clips Clips;

    public bool BlockingNow;
    public Character LockTarget;
    /// <summary>
    /// Ai is true whenever this is set, and that switches off the bow overlay and the PoV input
    /// handling.
    /// </summary>
    public IFighterBrain Brain;

    /// <summary>
    /// Set in Awake from this object's Player; HeldBow, TickBow and the input code all read through
    /// it.
    /// </summary>
    private Player _vp;
    private Rigidbody _body;
    private Animator _animator;
    /// <summary>
    /// HeldBow reads a remote body's left-hand item hash from this, since the local player's
    /// current weapon is only known for the owner.
    /// </summary>
    private VisEquipment _vis;
    private Steps _steps;
    private CaldeNia.Anim.Chooser _chooser;
    /// <summary>
    /// Built lazily by BuildPose when BowRig finds it missing; the bow overlay solves and poses
    /// through its bones.
    /// </summary>
    private CaldeNia.Anim.Retarget _retarget;
    private CaldeNia.Anim.PoseOutput _pose;
    private Quaternion[] _local;
    private float _acc;
    private float _weight;
    private ItemDrop.ItemData _lastRight, _lastLeft;
    private Sg _lastGrip;
    private GameObject _lastRightInstance, _lastLeftInstance;
    private Vector3 _bladeRight, _bladeLeft;
    private Vector2 _rangeRight, _rangeLeft;
    private Vector3 _offsetRight, _offsetLeft;
    private float _radiusRight, _radiusLeft;
    private float _clock;
    private bool _recenter;
    private float _bodyY;
    private float _stepEase;
    private float _rootY;
    private Vector3 _rootAt;
    private float _grip;
    private bool _counterSounded;
    private Vector3 _tickFrom, _tickTo;
    private Vector3 _expected;
    private float _yawFrom, _yawTo;
    private Vector3 _carry;
    private PlayerController _pc;
    private static bool padBusyMissing;
    private bool _povDodging;
    /// <summary>
    /// Set when a heavy press on the ground was turned into a jump; _leapAt is the Time.time of
    /// that press, and the heavy is replayed once airborne.
    /// </summary>
    private bool _leapQueued;
    private float _leapAt;
    /// <summary>
    /// The crouch state last handed to the PoV mod, so SetCrouchM is only invoked when
    /// Sim.Crouching changes.
    /// </summary>
    private bool _povCrouch;
    /// <summary>
    /// Set when the PoV mod took a dodge press, so the held and released parts of that same press
    /// are swallowed until the button is up.
    /// </summary>
    private bool _povDodgeTaken;
    private bool _povAir;

    // --- bow aiming: while drawing, the arms and the spine follow a bow clip over the vanilla
    // pose; crouching picks the crouch variant of a clip where there is one.
    private const int BOW_START = 36010, BOW_START_AGAIN = 36011, BOW_HOLD = 36020, BOW_LOOSE = 36000;
    /// <summary>
    /// Added to a clip id for its crouching variant, e.g. the hold 36020 becomes 36520; BowClip
    /// falls back to the plain id when that clip is absent.
    /// </summary>
    private const int BOW_CROUCH = 500;                    // + 500 for crouching
    /// <summary>
    /// TickBow moves the weight by dt / BOW_IN rising and dt / BOW_OUT falling, so a full 0 to 1
    /// fade takes 0.12 s and 1 to 0 takes 0.25 s.
    /// </summary>
    private const float BOW_IN = 0.12f, BOW_OUT = 0.25f;   // seconds in / out
    /// <summary>
    /// Resolved once on first use and then reused for every read of the private field.
    /// </summary>
    private static HarmonyLib.AccessTools.FieldRef<VisEquipment, int> _visLeftItem;
    /// <summary>
    /// Set when resolving the field threw, so the lookup is neither retried nor reported again;
    /// VisLeftHash then always returns 0.
    /// </summary>
    private static bool _visLeftItemFailed;

    /// <summary>The left-hand item's hash as the VisEquipment holds it; 0 if it can't be read.</summary>
    private static int VisLeftHash(VisEquipment vis)
    {
        if (_visLeftItem == null && !_visLeftItemFailed)
        {
            try { _visLeftItem = RhSafe.FieldRef<VisEquipment, int>("m_leftItem"); }
            catch (Exception ex) { _visLeftItemFailed = true; Plugin.Report($"bow pose: no VisEquipment.m_leftItem: {ex.Message}"); }
        }
        // HeldBow treats 0 as no item and skips the ObjectDB lookup.
        return _visLeftItem == null ? 0 : _visLeftItem(vis);
    }

    private BowPhase _bowPhase = BowPhase.None;
    /// <summary>
    /// _bowAgain marks a draw begun straight out of a loose, which picks BOW_START_AGAIN;
    /// _bowWasDrawing is last frame's draw flag, used to catch the frame the draw ends.
    /// </summary>
    private bool _bowAgain, _bowWasDrawing;
    /// <summary>
    /// _bowT is seconds into the current clip; _bowW is the overlay's blend weight, 0 to 1.
    /// </summary>
    private float _bowT, _bowW;
    private CaldeNia.Anim.Clip _bowClip;
    /// <summary>
    /// Passed to Clips.Sample: the hold clip loops, the start and loose clips do not.
    /// </summary>
    private bool _bowLooped;
    /// <summary>
    /// Sample buffer sized to the clip library's bones and seeded from its rest pose in BowRig.
    /// </summary>
    private CaldeNia.Anim.ErPose _bowEr;
    /// <summary>
    /// Local rotations written by the retarget solve, indexed like _retarget.Bones.
    /// </summary>
    private Quaternion[] _bowLocal;
    /// <summary>
    /// Indices into _retarget.Bones of the hand and upper-body bones the overlay rotates.
    /// </summary>
    private int[] _bowUpper;
    /// <summary>
    /// Entry point for the overlay; any exception drops the phase to none and the weight to zero,
    /// so a failed frame leaves no half-applied blend behind.
    /// </summary>
    private void WriteBow()
    {
        // A second call in the same frame would add dt to _bowT twice and lay the pose over itself
        // again.
        if (_bowFrame == Time.frameCount) return;         // once per frame
        _bowFrame = Time.frameCount;
        try { TickBow(Time.deltaTime); }
        catch (Exception ex) { _bowPhase = BowPhase.None; _bowW = 0; Plugin.Report($"bow pose failed: {ex}"); }
    }

    private ItemDrop.ItemData HeldBow()
    {
        // The owner asks the Player for its current weapon; a remote body looks the prefab up in
        // ObjectDB from the hash its VisEquipment shows in the left hand.
        var held = Remote ? null : _vp.GetCurrentWeapon();
        if (held == null && Remote && _vis != null && ObjectDB.instance != null)
        {
            int weaponHash = VisLeftHash(_vis);
            var prefab = weaponHash == 0 ? null : ObjectDB.instance.GetItemPrefab(weaponHash);
            held = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        }
        // Only a bow-skill item whose attack uses a bow draw counts; anything else gives null,
        // which TickBow treats as no bow.
        return held != null && held.m_shared.m_skillType == Skills.SkillType.Bows && held.m_shared.m_attack.m_bowDraw ? held : null;
    }

    /// <summary>
    /// The item named "$item_bow" reads its clips from category 51, every other bow from 44.
    /// </summary>
    private static int BowCategory(ItemDrop.ItemData bow) => bow.m_shared.m_name == "$item_bow" ? 51 : 44;

    /// <summary>The crouching clip when crouching and there is one, else the standing one.</summary>
    private CaldeNia.Anim.Clip BowClip(int category, int id, bool crouch) =>
        Clips.Get(CaldeNia.Anim.Chooser.ClipName(category, (uint)(crouch ? id + BOW_CROUCH : id)))
            ?? Clips.Get(CaldeNia.Anim.Chooser.ClipName(category, (uint)id));

    /// <summary>The machine the aim overlay follows: draw, hold while the bow stays drawn, then
    /// the loose once the draw ends, unless something cut it short.</summary>
    private void TickBow(float dt)
    {
        // Besides switching off, _bowWasDrawing is cleared so that turning the overlay back on
        // cannot be read as a release and play a loose.
        if (Active || Ai || Clips == null || _vp == null || _animator == null || !Settings.Enabled.Value || !Settings.BowAnimations.Value)
        {
            _bowPhase = BowPhase.None;
            _bowW = 0f;
            _bowWasDrawing = false;
            return;
        }
        var bow = HeldBow();
        string state = bow?.m_shared.m_attack.m_drawAnimationState;
        // The attack names an animator bool for its draw; an empty name or no bow reads as not
        // drawing.
        bool drawing = !string.IsNullOrEmpty(state) && _animator.GetBool(state);
        // With no bow, category 44 is still used so the loose and its fade can pick their clips.
        int category = bow != null ? BowCategory(bow) : 44;

        // Read every frame, so a crouch mid-draw switches to the crouch variant of the same clip
        // at the same time.
        bool crouch = _animator.GetBool("crouching");
        if (drawing)
        {
            // A new draw starts from rest or straight out of a loose; coming from the loose marks
            // the second start clip.
            if (_bowPhase == BowPhase.None || _bowPhase == BowPhase.Fire)
            {
                _bowAgain = _bowPhase == BowPhase.Fire;
                _bowPhase = BowPhase.Draw;
                _bowT = 0f;
            }
            if (_bowPhase == BowPhase.Draw)
            {
                var startClip = BowClip(category, _bowAgain ? BOW_START_AGAIN : BOW_START, crouch);
                // Clip length in seconds at 30 fps over the frame gaps, e.g. 31 frames gives (31 -
                // 1) / 30 = 1 s.
                float startLen = startClip != null ? (startClip.Frames - 1) / 30f : 0f;
                // The owner follows the body's own draw progress, never going back; a remote
                // body runs on the clock.
                _bowT = Remote ? _bowT + dt
                               : Mathf.Max(_bowT, _vp.GetAttackDrawPercentage() * startLen);
                _bowClip = startClip;
                _bowLooped = false;
                // With no start clip, or once its end is reached, the machine moves to hold with
                // the clock restarted.
                if (startClip == null || _bowT >= startLen)
                {
                    _bowPhase = BowPhase.Hold;
                    _bowT = 0f;
                }
            }
            if (_bowPhase == BowPhase.Hold)
            {
                _bowT += dt;                              // the hold clip keeps looping
                _bowClip = BowClip(category, BOW_HOLD, crouch);
                _bowLooped = true;
            }
        }
        else if (_bowWasDrawing)
        {
            // the draw ended: loose, unless something cut it short
            bool interrupted = bow == null || _vp.InDodge() || _vp.IsStaggering() || _vp.IsBlocking() || _vp.IsDead();
            // A loose only plays after a clean release; a dodge, stagger, block, death or a lost
            // bow ends the overlay at once.
            _bowPhase = interrupted ? BowPhase.None : BowPhase.Fire;
            _bowT = 0f;
        }
        else if (_bowPhase == BowPhase.Fire)
            _bowT += dt;
        // Stored after the branches so the next frame can see the falling edge of the draw flag.
        _bowWasDrawing = drawing;

        // The weight the blend eases toward: 1 through draw and hold, 1 in the loose until its
        // last BOW_OUT seconds, otherwise 0.
        float target = 0f;
        if (_bowPhase == BowPhase.Fire)
        {
            _bowClip = BowClip(category, BOW_LOOSE, crouch);
            _bowLooped = false;
            float len = _bowClip != null ? (_bowClip.Frames - 1) / 30f : 0f;
            // The loose also ends on a dodge or stagger mid-clip or if the bow is gone; with the
            // phase at none, target stays 0 and the weight fades out.
            if (_bowClip == null || _bowT >= len || _vp.InDodge() || _vp.IsStaggering() || bow == null) _bowPhase = BowPhase.None;
            else target = _bowT < len - BOW_OUT ? 1f : 0f;
        }
        else if (_bowPhase != BowPhase.None) target = 1f;

        // At 60 fps a rise steps by (1/60) / 0.12 ≈ 0.139 per frame, reaching full weight in about
        // 7 frames.
        _bowW = Mathf.MoveTowards(_bowW, target, dt / (target > _bowW ? BOW_IN : BOW_OUT));
        // No sampling or posing at zero weight; BowRig also builds the rig on first use and
        // refuses when there is no "Spine" bone.
        if (_bowW <= 0f || _bowClip == null || !BowRig()) return;

        // The clip is sampled in frames: seconds times 30.
        Clips.Sample(_bowClip, _bowT * 30f, _bowLooped, _bowEr);
        _retarget.Solve(_bowEr, _bowLocal, out _);        // nose world position is not needed for the bow
        var bones = _retarget.Bones;

        // the spine takes the clip's model-space rotation
        {
            // The spine is set in world space: the body's rotation times the clip's model-space
            // rotation, then blended from the current pose by the weight.
            var sp = bones[_bowSpine];
            sp.rotation = Quaternion.Slerp(sp.rotation, transform.rotation * _retarget.ModelOf(sp), _bowW);
        }

        // the arms and hands follow the clip
        foreach (int i in _bowUpper)
            if (i != _bowSpine && bones[i] != null) bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, _bowLocal[i], _bowW);

        // and the spine chain leans with the look pitch
        float pitch = -Mathf.Clamp(Mathf.Asin(Mathf.Clamp(_vp.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg, -70f, 70f);
        // The look pitch in degrees, clamped to ±70 and negated, is split into thirds across the
        // three spine bones; e.g. looking 30° up gives -10° on each at full weight.
        var overArc = Quaternion.AngleAxis(pitch * _bowW / 3f, transform.right);
        // An index below zero, a bone that was not found, is skipped.
        foreach (int i in new[] { _bowSpine, _bowSpine1, _bowSpine2 })
            if (i >= 0 && bones[i] != null) bones[i].rotation = overArc * bones[i].rotation;
    }

    /// <summary>Builds the bow rig once from the retarget's bones; false if there is none to pose.</summary>
    private bool BowRig()
    {
        // BuildPose is tried first so the overlay can work before the body's own posing has built
        // the retarget.
        if (_retarget == null) BuildPose();
        if (_retarget == null) return false;
        if (_bowUpper == null)     // one-time: which bones move, which are the spine
        {
            var b = _retarget.Bones;
            var upper = new List<int>();
            for (int i = 0; i < b.Count; i++)
            {
                // A null bone gets an empty name, which matches none of the tests below.
                string n = b[i] != null ? b[i].name : "";
                // Anything whose name starts with LeftHand or RightHand is caught by prefix,
                // including bones below the hands that share it.
                if (n.StartsWith("LeftHand") || n.StartsWith("RightHand") || Array.IndexOf(BowUpperBones, n) >= 0) upper.Add(i);
                if (n == "Spine") _bowSpine = i;
                if (n == "Spine1") _bowSpine1 = i;
                if (n == "Spine2") _bowSpine2 = i;
            }
            _bowUpper = upper.ToArray();
            // Seeded from the rest pose; Sample writes into this buffer on each frame.
            _bowEr = new CaldeNia.Anim.ErPose(Clips.Bones.Length);
            _bowEr.CopyFrom(Clips.Rest);
            _bowLocal = new Quaternion[b.Count];
        }
        // Without a "Spine" bone this stays false on every frame, while the one-time lists are not
        // rebuilt.
        return _bowSpine >= 0;
    }

    // public API

    /// <summary>True while the ER simulation is driving this body.</summary>
    public bool Active { get; private set; }

    /// <summary>The simulation driving this body.</summary>
    public CaldeNia.Sim.Player Sim { get; private set; }
    public bool Ai => Brain != null;

    /// <summary>If the held item may be used now (eating, drinking), the seconds for the
    /// animation; -1 if it may not.</summary>
    public float PlayUse(bool grease = false)
    {
        // -1 when the simulation is not driving this body or refuses the use.
        if (!Active || Sim == null || !Sim.StartUse(grease)) return -1f;
        var use = CaldeNia.Sim.ErData.Action(grease ? CaldeNia.Sim.ActionId.UseGrease : CaldeNia.Sim.ActionId.UseItem);
        // Seconds as 45% of the action's length at 30 fps, e.g. Total 60 gives 60 * 0.45 / 30 =
        // 0.9 s; 0.6 s when the action has no data.
        return use == null ? 0.6f : use.Total * 0.45f / 30f;
    }

    /// <summary>Whether the pad window is driving or has just closed; false for good once the
    /// check turns out to be missing.</summary>
    private static bool PadWindowBusy()
    {
        // Once the check has thrown, it is never tried again.
        if (padBusyMissing) return false;
        // Any exception counts as the check being unavailable.
        try { return PadBusyNow(); }
        catch { padBusyMissing = true; return false; }
    }
    /// <summary>
    /// Kept out of line so that resolving RhPad happens when this method is compiled, inside the
    /// try in PadWindowBusy, not in its caller.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool PadBusyNow() => RhPad.DrivingOrJustClosed;

    /// <summary>
    /// Gets the body's controller, adding one on first request.
    /// </summary>
    public static Controller For(Player vp)
    {
        var c = vp.GetComponent<Controller>();
        if (c == null) c = vp.gameObject.AddComponent<Controller>();
        return c;
    }

    /// <summary>
    /// Gathers the sibling components; the animator comes from the Player's private m_animator
    /// through Harmony's Traverse.
    /// </summary>
    private void Awake()
    {
        _vp = GetComponent<Player>();
        _body = GetComponent<Rigidbody>();
        _vis = GetComponent<VisEquipment>();
        _nview = GetComponent<ZNetView>();
        _animator = Traverse.Create(_vp).Field("m_animator").GetValue<Animator>();
        // Paired with the removal in OnDestroy, so All holds only live controllers.
        All.Add(this);
    }

    private void OnDestroy()
    {
        All.Remove(this);
        if (Local == this) Local = null;
    }

    /// <summary>A body another player plays on this client.</summary>
    private bool Remote => _nview != null && _nview.IsValid() && !_nview.IsOwner();

    /// <summary>Whether the character is a player this simulation is posing.</summary>
    public static bool Posing(Character c) => c is Player && c.TryGetComponent<Controller>(out var ctl) && ctl.Active;

    /// <summary>The right-hand item; the replicated one for a remote body.</summary>
    public ItemDrop.ItemData Right => Remote ? _remoteRight : RightItem(_vp);
    /// <summary>
    /// True in an attack action or during an air attack, and only while the simulation is driving.
    /// </summary>
    public bool Attacking => Active && Sim != null
        && ((Sim.State == CaldeNia.Sim.StateKind.Act && Sim.Act.Id.IsAttack) || Sim.AirAttackState != null);
    public ItemDrop.ItemData Left => Remote ? _remoteLeft : LeftItem(_vp);

    /// <summary>
    /// Gated on the balance preset; PresetStagger calls InPowerStance directly so that stagger
    /// follows its own preset switch.
    /// </summary>
    public bool PowerStance() => PresetOn && InPowerStance();

    /// <summary>One-handed grip with a paired weapon (not fists) or a one-handed weapon in each hand.</summary>
    private bool InPowerStance()
    {
        // Only a one-hand grip can be a power stance.
        if (Sim == null || Sim.Grip != Sg.OneHand) return false;
        var right = Right;
        var left = Left;
        if (right == null) return false;
        // A paired weapon counts alone, unless it is the fists.
        if (Hands.IsPair(right)) return right.m_shared.m_skillType != Skills.SkillType.Unarmed;
        // Otherwise two distinct items, both one-handed weapons, must be held.
        return left != null && left != right
            && right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
            && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
    }

    /// <summary>A two-handed grip on a single weapon, not a pair and not fists.</summary>
    private bool InTwoHanding()
    {
        if (Sim == null || Sim.Grip == Sg.OneHand) return false;
        // A left two-hand grip judges the left item, any other the right.
        var held = Sim.Grip == Sg.TwoHandLeft ? Left : Right;
        if (held == null || Hands.IsPair(held) || held.m_shared.m_skillType == Skills.SkillType.Unarmed) return false;
        var type = held.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }

    public bool TwoHanding() => PresetOn && InTwoHanding();

    /// <summary>With the PoV mod on: hand it the move direction and crouch, let it take dodges
    /// and oiling, and turn a heavy into a leap (a jump, then the heavy in the air).</summary>
    private void PovLeapInput(ref SimInput inp)
    {
        if (!IxleVik.PovCompat.Active || Remote || Ai || Sim == null)
        {
            _leapQueued = false;
            return;
        }
        // The player's move direction gets the simulation's wish, converted to Unity space, or
        // zero with none.
        MoveDirRef(_vp) = inp.Wish(out var wish) ? Space.ToUnity(wish) : Vector3.zero;
        // SetCrouchM may be missing, in which case the crouch is not passed on.
        if (Sim.Crouching != _povCrouch)
        {
            _povCrouch = Sim.Crouching;
            SetCrouchM?.Invoke(_vp, new object[] { _povCrouch });
        }
        // While oiling, attacks and dodge are dropped, and movement too if the PoV mod forbids it;
        // the leap logic is skipped.
        if (IxleVik.PovCompat.Oiling(out bool mayMove))
        {
            inp.Light = default;
            inp.Heavy = default;
            inp.Dodge = default;
            if (!mayMove) inp.Mv = default;
            return;
        }
        // Keeps the rest of a dodge press that the PoV mod already took from also reaching the
        // simulation.
        if (_povDodgeTaken)
        {
            if (inp.Dodge.Held || inp.Dodge.Released)
            {
                inp.Dodge = default;
                return;
            }
            _povDodgeTaken = false;
        }
        if (inp.Dodge.Pressed && IxleVik.PovCompat.DodgeTaken(_vp, MoveDirRef(_vp)))
        {
            inp.Dodge = default;
            _povDodgeTaken = true;
            return;
        }
        // A queued leap waits up to 0.7 s to leave the ground, then presses the heavy in the air;
        // it is dropped on timeout or once an air attack exists, and heavy is held back meanwhile.
        if (_leapQueued)
        {
            if (Time.time - _leapAt > 0.7f || Sim.AirAttackState.HasValue)
            {
                _leapQueued = false;
                return;
            }
            if (Sim.State == CaldeNia.Sim.StateKind.Air)
            {
                inp.Heavy.Pressed = true;
                inp.Heavy.Held = true;
                _leapQueued = false;
                return;
            }
            inp.Heavy = default;
            return;
        }
        // Only a fresh heavy press on the ground can become a leap.
        if (!inp.Heavy.Pressed || Sim.State != CaldeNia.Sim.StateKind.Ground) return;
        var held = Sim.Grip == Sg.TwoHandLeft ? Left : Right;
        if (!IxleVik.PovCompat.LeapMode(_vp, held)) return;
        // The heavy is swapped for a jump and the leap queued, which the branch above finishes
        // when airborne.
        inp.Heavy = default;
        inp.Jump.Pressed = true;
        inp.Jump.Held = true;
        _leapQueued = true;
        _leapAt = Time.time;
    }

    /// <summary>
    /// Every heavy attack kind, including running and landing jump heavies.
    /// </summary>
    public static bool HeavyMove(CaldeNia.Sim.AttackKind k) =>
        k == CaldeNia.Sim.AttackKind.Heavy1 || k == CaldeNia.Sim.AttackKind.Heavy2
        || k == CaldeNia.Sim.AttackKind.Heavy1Charge || k == CaldeNia.Sim.AttackKind.Heavy2Charge
        || k == CaldeNia.Sim.AttackKind.RunHeavy || k == CaldeNia.Sim.AttackKind.JumpHeavyLand
        || k == CaldeNia.Sim.AttackKind.JumpHeavyLandShort;

    /// <summary>
    /// Needs the Eldenheim compatibility active and the balance preset setting present and on.
    /// </summary>
    public static bool PresetOn =>
        IxleVik.EldenheimCompat.Active && Settings.BalancePreset != null && Settings.BalancePreset.Value;

    private static bool IsTwoHandedType(ItemDrop.ItemData weapon) =>
        weapon != null && (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);

    /// <summary>
    /// Factors multiply: e.g. PowerStanceDamage 20 and ChargeDamage 50 at half charge give 1.2 *
    /// 1.25 = 1.5; 1 when the preset is off.
    /// </summary>
    public float PresetDamage(ItemDrop.ItemData weapon)
    {
        if (!PresetOn || Sim == null) return 1f;
        float scale = 1f;
        if (PowerStance()) scale *= 1f + Settings.PowerStanceDamage.Value / 100f;
        if (TwoHanding()) scale *= 1f + Settings.TwoHandDamage.Value / 100f;
        var sim = Sim;
        // The charge bonus scales with how far the charge went, both while charging and on the
        // heavy release.
        if (sim.State == CaldeNia.Sim.StateKind.Act
            && (CaldeNia.Sim.Player.IsChargeKind(sim.Act.Id) || CaldeNia.Sim.Player.IsHeavyRelease(sim.Act.Id)))
            scale *= 1f + sim.ChargeFraction() * Settings.ChargeDamage.Value / 100f;

        bool twoHanded = IsTwoHandedType(weapon);
        bool? jumpHeavy = null;     // null: not a jump attack
        var air = sim.AirAttackState;
        // An air attack settles light or heavy from its own state; otherwise the landing kinds of
        // a finished jump attack decide.
        if (air.HasValue) jumpHeavy = air.Value.Heavy;
        else if (sim.State == CaldeNia.Sim.StateKind.Act && sim.Act.Id.IsAttack)
        {
            var kind = sim.Act.Id.Kind;
            if (kind == CaldeNia.Sim.AttackKind.JumpHeavyLand || kind == CaldeNia.Sim.AttackKind.JumpHeavyLandShort)
                jumpHeavy = true;
            else if (kind == CaldeNia.Sim.AttackKind.JumpLightLand || kind == CaldeNia.Sim.AttackKind.JumpLightLandShort
                     || kind == CaldeNia.Sim.AttackKind.PairedJumpLand || kind == CaldeNia.Sim.AttackKind.PairedJumpLandShort)
                jumpHeavy = false;
            else if (kind == CaldeNia.Sim.AttackKind.RunHeavy)
                scale *= 1f + Settings.RunningHeavy.Value / 100f;
        }
        // A jump heavy takes one percentage; a jump light takes the two-handed or one-handed one
        // by the weapon type.
        if (jumpHeavy == true)
            scale *= 1f + Settings.JumpHeavy.Value / 100f;
        else if (jumpHeavy == false)
            scale *= 1f + (twoHanded ? Settings.JumpLightTwoHanded.Value : Settings.JumpLightOneHanded.Value) / 100f;
        return scale;
    }

    public static bool StaggerPresetOn =>
        IxleVik.EldenheimCompat.Active && Settings.StaggerPreset != null && Settings.StaggerPreset.Value;

    /// <summary>
    /// Same shape as PresetDamage with the stagger settings, but gated only by the stagger preset,
    /// since it uses the ungated stance checks.
    /// </summary>
    public float PresetStagger(ItemDrop.ItemData weapon)
    {
        if (!StaggerPresetOn || Sim == null) return 1f;
        float scale = 1f;
        if (InPowerStance()) scale *= 1f + Settings.PowerStanceStagger.Value / 100f;
        if (InTwoHanding()) scale *= 1f + Settings.TwoHandStagger.Value / 100f;
        var sim = Sim;
        if (sim.State == CaldeNia.Sim.StateKind.Act
            && (CaldeNia.Sim.Player.IsChargeKind(sim.Act.Id) || CaldeNia.Sim.Player.IsHeavyRelease(sim.Act.Id)))
            scale *= 1f + sim.ChargeFraction() * Settings.ChargeStagger.Value / 100f;

        bool twoHanded = IsTwoHandedType(weapon);
        bool? jumpHeavy = null;     // null: not a jump attack
        var air = sim.AirAttackState;
        if (air.HasValue) jumpHeavy = air.Value.Heavy;
        else if (sim.State == CaldeNia.Sim.StateKind.Act && sim.Act.Id.IsAttack)
        {
            var kind = sim.Act.Id.Kind;
            if (kind == CaldeNia.Sim.AttackKind.JumpHeavyLand || kind == CaldeNia.Sim.AttackKind.JumpHeavyLandShort)
                jumpHeavy = true;
            else if (kind == CaldeNia.Sim.AttackKind.JumpLightLand || kind == CaldeNia.Sim.AttackKind.JumpLightLandShort
                     || kind == CaldeNia.Sim.AttackKind.PairedJumpLand || kind == CaldeNia.Sim.AttackKind.PairedJumpLandShort)
                jumpHeavy = false;
            else if (kind == CaldeNia.Sim.AttackKind.RunHeavy)
                scale *= 1f + Settings.RunningHeavyStagger.Value / 100f;
        }
        if (jumpHeavy == true)
            scale *= 1f + Settings.JumpHeavyStagger.Value / 100f;
        else if (jumpHeavy == false)
            scale *= 1f + (twoHanded ? Settings.JumpLightTwoHandedStagger.Value : Settings.JumpLightOneHandedStagger.Value) / 100f;
        return scale;
    }

    public float PresetCost(CaldeNia.Sim.ActionId id, float cost)
    {
        // Only attacks are scaled; jump attack costs are scaled in PresetAirCost instead.
        if (!PresetOn || Sim == null || !id.IsAttack) return cost;
        if (PowerStance()) cost *= 1f + Settings.PowerStanceStamina.Value / 100f;
        if (TwoHanding()) cost *= 1f + Settings.TwoHandStamina.Value / 100f;
        if (CaldeNia.Sim.Player.IsChargeKind(id) || CaldeNia.Sim.Player.IsHeavyRelease(id))
            cost *= 1f + Sim.ChargeFraction() * Settings.ChargeStamina.Value / 100f;
        // Stacks on the factors above, e.g. cost 20 with RunningHeavyStamina 10 and no other bonus
        // gives 22.
        if (id.Kind == CaldeNia.Sim.AttackKind.RunHeavy) cost *= 1f + Settings.RunningHeavyStamina.Value / 100f;
        return cost;
    }

    /// <summary>
    /// Stance factors, then one jump percentage chosen by heavy or by the weapon's handedness; e.g.
    /// cost 20, JumpHeavyStamina 10 and no stance gives 22.
    /// </summary>
    public float PresetAirCost(bool heavy, ItemDrop.ItemData weapon, float cost)
    {
        if (!PresetOn || Sim == null) return cost;
        if (PowerStance()) cost *= 1f + Settings.PowerStanceStamina.Value / 100f;
        if (TwoHanding()) cost *= 1f + Settings.TwoHandStamina.Value / 100f;
        bool twoHanded = IsTwoHandedType(weapon);
        float percent = heavy ? Settings.JumpHeavyStamina.Value
            : twoHanded ? Settings.JumpLightTwoHandedStamina.Value : Settings.JumpLightOneHandedStamina.Value;
        return cost * (1f + percent / 100f);
    }

    /// <summary>The owner writes the dodge invincibility and the pose state to its ZDO when they change.</summary>
    private void Publish(bool on)
    {
        // Only the owner of a valid network view writes; remote bodies read instead.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var zdo = _nview.GetZDO();
        bool invincible = on && Sim != null && Sim.Invincible();
        // The invincibility flag is written only when it changes.
        if (invincible != _sentInvincible)
        {
            _sentInvincible = invincible;
            zdo.Set(ZDOVars.s_dodgeinv, invincible);
        }
        // Off or without a simulation the state is an empty array, which still replaces a
        // non-empty one once.
        byte[] state = on && Sim != null ? CaldeNia.Sim.PoseState.Write(Sim) : Array.Empty<byte>();
        // _sent starts null, so the first call always writes.
        if (_sent != null && state.SequenceEqual(_sent)) return;
        _sent = state;
        zdo.Set(StateKey, state);
        // The data hash goes out beside every new state.
        zdo.Set(DataKey, Plugin.DataHash, false);
    }

    private const float FIST_REACH = 0.3f;

    private static MagicaManager.UpdateMethod _hooked;
    private static bool _drivingTrails;

    // --- clothes
    private float _posedAt;
    private float _clothScanAt;
    private bool _clothFollowing;
    private static bool _clothFailed;

    private const float AutoRotateRate = 60f;
    private const float AutoRotateHold = 3f;

    private float _autoRotateIdle;

    private float _groundY;
    private float _groundRate;
    private const float Dt = 1f / 60f;       // one sim step: the sim runs at 60 Hz whatever the frame rate
    private const float RateRate = 8f;       // per second the ground rate follows the ground, as the height is pulled onto it

    internal Vector3 LastMiss;
    internal float ChestPitch;
    private float _armOut;
    private float _gripRaw;
    private bool _leftArmHeld;
    private float _leftArmEase;

    private bool _exhausted;
    private float _sneakTimer;
    private Vector3 _iceVel;

    private const float SWIM_IN = 0.3f;
    private const float SWIM_OUT = 0.2f;

    private bool _catapulted;

    private const float ChopGrace = 0.35f;

    // Weapons

    private float _runSkillTimer;
    private float _wasAirF;

    private bool _breakSounded;

    private EffectList _vanillaParry, _quietParry;

    private int _parries;

    private const float BAKED_ATTACK_RATE = 0.9f;

    private const float SCEPTRE_ATTACK_RATE = 0.9f;

    // Enemy autolock
    private const float AUTO_LOCK_RANGE = 10f;
    private const float AUTO_TARGET_RANGE = 6f;
    private Character _autoTarget;
    private float _flick, _switchWait;

    private static Texture2D _dot;

    private CaldeNia.Sim.Vec3 _hitFrom;
    private bool _fell;
    private bool _judging;
    private float _gripHold;
    public float ArmPeak;

    // the pose state sent through the ZDO and the last one read from it
    private ZNetView _nview;
    /// <summary>
    /// _sent is the state last written by the owner; _got the state last read for a remote body.
    /// </summary>
    private byte[] _sent, _got;
    private uint _revision;
    private bool _warned;
    /// <summary>
    /// What Right and Left return for a remote body.
    /// </summary>
    private ItemDrop.ItemData _remoteRight, _remoteLeft;
    private bool _sentInvincible;
    private Sg? _keptGrip;
    private ItemDrop.ItemData _keptRight, _keptLeft;
    private bool _syncInstantly;

    private bool _swapping;
    private Vector3Int _swapTo;

    // --- two shields, a sword's mate, or a greatsword split into a pair
    private GameObject _twin;
    private GameObject _twinOf;
    private bool _leftShield;
    private bool _skinnedBlades;
    private string _pairKey;
    private PairSplit _pairSplit;
    private int _lastMovesets = -1;

    // ---
    private ItemDrop.ItemData _sheathed;

    private GameObject _sheathedBack;
    private bool _sheathMirrored;
    private Transform _sheathBone;
    private Matrix4x4 _sheathLocal = Matrix4x4.identity;
    private Sg _sheathGrip;

    private Transform _crossRight, _crossLeft, _crossBone, _facedRight;
    private Matrix4x4 _crossLocal;
}
