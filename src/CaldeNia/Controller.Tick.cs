using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MagicaCloth2;
using Jotunn.Managers;
using Jotunn.Utils;
using RuneheimCore;
using UnityEngine;
using CaldeNia.Sim;
using static CaldeNia.Sim.ErData;

namespace CaldeNia
{
    public partial class Controller : MonoBehaviour
    {
        /// <summary>Runs on every client. Remote players are only posed from what came across the
        /// wire; the game's own player and any bot we fitted also read input and enter or leave.</summary>
        private void Update()
        {
            float dt = Time.time - _posedAt;
            _posedAt = Time.time;
            KeepClothInStep();
            if (Remote)
            {
                if (Active && Sim != null)
                    Pose(Sim, dt, (Time.time - Time.fixedTime) / Dt,
                        _clock + (Time.time - Time.fixedTime), true);
                WritePose();
                DriveTrails();
                return;
            }
            // Update serves the game's own player AND any bot we fitted — the two drivers are
            // both Controllers. `Local` must only ever mean the game's instance.
            if (_vp != Player.m_localPlayer && !Ai) return;
            if (!Ai) Local = this;
            HookBeforeCloth();

            // The setting is a percentage: 150 gives a regen rate of 1.5.
            if (!Settings.Enabled.Value) Hands.Release(_vp);
            else Game.m_staminaRegenRate = Settings.StaminaRegenRate.Value / 100f;

            bool want = Wanted(out Why);
            if (want && !Active) Enter();
            else if (!want && Active) Exit();
            if (!Active)
            {
                FadeOutPose(Time.deltaTime);
                WritePose();
                return;
            }

            SyncEquipment(false);
            if (!Ai)
            {
                // Take the input once per rendered frame.
                bool takeInput = TakeInputFast?.Invoke(_pc != null && _pc.gameObject == _vp.gameObject
                    ? _pc : (_pc = _vp.GetComponent<PlayerController>()), false) ?? false;
                if (takeInput && ZInput.IsGamepadActive() && PadWindowBusy()) takeInput = false;
                bool modal = InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible();
                modal |= _vp.InPlaceMode();
                float camYaw = GameCamera.instance != null
                    ? GameCamera.instance.transform.eulerAngles.y : transform.eulerAngles.y;
                bool padInv = !takeInput && ZInput.IsGamepadActive() && InventoryGui.IsVisible() && !Menu.IsVisible()
                    && (Settings.LeftJoystickInventory.Value || Settings.DodgeInInventory.Value)
                    && !RhPad.Driving;
                 // Bindings gather whenever game input is open, the gamepad inventory can steer,
                 // or a forced input is pending.
                 _bindings.Gather(takeInput || padInv || Bindings.ForcedStick.HasValue || Bindings.Forced.Count > 0, modal, camYaw, padInv,
                    Hud.InRadial());
                LockSwitching(takeInput && !modal && !Hud.InRadial());
            }
            // The sub-step leftover in _acc moves the pose fraction past the last physics step.
            Pose(Sim, dt, (_acc + Time.time - Time.fixedTime) / Dt, _clock + (Time.time - Time.fixedTime), true);
            WritePose();
            DriveTrails();
        }

        /// True when the trail belongs to an active controller and is not being ticked by one
        /// right now.
        internal static bool TrailDrivenHere(MeleeWeaponTrail trail)
        {
            // False throughout DriveTrails' loop, so a check made from inside CustomFixedUpdate
            // there sees the trail as not driven here.
            if (_drivingTrails) return false;
            var o = TrailOwner(trail);
            return o != null && o.Active;
        }

        private static Controller TrailOwner(MeleeWeaponTrail trail)
        {
            // Trails without a Controller parent are cached as null too and are not looked up
            // again.
            if (!TrailOwners.TryGetValue(trail, out var c))
            {
                // Bound the cache: past 256 entries, shed the destroyed trails.
                if (TrailOwners.Count > 256)
                    foreach (var dead in TrailOwners.Keys.Where(k => k == null).ToList())
                        TrailOwners.Remove(dead);

                c = trail != null ? trail.GetComponentInParent<Controller>() : null;
                TrailOwners[trail] = c;
            }
            return c;
        }

