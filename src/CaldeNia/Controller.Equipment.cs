/*
 * Drives a remote player's character from the state bytes its owner publishes, maps the items in
 * hand onto moveset weapons, and measures weapon meshes for blade traces. For a remote character,
 * FixedUpdate reads new state from the ZDO into the sim or steps the sim forward between messages,
 * and turns the pose on or off depending on whether data builds, avatar and state all agree. Enter
 * and Exit hand a character between Valheim's engine and the sim, carrying the grip across the
 * gap. SyncEquipment turns held items into weapon indices through Map, applying them at once or
 * through a buffered swap that FinishSwap settles later. BladeAxis, FitBlade and HeadRadius derive
 * an axis, a reach range and a radius from mesh bounds or baked vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using CaldeNia.Anim;
using CaldeNia.Sim;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Vec = CaldeNia.Sim.Vec3;
using Object = UnityEngine.Object;

namespace CaldeNia
{
  public partial class Controller : MonoBehaviour
  {
    /// <summary>
    /// Runs only for a remote character. The sim state comes from the bytes its owner writes into
    /// the ZDO, and between new messages the sim is advanced locally by the fixed step.
    /// </summary>
    void FixedUpdate()
    {
      if (!Remote) return;
      var step = Time.fixedDeltaTime;
      var zdo = _nview.GetZDO();
      var fresh = false;
      // only bytes that actually changed wake the sim
      if (zdo.DataRevision != _revision)
      {
        _revision = zdo.DataRevision;
        // The revision changes when any ZDO field changes, so the state bytes are also compared
        // with the last message. A message equal to the last one leaves fresh false, and the sim
        // keeps advancing on its own.
        if (zdo.GetByteArray(StateKey, null) is { } msg && (_got == null || !msg.SequenceEqual(_got)))
        {
          _got = msg;
          fresh = true;
        }
      }
      RemoteParries(zdo);
      var remote = zdo.GetInt(DataKey);
      // _warned limits the mismatch report to once per controller. A remote hash of zero is never
      // reported.
      if (remote != 0 && remote != Plugin.DataHash && !_warned)
      {
        _warned = true;
        Plugin.Report($"{_vp.GetPlayerName()} has a different Eldenheim data build: shown with Valheim's animation");
      }
      // Every condition must hold for the sim to drive the pose. A message of one byte or less, a
      // dead player, or an avatar that isn't ready turns it off.
      var valid = Clips != null && ErData.Loaded && Plugin.DataHash != 0
        && remote == Plugin.DataHash && _got is { Length: > 1 } && !_vp.IsDead()
        && _animator && _animator.isInitialized && _animator.avatar && _animator.avatar.isValid;
      if (valid)
      {
        // The sim is created lazily at the origin. Its position is overwritten from the transform
        // on every active tick.
        Sim ??= new(new Vec(0, 0, 0));
        // A new message, or the first tick after becoming active, reads the full state. Any other
        // tick only advances the existing sim.
        if (fresh || !Active)
        {
          var before = Sim.State;
          var action = Sim.Act.Id;
          var phase = Sim.Act.F;
          var was = Sim.AirAttackState?.F ?? -1f;
          valid = PoseState.Read(_got, Sim);
          // When the read keeps the same state and action but lands under 3 frames behind the
          // locally advanced frame, the local frame is kept so the animation doesn't step
          // backwards. For example, local F 10.5 and message F 9 keeps 10.5, while message F 6
          // (4.5 behind) is taken as sent.
          if (valid && Sim.State == before && Sim.Act.Id == action
            && Sim.Act.F < phase && phase - Sim.Act.F < 3) Sim.Act.F = phase;
          if (valid && Sim.AirAttackState is { } me && me.F < was && was - me.F < 3)
            Sim.AirAttackState = me with { F = was };
        }
        else PoseState.Advance(Sim, step);
      }
      // Going active builds the pose and preloads sounds. Going inactive stops trails and puts
      // hand visuals and poles back.
      if (valid && !Active)
      {
        Active = true;
        BuildPose();
        ErSounds.Preload(_vp);
      }
      else if (!valid && Active)
      {
        Active = false;
        _combat.StopTrails();
        RestoreHandVisuals();
        RestorePoles();
      }
      if (!Active)
      {
        FadeOutPose(step);
        return;
      }
      _clock += step;
      // Position and yaw follow the transform the network already moves, so the message only
      // supplies action and pose, not placement.
      Sim.Pos = Space.ToSim(transform.position);
      Sim.Yaw = Space.YawToSim(transform.eulerAngles.y);
      // Items are resolved from the visual's equipment hashes. The right hand is always looked up
      // with variant 0.
      _remoteRight = RemoteItem(_remoteRight, RightHash(_vis), RightQuality(_vis), 0);
      _remoteLeft = RemoteItem(_remoteLeft, LeftHash(_vis), LeftQuality(_vis), LeftVariant(_vis));
      HandVisuals(Sim);
      TrackBlades();
      _combat.RemoteTrails(_vp, Sim, _rightBlade, _leftBlade);
      RemoteSounds();
      Log.Clear();
    }

    // what the players last carried is what their blade trail shows
    static ItemDrop.ItemData RemoteItem(ItemDrop.ItemData had, int hash, int quality, int variant)
    {
      if (hash == 0 || !ObjectDB.instance) return null;
      if (had?.m_dropPrefab && had.m_dropPrefab.name.GetStableHashCode() == hash
        && had.m_quality == quality && had.m_variant == variant) return had;
      var prefab = ObjectDB.instance.GetItemPrefab(hash);
      var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
      if (!drop) return null;
      var item = drop.m_itemData.Clone();
      item.m_dropPrefab = prefab;
      item.m_quality = quality;
      item.m_variant = variant;
      return item;
    }

    /// <summary>
    /// Index into ErData.Weapons by exact name, or -1 when no entry has that name.
    /// </summary>
    static int Weapon(string name) => Array.FindIndex(ErData.Weapons, w => w.Name == name);

    // whether a weapon's moveset has any of the given moves; null while the data isn't there yet
    public static bool? HasMove(ItemDrop.ItemData item, Sim.AttackKind[] kinds)
    {
      // Null means the data is not loaded yet, which callers can tell apart from a definite false.
      if (ErData.Weapons == null) return null;
      if (item is null || kinds == null) return false;
      var cls = ClassOf(item, IsTwoHanded(item), Hands.IsPair(item));
      var w = cls == null ? -1 : Weapon(cls);
      if (w < 0) return false;
      foreach (var kind in kinds)
        if (ErData.Attack(w, false, kind) != null || ErData.Attack(w, true, kind) != null)
          return true;
      return false;
    }

    // the class the settings panel writes into, for the weapon the player holds
    internal static string MovesetClass(ItemDrop.ItemData item) =>
      ClassOf(item, IsTwoHanded(item), Hands.IsPair(item));

    internal static string TypeKey(ItemDrop.ItemData item) =>
      item is null ? null : TypeKey(item, IsTwoHanded(item), Hands.IsPair(item));

    static bool IsTwoHanded(ItemDrop.ItemData item) => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;

    /// <summary>
    /// While weapon data isn't loaded, any item that has a class counts as playable. Once it is
    /// loaded, the class also needs a matching weapon entry.
    /// </summary>
    public static bool Playable(ItemDrop.ItemData item)
    {
      if (item is not null)
      {
        var cls = ClassOf(item, IsTwoHanded(item), Hands.IsPair(item));
        if (cls != null && (ErData.Weapons == null || Weapon(cls) >= 0)) return true;
      }
      return false;
    }

    static string ClassOf(ItemDrop.ItemData item, bool twoHanded, bool dual)
    {
      // Torches skip the moveset table and always use the Torch class.
      if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return "Torch";
      return WeaponMovesets.For(item, TypeKey(item, twoHanded, dual));
    }

    /// <summary>
    /// Axes held as a pair use the one-handed key even when two-handed. Torches and unlisted skills
    /// give null, which leaves the item without a class.
    /// </summary>
    static string TypeKey(ItemDrop.ItemData item, bool twoHanded, bool dual)
    {
      if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return null;
      return item.m_shared.m_skillType switch
      {
        Skills.SkillType.Swords => twoHanded ? "TwoHandedSwords" : "OneHandedSwords",
        Skills.SkillType.Knives => "Knives",
        Skills.SkillType.Clubs => twoHanded ? "TwoHandedClubs" : "OneHandedClubs",
        Skills.SkillType.Axes => twoHanded && !dual ? "TwoHandedAxes" : "OneHandedAxes",
        Skills.SkillType.Polearms => "Polearms",
        Skills.SkillType.Spears => "Spears",
        Skills.SkillType.Unarmed => "Knuckles",
        _ => null,
      };
    }

    /// <summary>
    /// FIST always counts as handless. Other indices outside the weapon table return false, and
    /// ErData.Weapons must be loaded for any non-FIST index.
    /// </summary>
    public static bool Handless(int weapon)
    {
      if (weapon == ErData.FIST) return true;
      if (weapon < 0 || weapon >= ErData.Weapons.Length) return false;
      switch (ErData.Weapons[weapon].Category)
      {
        case 42 or 55 or 53:
          return true;
        default: return false;
      }
    }

    /// <summary>
    /// Fills in the weapon, left-hand entry and grip for a pair of items, and returns false when
    /// the pair has no moveset. The outputs start as fists with a one-hand grip, so an early false
    /// can leave them partly set.
    /// </summary>
    public static bool Map(ItemDrop.ItemData right, ItemDrop.ItemData left, out int weapon, out int leftHand, out Sim.Grip grip)
    {
      weapon = ErData.FIST;
      leftHand = ErData.FIST;
      grip = Grip.OneHand;
      // left: shield or torch, else a second weapon in dual wield
      if (left is not null)
        switch (left.m_shared.m_itemType)
        {
          case ItemDrop.ItemData.ItemType.Shield:
            leftHand = ErData.SHIELD;
            break;
          case ItemDrop.ItemData.ItemType.Torch:
            leftHand = ErData.TORCH;
            break;
          // A weapon in the left hand maps by its own class, with dual forced false. A left item
          // that isn't a hand weapon, or has no moveset, fails the whole mapping.
          case ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            var lc = Hands.IsHandWeapon(left) ? ClassOf(left, IsTwoHanded(left), false) : null;
            leftHand = lc == null ? -1 : Weapon(lc);
            if (leftHand < 0) return false;
            break;
          default: return false;
        }
      if (right is null)
      {
        // both hands empty: the bare-hands moveset, if one is set
        var pair = left is null ? Weapon(Settings.ClassFor("BareHands") ?? "Fist") : -1;
        if (pair >= 0 && pair != ErData.FIST)
        {
          weapon = pair;
          grip = Handless(pair) ? Grip.TwoHandRight : Grip.OneHand;
        }
        return true;
      }
      var twoHanded = IsTwoHanded(right);
      var dual = Hands.IsPair(right);
      var cls = ClassOf(right, twoHanded, dual);
      weapon = cls == null ? -1 : Weapon(cls);
      // An unmapped item that has build pieces falls back to fists instead of failing.
      if (weapon < 0 && right.m_shared.m_buildPieces != null) { weapon = ErData.FIST; return true; }
      if (weapon < 0) return false;
      // paired knuckles are one weapon held in both hands
      if (dual && right.m_shared.m_skillType == Skills.SkillType.Unarmed) { leftHand = ErData.FIST; grip = Grip.TwoHandRight; return true; }
      // A pair puts the same weapon index in both hands. A two-handed weapon only gets the
      // two-hand grip when the left hand is empty.
      if (dual) leftHand = weapon;
      else if (twoHanded && left is null) grip = Grip.TwoHandRight;
      return true;
    }

    /// <summary>
    /// Checks run in order, and why names the first one that fails. Because the Map check comes
    /// last, every earlier blocker takes priority over an unsupported weapon.
    /// </summary>
    bool Wanted(out string why)
    {
      why = "";
      if (!Settings.Enabled.Value || Clips == null || !ErData.Loaded) { why = "disabled or no data"; return false; }
      if (!_animator || !_animator.isInitialized || !_animator.avatar || !_animator.avatar.isValid) { why = "animator not ready"; return false; }
      if (_vp.IsDead() || _vp.IsAttached() || _vp.InIntro() || _vp.IsDebugFlying() || _vp.IsTeleporting()) { why = "busy"; return false; }
      if (_vp.InEmote()) { why = "emote"; return false; }
      if (IxleVik.Flask.Eating(_vp)) { why = "eating"; return false; }
      if (Swimming()) { why = "swimming"; return false; }
      if (!Ai && GrapplingPoint.m_localGrappler) { why = "grappling"; return false; }
      var valheim = ValheimMoves();
      if (valheim != null) { why = valheim; return false; }
      if (!Ai && Chopping()) { why = "chopping a tree (Valheim's swing)"; return false; }
      if (Settings.ValheimEmptyHanded.Value && Right == null && Left == null) { why = "empty hands (ValheimEmptyHanded)"; return false; }
      if (!Map(Right, Left, out _, out _, out _)) { why = "not an Elden Ring weapon"; return false; }
      return true;
    }

    Sim.Player NewSim(Vec pos, float yaw) => new(pos)
    {
      Yaw = yaw,
      GuardWhileSprinting = true,
      ExternalFallDamage = true,
      PairedCrouchAttack = true,
      CanAfford = CanAfford,
      CanAffordAir = CanAffordAir,
      HeavyLandingFall = 12,
      EarlyRollAttacks = true,
      QueueCrouch = true,
      NoAirJumpBuffer = true,
      JumpAttackChains = true,
      NoFlinch = true,
      MinLandingFall = 1.5f,
      StopLandingFall = 4,
      StepDown = 0.6f,
      LightLandings = true,
      JumpTurnFrames = 6,
      NoAirAttackBuffer = true,
      LandFollowUps = true,
      LandInPlace = true,
      ResumeAirAttacks = true,
      FallAttacks = true,
      AttacksOffLedges = true,
      ReverseBackstepFrames = 4,
      BackstepAttackTurn = 1800,
    };

    void Enter()
    {
      Active = true;
      // the character's pose becomes the sim's start state
      var velocity = _body.linearVelocity;
      // The sim starts where the rigidbody is, so there is no jump between Valheim's pose and the
      // sim's.
      Sim = NewSim(Space.ToSim(_body.position), Space.YawToSim(transform.eulerAngles.y));
      // Speed is the carried horizontal speed, so the sprint an attack was cancelled out of isn't dropped
      Sim.Speed = Mathf.Min(new Vector3(velocity.x, 0, velocity.z).magnitude, ErData.SPRINT_SPEED);
      _level.Self = _body;
      _carry = Vector3.zero;
      // a key still held at the first Update is one from before the engine was driving this character, and isn't allowed to fire
      if (_vp.InWater() || _vp.IsRunning())
      {
        _bindings.IgnoreHeld("Dodge", "Sprint");
        if (_vp.IsRunning()) Sim.SprintOn();
      }
      else _bindings.IgnoreHeld();
      _acc = 0;
      // All tick endpoints, the ground height and the yaw start from the body's current position
      // and heading.
      _expected = _tickFrom = _tickTo = _body.position;
      _groundY = _body.position.y;
      _yawFrom = _yawTo = transform.eulerAngles.y;
      // The pose is built before SyncEquipment(true), and the forced sync sets the weapons
      // directly, without a swap.
      BuildPose();
      SyncEquipment(true);
      // back onto the grip it was put away on, once it is the same weapon back out
      if (_keptGrip != null && Right == _keptRight && Left == _keptLeft && Sim.Grip != _keptGrip.Value) Sim.Grip = _keptGrip.Value;
      _keptGrip = null;
      _steps?.Silence();
      ErSounds.Preload(_vp);
    }

    void Exit()
    {
      // which grip the hand is on survives a stretch where the Valheim engine drives the character; a buffered swap counts as done
      if (Sim != null)
      {
        // A pending swap's target grip is kept instead of the current grip.
        _keptGrip = Sim.SwapState.HasValue ? Sim.SwapState.Value.Grip : Sim.Grip;
        _keptRight = Right;
        _keptLeft = Left;
      }
      Active = false;
      _body.useGravity = true;
      var velocity = _body.linearVelocity;
      // Only horizontal velocity is handed back to Valheim's movement, and the vertical part is
      // dropped.
      CurrentVel(_vp) = new(velocity.x, 0, velocity.z);
      _combat.StopTrails();
      Hitboxes.Begin();
      Hitboxes.End();
      _vis?.SetWeaponTrails(false);
      RestoreHandVisuals();
      RestorePoles();
      LockTarget = null;
      Publish(false);
    }

    void BuildPose()
    {
      // The pose is built once, and later calls return while _pose exists. If the visual has no
      // body model, the skinned renderer with the most bones is used instead.
      if (_pose != null || Clips == null) return;
      var hull = _vis ? _vis.m_bodyModel : null;
      if (!hull)
        hull = Traverse.Create(_vp).Field("m_visual").GetValue<GameObject>().GetComponentsInChildren<SkinnedMeshRenderer>(true)
          .OrderByDescending(s => s.bones.Length).First();
      _retarget = new(Clips, transform, hull);
      // Bones come first, followed by any attach points present. The bone count is passed along so
      // the two groups can be told apart.
      var output = new List<Transform>(_retarget.Bones);
      if (_retarget.RightAttach) output.Add(_retarget.RightAttach);
      if (_retarget.LeftAttach) output.Add(_retarget.LeftAttach);
      _pose = new(output, _retarget.Hips, hull, _retarget.Bones.Count);
      _chooser = new(Clips);
      _steps = new(_vp, Clips);
      _local = new Quaternion[_retarget.Bones.Count];
      Plugin.Trace("pose: " + _retarget.Report);
    }

    // equipment can change mid-game
    // read from the hand slots so the sim always follows the held weapon
    void SyncEquipment(bool force)
    {
      var right = Right;
      var left = Left;
      // Without force, nothing happens until an item or the moveset settings version changes.
      if (!force && right == _lastRight && left == _lastLeft && Settings.MovesetVersion == _lastMovesets) return;
      var rightChanged = right != _lastRight;
      var configWrote = Settings.MovesetVersion != _lastMovesets;
      _lastMovesets = Settings.MovesetVersion;
      _lastRight = right;
      _lastLeft = left;
      _lastGrip = (Sim.Grip)255;
      // The last-seen items are recorded before Map, so an unmapped pair isn't retried until the
      // items or the movesets change.
      if (!Map(right, left, out var wield, out var off, out var grip)) return;
      // The change plays as a swap only when it isn't forced, isn't caused by a settings write or
      // SyncInstantly, the sim isn't dead, and something actually differs.
      var swap = !force && !configWrote && !_syncInstantly && Sim.State != StateKind.Dead && (wield != Sim.Weapon || off != Sim.Left || grip != Sim.Grip);
      _syncInstantly = false;
      if (swap)
      {
        Sim.SwapState = new()
        {
          Kind = rightChanged ? SwapKind.NextWeapon : SwapKind.NextLeft,
          F = 0,
          Grip = grip,
          Weapon = wield,
          Left = off,
        };
        // The target is held here until FinishSwap sees the sim clear SwapState. The kind is
        // NextWeapon when the right item changed, otherwise NextLeft.
        _swapTo = new(wield, off, (int)grip);
        _swapping = true;
        Log.Add($"swap: {Sim.SwapState.Value.Kind} to {ErData.Weapons[wield].Name}/{ErData.Weapons[off].Name} {grip}");
      }
      else
      {
        _swapping = false;
        Sim.SwapState = null;
        Sim.Weapon = wield;
        Sim.Left = off;
        Sim.Grip = grip;
      }
    }

    // the next equipment change takes effect at once, without a swap
    public void SyncInstantly() => _syncInstantly = true;
    // once the buffered swap has played out, the sim takes the weapons it swapped to
    void FinishSwap()
    {
      // Applies the stored target only after a swap this controller started, once the sim has
      // dropped its SwapState.
      if (_swapping && !Sim.SwapState.HasValue)
      {
        _swapping = false;
        Sim.Weapon = _swapTo.x;
        Sim.Left = _swapTo.y;
        Sim.Grip = (Sim.Grip)_swapTo.z;
      }
    }
    /// <summary>
    /// The swap kind while a buffered swap has not been applied yet, and null otherwise.
    /// </summary>
    SwapKind? SwapHiding() => _swapping && Sim.SwapState is { Applied: false } swap ? swap.Kind : null;

    void FlushSwingLog()
    {
      if (_combat.SwingLog != null)
      {
        Log.Add(_combat.SwingLog);
        _combat.SwingLog = null;
      }
    }

    // every vertex the skinned renderers draw in their current pose, in world space
    static List<Vector3> BakeSkinned(GameObject instance)
    {
      // One temporary Mesh is baked per renderer and destroyed once its vertices are copied into
      // world space.
      var points = new List<Vector3>();
      foreach (var skinned in instance.GetComponentsInChildren<SkinnedMeshRenderer>())
      {
        var mesh = new Mesh();
        skinned.BakeMesh(mesh, true);
        foreach (var v in mesh.vertices) points.Add(skinned.transform.TransformPoint(v));
        Object.Destroy(mesh);
      }
      return points;
    }

    /// <summary>
    /// Points are taken relative to the origin. The axis is the normalized sum of points at 60% or
    /// more of the farthest distance, and offset is the centroid with its along-axis part removed.
    /// With a farthest extent of 1.0 along the axis, range is (0.3, 1.0), and radius is the widest
    /// off-axis distance in the outer 40% plus 0.02. Empty input gives zeros everywhere.
    /// </summary>
    static Vector3 FitBlade(List<Vector3> points, out Vector3 offset, out Vector2 range, out float radius)
    {
      offset = Vector3.zero;
      range = Vector2.zero;
      radius = 0;
      if (points.Count == 0) return Vector3.zero;
      // the head decides the direction, the midpoint decides where the line runs
      var far = points.Max(v => v.magnitude);
      var head = Vector3.zero;
      foreach (var v in points.Where(v => v.magnitude >= far * 0.6f)) head += v;
      var axis = head.normalized;
      var center = Vector3.zero;
      foreach (var v in points) center += v;
      center /= points.Count;
      offset = center - axis * Vector3.Dot(center, axis);
      var end = points.Max(v => Vector3.Dot(v, axis));
      var half = 0f;
      foreach (var v in points)
      {
        var along = Vector3.Dot(v, axis);
        if (along >= end * 0.6f) half = Mathf.Max(half, (v - offset - axis * along).magnitude);
      }
      range = new(end * 0.3f, end);
      radius = half + 0.02f;
      return axis;
    }

    // how far the head of the weapon reaches off its axis
    static float HeadRadius(Transform attach, Vector3 axis, float far)
    {
      var half = 0f;
      foreach (var f in attach.GetComponentsInChildren<MeshFilter>())
      {
        var mesh = f.sharedMesh;
        if (mesh == null) continue;
        // Meshes that can't be read contribute their 8 bounds corners instead of their vertices.
        foreach (var v in mesh.isReadable ? mesh.vertices : Corners(mesh.bounds))
        {
          var local = attach.InverseTransformPoint(f.transform.TransformPoint(v));
          var along = Vector3.Dot(local, axis);
          if (along >= far * 0.6f) half = Mathf.Max(half, (local - axis * along).magnitude);
        }
      }
      return half + 0.02f;
    }

    Vector3 BladeAxis(Transform attach, ItemDrop.ItemData item, out Vector2 range, out float radius)
    {
      range = Vector2.zero;
      radius = 0;
      // nothing to trace bounds from
      if (!attach || attach.childCount == 0) return Vector3.zero;
      // a walk of the mesh bounds' corners rather than of every vertex
      Bounds bounds = default;
      var have = false;
      foreach (var mf in attach.GetComponentsInChildren<MeshFilter>())
      {
        if (mf.sharedMesh == null) continue;
        foreach (var corner in Corners(mf.sharedMesh.bounds))
        {
          var local = attach.InverseTransformPoint(mf.transform.TransformPoint(corner));
          if (!have) { bounds = new(local, Vector3.zero); have = true; continue; }
          bounds.Encapsulate(local);
        }
      }
      if (!have) return Vector3.zero;
      var size = bounds.size;
      var center = bounds.center;
      // the blade starts at the hilt, which points away from wherever the haft's origin sits
      var dir = size.x >= size.y && size.x >= size.z ? Vector3.right * Mathf.Sign(center.x)
        : size.y >= size.z ? Vector3.up * Mathf.Sign(center.y) : Vector3.forward * Mathf.Sign(center.z);
      // the largest mesh is the blade, and its longest side the axis
      var blade = attach.GetComponentsInChildren<MeshFilter>().Where(m => m.sharedMesh != null)
        .OrderByDescending(m => m.transform.TransformVector(m.sharedMesh.bounds.size).magnitude).FirstOrDefault();
      if (blade)
      {
        var bb = blade.sharedMesh.bounds;
        var bs = bb.size;
        var axisDir = bs.x >= bs.y && bs.x >= bs.z ? Vector3.right : bs.y >= bs.z ? Vector3.up : Vector3.forward;
        var direction = attach.InverseTransformDirection(blade.transform.TransformDirection(axisDir)).normalized;
        if (Vector3.Dot(direction, dir) < 0) direction = -direction;
        Plugin.Trace($"blade: {item?.m_shared.m_name} mesh axis {direction:F3}, {Vector3.Angle(direction, dir):0.0}° from the attach box axis");
        dir = direction;
      }
      // a spear's head lies toward -z of its attach
      if (item?.m_shared.m_skillType == Skills.SkillType.Spears && dir.z > 0) dir = -dir;
      // Reach is the farthest projection of any mesh corner onto the chosen axis, and it sets both
      // the range and the head radius.
      var far = 0f;
      foreach (var mf in attach.GetComponentsInChildren<MeshFilter>())
      {
        if (mf.sharedMesh == null) continue;
        foreach (var corner in Corners(mf.sharedMesh.bounds))
          far = Mathf.Max(far, Vector3.Dot(attach.InverseTransformPoint(mf.transform.TransformPoint(corner)), dir));
      }
      range = new(far * 0.3f, far);
      radius = HeadRadius(attach, dir, far);
      Plugin.Trace($"blade: {item?.m_shared.m_name} on {attach.name} bounds {bounds.center:F2} size {bounds.size:F2} → axis {dir}, reach {far:0.00} m, radius {radius:0.000} m");
      return dir;
    }

    static IEnumerable<Vector3> Corners(Bounds b)
    {
      // Bits 0, 1 and 2 of i choose the sign on x, y and z, giving all 8 corners once.
      for (var i = 0; i < 8; i++)
        yield return b.center + Vector3.Scale(b.extents, new(((i & 1) == 0 ? -1 : 1), ((i & 2) == 0 ? -1 : 1), ((i & 4) == 0 ? -1 : 1)));
    }
  }
}