        private void DriveTrails()
        {
            if (!Active || Time.deltaTime <= 0f) return;
            // The trails are gathered first and ticked from this list, so Instances is not walked
            // while trails update.
            TrailScratch.Clear();
            foreach (var u in MeleeWeaponTrail.Instances)
                if (u is MeleeWeaponTrail t && t != null && TrailOwner(t) == this)
                    TrailScratch.Add(t);
            _drivingTrails = true;
            // The finally clears the flag even when a trail throws, or TrailDrivenHere would stay
            // false for every trail.
            try
            {
                foreach (var t in TrailScratch) t.CustomFixedUpdate(Time.deltaTime);
            }
            finally { _drivingTrails = false; }
        }

        /// Writes the pose at most once per frame.
        private void WritePose()
        {
            // Both Update and LateUpdate call this; PoseForStep writes on its own path.
            if (_posedFrame == Time.frameCount) return;
            _posedFrame = Time.frameCount;
            _pose?.Write();
        }

        /// <summary>Poses every controller before a physics step.</summary>
        internal static void BeforePhysicsStep()
        {
            // Every Controller, not just the game's own: a bot's trails move here for the same reason.
            foreach (var c in All)
                try { c.PoseForStep(); }
                catch (Exception ex) { Plugin.Report("pose for a physics step failed: " + ex); }
        }

        private void PoseForStep()
        {
            // Sit out Update's own frame.
            if (_stepFrame != Time.frameCount) { _stepFrame = Time.frameCount; return; }
            // Outside an act or an air attack, no extra pose is needed between physics steps.
            if (!Active || Sim == null || Sim.State != StateKind.Act && !Sim.AirAttackState.HasValue) return;

            float step = Time.fixedDeltaTime;
            // Posed one physics step ahead of the leftover sub-step time.
            Pose(Sim, Time.time - _posedAt, (_acc + step) / Dt,
                _clock + step, false);
            // Update's next dt is then measured from this pose, not from the previous Update.
            _posedAt = Time.time;
            _pose?.Write();
        }

        // ─── Keeping the cloth solver in step with the sim ──────────────────────────────

        /// <summary>MagicaCloth's update, everyone's: while active, cloths on another update mode
        /// than Normal or Unscaled run on Normal; when inactive again, their own modes come back.</summary>
        private void KeepClothInStep()
        {
            if (_clothFailed) return;

            bool active = Active;
            // While active, the cloths are rescanned every 0.5 s to catch newly added ones; on
            // deactivation the saved modes are restored once.
            if (active == _clothFollowing && (!active || Time.time < _clothScanAt)) return;
            _clothScanAt = Time.time + 0.5f;
            _clothFollowing = active;
            try
            {
                if (active)
                    foreach (var c in _vp.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
                    {
                        // Already-saved cloths are skipped, so the mode stored is always the
                        // cloth's own and never the Normal written here.
                        if (c == null || _clothModes.ContainsKey(c)) continue;
                        var d = c.SerializeData;
                        _clothModes[c] = d.updateMode;
                        if (d.updateMode != ClothUpdateMode.Normal
                            && d.updateMode != ClothUpdateMode.Unscaled)
                        {
                            d.updateMode = ClothUpdateMode.Normal;
                            c.SetParameterChange();
                        }
                    }
                else
                {
                    foreach (var kv in _clothModes)
                        if (kv.Key != null && kv.Key.SerializeData.updateMode != kv.Value)
                        { kv.Key.SerializeData.updateMode = kv.Value; kv.Key.SetParameterChange(); }
                    _clothModes.Clear();
                }
                if (_clothModes.Count > 0 && _clothModes.Keys.Any(k => k == null))
                    foreach (var k in _clothModes.Keys.Where(k => k == null).ToList())
                        _clothModes.Remove(k);
            }
            catch (Exception ex) { Plugin.Report("cloth timing: " + ex.Message); _clothFailed = true; }
        }

        private static void HookBeforeCloth()
        {
            if (_clothFailed) return;
            try
            {
                // Keep our hook at the head of the list so that it runs first.
                var f = MagicaCloth2.MagicaManager.beforeLateUpdateDelegate;
                // An unchanged delegate since the last check means BeforeCloth is still first; no
                // rebuild is needed.
                if (f != null && f == _hooked) return;
                var invocations = f?.GetInvocationList();
                if (invocations == null || invocations.Length == 0 || !invocations[0].Equals(BeforeCloth))
                {
                    // Removing first keeps BeforeCloth from appearing twice. With no delegate at
                    // all, the combine yields BeforeCloth alone.
                    var head = (MagicaCloth2.MagicaManager.UpdateMethod)Delegate.Remove(f, BeforeCloth);
                    MagicaCloth2.MagicaManager.beforeLateUpdateDelegate =
                        (MagicaCloth2.MagicaManager.UpdateMethod)Delegate.Combine(BeforeCloth, head);
                }
                _hooked = MagicaCloth2.MagicaManager.beforeLateUpdateDelegate;
            }
            catch (Exception ex) { Plugin.Report("cloth hook failed: " + ex.Message); _clothFailed = true; }
        }

        private void LateUpdate()
        {
            WritePose();
            WriteBow();
            if (Active) ChestPitch = MeasureChest();

            if (Settings.Enabled.Value) CrossSheathed();
            if (!Active) return;
            if (Ai)
            {
                // The bot looks at its lock target.
                if (LockTarget != null)
                {
                    var d = LockTarget.GetCenterPoint() - _vp.GetEyePoint();
                    // A direction shorter than 0.1 m is not normalized, so it never gives an
                    // undefined look direction.
                    if (d.sqrMagnitude > 0.01f) _vp.SetLookDir(d.normalized);
                }
                return;
            }
            var lockPoint = LockPoint();
            if (!lockPoint.HasValue && Hud.InRadial()) _vp.SetMouseLook(Vector2.zero);
            if (lockPoint is { } p)
            {
                // Ease the view toward the lock point, lowered a little with distance.
                var d = p - _vp.GetEyePoint();
                // The lock point is never looked up at: the height difference is capped at zero,
                // then lowered by 0.3·0.25 per metre of distance.
                d.y = Mathf.Min(d.y, 0f) - 0.25f * d.magnitude * 0.3f;
                // The 1 − e^(−12·dt) fraction makes the easing independent of frame rate: about
                // 0.18 per frame at 60 fps.
                _vp.SetLookDir(Vector3.Slerp(_vp.GetLookDir(), d.normalized,
                    1f - Mathf.Exp(-12f * Time.deltaTime)));
            }
            else if (TakeRecenter())
            {
                _vp.SetLookDir(transform.forward, 0.2f);
            }
            else AutoRotateCamera();
        }

        /// Camera auto-rotation: on a gamepad, once the right stick has rested for 3s while the
        /// player moves, the camera turns toward the heading at a rate ∝ sin(angle off velocity)
        /// × speed/run speed. Off while the radial, the inventory or the map is open.
        private void AutoRotateCamera()
        {
            // Gamepad or Commands.AsGamepad is needed; either alone is enough.
            if (!Settings.CameraAutoRotation.Value || !ZInput.IsGamepadActive() && !Commands.AsGamepad
                || Hud.InRadial() || InventoryGui.IsVisible() || Minimap.IsOpen()) return;
            // Any right-stick X past 0.1 restarts the 3 s wait.
            _autoRotateIdle = Mathf.Abs(ZInput.GetJoyRightStickX()) > 0.1f ? 0f : _autoRotateIdle + Time.deltaTime;
            var v = (_tickTo - _tickFrom) / Dt;
            v.y = 0f;
            float speed = v.magnitude;
            if (_autoRotateIdle < AutoRotateHold || speed < 0.5f) return;
            var fwd = _vp.GetLookDir(); fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-4f) return;
            float a = Vector3.SignedAngle(fwd, v, Vector3.up);
            // At 90° off the heading and at run speed or faster, the rate is the full
            // AutoRotateRate; at 30° and half run speed it is a quarter.
            float rate = AutoRotateRate * Mathf.Sin(a * Mathf.Deg2Rad) * Mathf.Clamp01(speed / RUN_SPEED);
            _vp.SetMouseLook(new Vector2(rate * Time.deltaTime, 0f));
        }

        /// One tick's worth of the glued ground.
        private float GroundY(Vector3 to, Vector3 from)
        {
            float gy = to.y;
            float dy = gy - _groundY;
            float h = new Vector2(to.x - from.x, to.z - from.z).magnitude;
            // Off the ground, dead, or a step too big for the distance covered: no glue.
            bool unglued = Sim.Airborne() || Sim.State == StateKind.Air || Sim.State == StateKind.Dead
                || Mathf.Abs(dy) > 0.12f + 1.2f * h;
            if (unglued) { _groundRate = 0f; return _groundY = gy; }
            // The ground's vertical rate is smoothed toward this tick's rise. The candidate height
            // is then pulled toward the true ground by 1 − e^(−8·Dt) each tick.
            _groundRate += (dy / Dt - _groundRate) * (1f - Mathf.Exp(-RateRate * Dt));
            float cand = _groundY + _groundRate * Dt;
            cand += (gy - cand) * (1f - Mathf.Exp(-8f * Dt));
            // Zero while the ground normal's y is 0.9 or more, rising to 0.03 m at 0.7 or less, so
            // steep ground lifts the glue slightly.
            float bank = _level != null ? 0.03f * Mathf.InverseLerp(0.9f, 0.7f, _level.GroundNormal.y) : 0f;
            // The glued height never sits below the ground plus bank or more than 0.12 m above it.
            return _groundY = Mathf.Clamp(cand, gy + bank, gy + 0.12f);
        }
    }

    public partial class Controller
    {
        internal PhysicsLevel Level => _level;

        // Diagnostics for the game-window overlay.
        internal float HipsY => _bodyY;
        internal float AimShown => _chooser?.AimShown ?? 0;
        /// <summary>The clip on screen.</summary>
        internal string ShownClip => _chooser?.Clip;
        internal string FeetDebug => _retarget is { } r
            ? $"sink {r.LastSink:0.000} feet {r.FootLift[0]:0.000} {r.FootLift[1]:0.000}" : "";
        internal string HandDebug => "";

        // Steadies the left arm's three bones while its hand is pushed, easing them from
        // where they were last shown.
        private void SteadyLeftArm(float pushed, float dt)
        {
            var arm = _retarget.ArmBones(1);
            if (arm == null || arm.Any(i => i < 0)) return;
            // The ease is held at 0.12 s while the hand is pushed and then counts down in real
            // time.
            _leftArmEase = pushed > 0.005f ? 0.12f : Mathf.Max(_leftArmEase - dt, 0f);
            // Easing needs a shown pose from an earlier call, so the first call only records one.
            if (_leftArmEase > 0f && _leftArmHeld && dt > 0f)
            {
                // About 0.34 per frame at 60 fps.
                float k = 1f - Mathf.Exp(-25f * dt);
                for (int i = 0; i < 3; i++)
                    _local[arm[i]] = Quaternion.Slerp(_leftArmShown[i], _local[arm[i]], k);
            }
            for (int i = 0; i < 3; i++) _leftArmShown[i] = _local[arm[i]];
            _leftArmHeld = true;
        }

        private static Transform FindDeep(Transform t, string name)
        {
            foreach (var c in t.GetComponentsInChildren<Transform>())
                if (c.name == name) return c;
            return null;
        }

        // The chest tilt the cloth sees this frame, as a signed angle in the body's frame.
        private float MeasureChest()
        {
            var chest = _retarget?.Hips != null ? _retarget.Hips.Find("Spine/Spine1/Spine2") : null;
            if (chest == null) return 0;
            var up = transform.InverseTransformDirection(chest.up);
            // Zero with the chest upright. A chest up of (0, 0.866, 0.5), leaning forward, gives
            // −30°; leaning back gives a positive angle.
            return Mathf.Atan2(-up.z, up.y) * Mathf.Rad2Deg;
        }

        public void FixedTick(float dt)
        {
            _clock += dt;
            RootMotion(_vp) = Vector3.zero;
            LastGroundTouch(_vp) += dt;
            JumpTimer(_vp) += dt;
            if (!_vp.IsOnGround()) MaxAirAltitude(_vp) = Mathf.Max(MaxAirAltitude(_vp), _body.position.y);
            // Sprinting counts only for the local sim on the ground with PovCompat active.
            Running(_vp) = IxleVik.PovCompat.Active && !Remote && Sim.Sprinting && Sim.State == StateKind.Ground;

            // No gravity — the sim owns vertical motion now.
            _body.useGravity = false;
            _steps?.Silence();
            var miss = _body.position - _expected;
            LastMiss = miss;
            // Catch-up: where the body ended up against where we left it moves the sim the same
            // way — always as a position, never as a velocity.
            if (miss.magnitude > 2f)  // a teleport — snap, do not chase
            {
                Sim.Pos = CaldeNia.Space.ToSim(_body.position);
                _tickFrom = _tickTo = _expected = _body.position;
                _groundY = _body.position.y;
            }
            else
            {
                // The vertical gets a dead zone of its own.
                if (Mathf.Abs(miss.y) <= 0.3f) miss.y = 0;
                if (new Vector2(miss.x, miss.z).magnitude > 0.01f || miss.y != 0)
                {
                    // The catch-up moves the interpolation window with it.
                    var sd = CaldeNia.Space.ToSim(_expected + miss) - CaldeNia.Space.ToSim(_expected);
                    Sim.Pos.X += sd.X; Sim.Pos.Z += sd.Z; Sim.Pos.Y += sd.Y;
                    // Shifting both window ends by the miss keeps the next interpolated target
                    // from pulling the body back to where it was.
                    _tickFrom += miss; _tickTo += miss;
                    _groundY += miss.y;
                }
            }

            var push = PushForce(_vp);
            if (push != Vector3.zero && Sim.State != StateKind.Dead)
                _level.Slide(ref Sim.Pos, Space.ToSim(push.normalized * (20f * dt)));

            // On the ground, carry along with whatever body we stand on.
            if (!Sim.Airborne() && Sim.State != StateKind.Air)
            {
                var gb = _level.GroundBody;
                _carry = gb != null ? gb.GetPointVelocity(_body.position) : Vector3.zero;
                _carry.y = 0;
            }

            // _carry is refreshed only on the ground but applied on every step, so a platform's
            // last velocity keeps carrying the sim while airborne.
            Sim.Pos.X -= _carry.x * dt;
            Sim.Pos.Z += _carry.z * dt;

            // Sub-step the sim at its own fixed rate.
            _acc += dt;
            // Each physics step may run zero, one or several sim ticks; the remainder in _acc sets
            // where between the last two ticks the body sits.
            while (_acc >= Dt)
            {
                _acc -= Dt;
                _tickFrom = CaldeNia.Space.ToUnity(Sim.Pos);
                // The window's start takes the glued ground height, not the sim's own Y.
                _tickFrom.y = _groundY;
                _yawFrom = CaldeNia.Space.YawToUnityDeg(Sim.Yaw);
                Tick(Ai ? Brain.Think(this) : _bindings.Take());
                _tickTo = CaldeNia.Space.ToUnity(Sim.Pos);
                _tickTo.y = GroundY(_tickTo, _tickFrom);
                _yawTo = CaldeNia.Space.YawToUnityDeg(Sim.Yaw);
            }

            // Interpolate the sub-steps into a per-fixed-step velocity for the body.
            GroundContact();
            var s = Sim;
            float alpha = Mathf.Clamp01(_acc / Dt);
            var target = Vector3.Lerp(_tickFrom, _tickTo, alpha);
            // This velocity carries the body from where it is to the target in exactly one physics
            // step.
            _body.linearVelocity = (target - _body.position) / dt;
            // The next FixedTick measures its miss against this, so the miss is only what physics
            // did differently from the requested move.
            _expected = target;
            _body.rotation = Quaternion.Euler(0, Mathf.LerpAngle(_yawFrom, _yawTo, alpha), 0);
            HandVisuals(s);
            Publish(true);
            DrawHitboxes();
            if (_chooser is { Shown: { } clip })
            {
                var v = (_tickTo - _tickFrom) / Dt;
                _steps?.Feet(s, clip, new Vector2(v.x, v.z).magnitude);
            }
        }

        // ─── Ground contact ─────────────────────────────────────────────
        /// The sim's ground facts for this frame, in the game's own terms.
        private void GroundContact()
        {
            bool grounded = !Sim.Airborne() && Sim.State != StateKind.Air && Sim.State != StateKind.Dead;
            // Only with a floor under the capsule.
            if (grounded && _level.GroundCollider != null)
            {
                HasGroundContact(_vp) = true;
                ContactNormal(_vp) = _level.GroundNormal;
                ContactPoint(_vp) = _level.GroundPoint;
                LowestContact(_vp) = _level.GroundCollider;
            }
            Sliding(_vp) = grounded && _level.Slippage > 0.5f;
            WallRunning(_vp) = grounded && Sim.Sprinting && _level.OnSteep;
        }

        // ─── Hitboxes ────────────────────────────────────────────────────

        private void DrawHitboxes()
        {
            // Begin and End bracket every call, even with both debug settings off.
            Hitboxes.Begin();
            if (Settings.HitboxDebug.Value && Active)
            {
                var col = _combat.Live ? Hitboxes.Live : Hitboxes.Idle;
                foreach (var b in new[] { _rightBlade, _leftBlade })
                    if (b.Valid) Hitboxes.Capsule(b.A, b.B, Mathf.Max(b.Radius, _combat.Live ? _combat.Radius : 0.05f), col);
                if (_combat.Live)
                    foreach (var (ea, eb) in _combat.ErCapsules) Hitboxes.Capsule(ea, eb, _combat.Radius, Hitboxes.ErBlade);
                var (acen, arad, aat) = _combat.AoeShown;
                // An area hit stays on screen for 0.5 s as a disc 2 cm thick.
                if (Time.time - aat < 0.5f) Hitboxes.Capsule(acen - Vector3.up * 0.01f, acen + Vector3.up * 0.01f, arad, Hitboxes.Live);
            }
            if (Settings.IframeDebug.Value && Active && Sim.Invincible())
                Hitboxes.Capsule(transform.position + Vector3.up * 0.35f, transform.position + Vector3.up * 1.55f,
                    0.35f, Hitboxes.Iframes);
            else if (Settings.IframeDebug.Value && Active && LegsClear() && _retarget?.Hips != null)
                Hitboxes.Capsule(transform.position + Vector3.up * 0.15f, _retarget.Hips.position,
                    0.25f, Hitboxes.Iframes);
            Hitboxes.End();
        }

        // ─── Simulation step ────────────────────────────────────────────

        private void Tick(Sim.Input inp)
        {
            Exhaustion();
            // This maps game stamina onto the sim's scale: 50 of a 200 maximum becomes a quarter
            // of MAX_STAMINA. The floor of 1 avoids a divide by zero.
            float staminaScale = MAX_STAMINA / Mathf.Max(_vp.GetMaxStamina(), 1);
            Sim.Stamina = _vp.GetStamina() * staminaScale;
            if (Sim.Stamina <= 0 && (inp.Jump.Pressed || inp.Dodge.Held || inp.Dodge.Released) && !Ai)
                Hud.instance?.StaminaBarEmptyFlash();
            // The sim's health is pinned to full every tick; the game's health is not fed to the
            // sim.
            Sim.Hp = MAX_HP;
            _level.CastFrom = CaldeNia.Space.ToUnity(Sim.Pos).y + 1.2f;
            TrackBlades();
            if (!Ai) Locking(inp);
            FinishSwap();
            // A paired grip is never two-handed in the sim's input.
            if (Hands.IsPair(Right)) inp.TwoHandRight = inp.TwoHandLeft = false;
            // A shield in the left hand is never a real grip.
            if (_leftShield) inp.TwoHandLeft = false;
            Sim.EmptyHandGuards = Settings.EmptyHandGuard.Value;
            Sim.InstantJump = Settings.InstantJump.Value;
            Sim.InstantSprint = Settings.SeparateSprint.Value;
            Sim.PairedOnLight = Hands.IsPair(Right) && Right.m_shared.m_skillType != Skills.SkillType.Unarmed;
            Sim.HeavyDebounce = 1f;
            Sim.DodgeIframes = Settings.ValheimIframes.Value ? ValheimDodgeFrames() : 0;
            // No leaping or dodging while encumbered, or while a status effect stops movement.
            if (_vp.IsEncumbered() || StatusSpeed() <= 0f)
                inp.Jump = inp.Dodge = default;
            PovLeapInput(ref inp);
            AirAndSkills(inp);
            var target = LockTarget != null ? LockTarget : (Ai ? null : AutoTarget(inp));

            // Face the target when there is one, else the throw's facing, else the guard's.
            Vec3? facePoint = target != null
                ? Space.ToSim(target.transform.position) : (Ai ? null : ThrowFacing() ?? GuardFacing(inp));
            Sim.AimPitch = FreeAim(target);
            // These are taken before Step, so the swing and charge checks can tell whether the
            // same act carried on.
            bool wasAct = Sim.State == StateKind.Act, wasAir = Sim.AirAttackState.HasValue;
            var actBefore = Sim.Act.Id;
            float actF0 = Sim.Act.F;
            _wasAirF = Sim.AirAttackState is { } af0 ? af0.F : -1;

            _level.NoSlide = Sim.Sprinting;
            var prePos = Sim.Pos;
            Sim.Step(inp, _level, facePoint, InCombat());
            if (!wasAir && Sim.AirAttackState is { } a0 && a0.Resumed)
                Log.Add($"jump attack: off an edge at frame {a0.F:0}, back in the air");
            Ice(prePos);

            if (!Ai) Combat.AimAt = LockTarget != null ? LockTarget.GetCenterPoint() : (Vector3?)null;
            // actF0 is passed only when the same act continued and its frame did not go back;
            // otherwise −1.
            PovSwingStart(wasAct && actBefore.Equals(Sim.Act.Id) && Sim.Act.F >= actF0 ? actF0 : -1,
                wasAir);
            _combat.AfterTick(_vp, Sim, _rightBlade, _leftBlade, Log);
            SceptreBlowsDone();
            FlushSwingLog();
            var started = _steps?.AfterTick(Sim) ?? Steps.Started.None;

            GuardCounterSound(0);
            switch (started)
            {
                case Steps.Started.Jump:
                    JumpStamina();
                    IxleVik.PovCompat.Jumped(_vp);
                    LastGroundTouch(_vp) = 1f;
                    JumpTimer(_vp) = 0f;
                    break;
                case Steps.Started.Dodge:
                    // The game's own dodge cost, through its method when there is one,
                    // else the player's field.
                    Use("dodge", IxleVik.TalismanEffects.DodgeCost(DodgeStamina?.Invoke(_vp, null) is float ds
                        ? ds : _vp.m_dodgeStaminaUsage));
                    _vp.RaiseSkill(Skills.SkillType.Dodge, 0.1f);
                    break;
            }
            // Sprint drain.
            if (Sim.Sprinting && Sim.State == StateKind.Ground)
                RunStamina(Dt);
            ChargeAttacks(wasAct && actBefore.Equals(Sim.Act.Id) && Sim.Act.F >= actF0 ? actF0 : -1, wasAir);
            PauseRegen();

            Sneak(Dt);
            NoiseFor(Sim);
        }

        /// Spends an attack's stamina and restarts the regen wait. With negative stamina on,
        /// an attack that takes the bar to zero or below exhausts the player.
        private void UseAttack(string what, float stamina)
        {
            // This is the stamina that will be left once this cost at the game's stamina rate is
            // taken, read before Use runs.
            float after = _vp.GetStamina() - stamina * Game.m_staminaRate;
            Use(what, stamina);
            RegenTimer(_vp) = 0f;
            if (Settings.NegativeStamina.Value && after <= 0f)
            { _exhausted = true; Log.Add("stamina: out"); }
        }

        /// While exhausted, stamina is held at zero until the attack in progress ends.
        private void Exhaustion()
        {
            if (!_exhausted) return;
            if (Sim.State == StateKind.Act && Sim.Act.Id.IsAttack
                || Sim.AirAttackState.HasValue)
            {
                // Stamina is forced to zero on each tick of an attack act or an air attack;
                // exhaustion ends on the first tick without one.
                StaminaField(_vp) = 0f;
                if (!Ai) Hud.instance?.StaminaBarEmptyFlash();
                return;
            }
            _exhausted = false;
            Log.Add("stamina: recovered");
        }

        private void PauseRegen()
        {
            bool attackBuffered = Sim.Buffer is Req.Light or Req.Heavy or Req.Left;
            if (!Sim.Regenerating || attackBuffered)
                RegenTimer(_vp) = Mathf.Max(RegenTimer(_vp), 0.05f);
        }
    }
}
