/*
 * Connects the simulated player state to the live game character. It charges skills and jump
 * attacks to stamina or eitr, chooses and switches lock-on and auto-aim targets, and decides how
 * incoming hits are treated. A hit is handled in three steps. Incoming sets _judging and
 * BlockingNow, so Blocking reports that judgement. BlockStarting records the stagger meter.
 * Damaged then clears _judging and turns the meter change into a guard reaction, or the health
 * lost into a knockdown. Parry sounds work by swapping the perfect-block effect list for a silent
 * copy that Parried recognises by reference; a networked counter lets RemoteParries replay the
 * sound on other machines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeNia.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using Input = CaldeNia.Sim.Input;

namespace CaldeNia;

public partial class Controller : MonoBehaviour
{
    /// <summary>
    /// AI and remote controllers, and skills whose cost is zero or less, always pass. Otherwise the
    /// cost is checked and spent in one step, from stamina while CombatOnly is active and from eitr
    /// otherwise, so calling this twice charges twice. A refusal flashes the matching bar and logs.
    /// </summary>
    private bool CanAffordSkill(ActionId id)
    {
        if (Ai || Remote) return true;
        float cost = SkillFp(id);
        if (cost <= 0f) return true;
        if (IxleVik.CombatOnly.Active)
        {
            if (!_vp.HaveStamina(cost))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                Log.Add($"stamina: {id} refused (ash {cost})");
                return false;
            }
            UseAttack($"{id} (ash)", cost);
            return true;
        }
        if (!_vp.HaveEitr(cost))
        {
            Hud.instance?.EitrBarEmptyFlash();
            Log.Add($"eitr: {id} refused (ash {cost})");
            return false;
        }
        _vp.UseEitr(cost);
        return true;
    }

    private void UseAttackEitr(ItemDrop.ItemData item)
    {
        float cost = AttackEitr(item);
        // A zero or negative eitr cost spends nothing.
        if (cost > 0f) _vp.UseEitr(cost);
    }

    private bool CanAffordAir(Moveset moveset, AirAttackDef def)
    {
        // The left-hand item counts only for a two-handed left grip; an empty hand falls back to
        // Unarmed.
        ItemDrop.ItemData weapon = (this.Sim.Grip == Grip.TwoHandLeft ? Left : Right) ?? Unarmed;
        if (!HaveAttackEitr(weapon, "jump attack")) return false;
        // The eitr check still applies when NegativeStamina skips the stamina check.
        if (Settings.NegativeStamina.Value) return true;
        // The 0.1 margin means an attack costing 10 needs at least 10.1 stamina.
        if (_vp.HaveStamina(AttackCost(moveset, weapon, def.Stamina) + 0.1f)) return true;
        if (!Ai) Hud.instance?.StaminaBarEmptyFlash();
        return false;
    }

    private float WeaponStamina(ItemDrop.ItemData item)
    {
        Attack attack = item?.m_shared.m_attack;
        if (attack == null || attack.m_attackStamina <= 0f) return 0f;
        // Example: base 20 with an equipment modifier of 0.1 gives 22. After status effects adjust
        // it in place, a skill factor of 0.5 removes 22 × 0.33 × 0.5 = 3.63, leaving 18.37.
        float cost = attack.m_attackStamina * (1f + _vp.GetEquipmentAttackStaminaModifier());
        _vp.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
        cost -= cost * 0.33f * _vp.GetSkillFactor(item.m_shared.m_skillType);
        return Mathf.Max(cost, 0f);
    }

    /// <summary>
    /// _counterSounded latches while a guard counter lasts and resets when it ends, so each counter
    /// plays its signature sound once, on the frame it is first seen.
    /// </summary>
    private void GuardCounterSound(float late = 0f)
    {
        bool counter = this.Sim.State == StateKind.Act && this.Sim.Act.Id.IsAttack && this.Sim.Act.Id.Kind == AttackKind.GuardCounter;
        if (counter && !_counterSounded)
        {
            ErSounds.PlaySignature(_vp, this.Sim.Act.Id.Def().Source, late);
            Log.Add("guard counter sound " + this.Sim.Act.Id.Def().Source);
        }
        _counterSounded = counter;
    }

    private void RemoteSounds()
    {
        // A remote copy may first see the counter mid-action, so it passes the elapsed time as the
        // frame divided by 30; frame 15 gives 0.5 s.
        GuardCounterSound(this.Sim.State == StateKind.Act ? this.Sim.Act.F / 30f : 0f);
        bool broken = this.Sim.State == StateKind.Act && this.Sim.Act.Id == ActionId.GuardBreak;
        // Like the counter sound, the guard-break sound plays once per GuardBreak action.
        if (broken && !_breakSounded) ErSounds.PlayGuardBreak(_vp);
        _breakSounded = broken;
    }

    /// <summary>
    /// A negative _valheimDodge means not yet scanned. The first call that has an animator
    /// controller scans every clip for the latest DodgeMortal event and converts it to 30 fps
    /// frames; an event at 0.4 s gives 12. If none is found the value stays 0 and is never
    /// rescanned.
    /// </summary>
    private float ValheimDodgeFrames()
    {
        if (_valheimDodge < 0f && _animator != null && _animator.runtimeAnimatorController != null)
        {
            _valheimDodge = 0f;
            foreach (AnimationClip clip in _animator.runtimeAnimatorController.animationClips)
                foreach (AnimationEvent ev in clip.events)
                    if (ev.functionName == "DodgeMortal" && ev.time * 30f > _valheimDodge)
                    {
                        _valheimDodge = ev.time * 30f;
                        Plugin.Report($"Valheim's dodge: {clip.name}, {clip.length:0.00} s, mortal at {ev.time:0.00} s ({_valheimDodge:0.0} frames)");
                    }
        }
        return Mathf.Max(_valheimDodge, 0f);
    }

    private bool LegsClear()
    {
        // 0.35 m is the clearance above the ground needed before low hits pass under.
        return this.Sim != null && this.Sim.Airborne() && this.Sim.Pos.Y - _level.Height(this.Sim.Pos.X, this.Sim.Pos.Z) > 0.35f;
    }

    private bool Below(Vector3 point)
    {
        // With no hips transform, no point counts as below.
        return _retarget?.Hips != null && point.y < _retarget.Hips.position.y;
    }

    public bool PassesUnder(Vector3 point)
    {
        // Only an active local controller lets hits pass under the legs.
        return Active && !Remote && LegsClear() && Below(point);
    }

    /// <summary>
    /// Builds a readable status line. A clear jump that is not fully invincible is reported first.
    /// Rolls and backsteps with positive DodgeIframes show the window 0 to DodgeIframes; other
    /// actions show their own From–To window, or "none" when To does not exceed From.
    /// </summary>
    public string IframeStatus()
    {
        if (this.Sim?.Invincible() != true && LegsClear())
            return "in the air: legs invincible (hits below the hips)";
        if (this.Sim == null || this.Sim.State != StateKind.Act)
            return this.Sim != null && this.Sim.Invincible() ? "invincible" : "";
        ActionDef def = this.Sim.Act.Id.Def();
        ActionTag tag = this.Sim.Act.Id.Tag;
        string frames = (tag == ActionTag.Roll || tag == ActionTag.CrouchRoll || tag == ActionTag.Backstep) && this.Sim.DodgeIframes > 0f
            ? $"0-{this.Sim.DodgeIframes:0.#} (Valheim's)"
            : def.IframesTo > def.IframesFrom ? $"{def.IframesFrom:0}-{def.IframesTo:0} (Elden Ring's)" : "none";
        return $"{def.Name} frame {this.Sim.Act.F:0} of {def.Total:0}, i-frames {frames}{(this.Sim.Invincible() ? "  INVINCIBLE" : "")}";
    }

    /// <summary>
    /// Builds a copy of the perfect-block effect list without prefabs that carry a ZSFX or
    /// AudioSource anywhere in their children, inactive ones included. Entries with a null prefab
    /// are kept. The copy is rebuilt whenever the character's list is no longer the one it was made
    /// from. Installing it lets Parried recognise the list by reference.
    /// </summary>
    public void QuietParry()
    {
        if (!Settings.Enabled.Value || !Settings.ParrySound.Value || _vp.m_perfectBlockEffect == null) return;
        if (_quietParry == null || _vanillaParry != _vp.m_perfectBlockEffect)
        {
            _vanillaParry = _vp.m_perfectBlockEffect;
            _quietParry = new EffectList
            {
                m_effectPrefabs = _vanillaParry.m_effectPrefabs
                    .Where(e => e.m_prefab == null
                             || e.m_prefab.GetComponentInChildren<ZSFX>(true) == null && e.m_prefab.GetComponentInChildren<AudioSource>(true) == null)
                    .ToArray()
            };
        }
        _vp.m_perfectBlockEffect = _quietParry;
    }

    public void LoudParry()
    {
        // The original is restored only while the quiet copy is still installed, so a list set by
        // other code is left in place.
        if (_vanillaParry != null && _vp.m_perfectBlockEffect == _quietParry)
            _vp.m_perfectBlockEffect = _vanillaParry;
    }

    /// <summary>
    /// Acts only when the list is the local controller's quiet copy. The owner then increments
    /// _parries and writes it to the ZDO, so remote copies see the count change.
    /// </summary>
    public static void Parried(EffectList list)
    {
        Controller local = Local;
        if (local == null || list != local._quietParry) return;
        ErSounds.PlayParry(local._vp);
        if (local._nview != null && local._nview.IsValid() && local._nview.IsOwner())
            local._nview.GetZDO().Set(ParryKey, ++local._parries, false);
    }

    private void RemoteParries(ZDO zdo)
    {
        int parries = zdo.GetInt(ParryKey, 0);
        // A negative _seenParries marks the first read, which only records a baseline so that
        // existing parries make no sound. Any later change plays one sound, even if several
        // parries happened between reads.
        if (_seenParries >= 0 && parries != _seenParries && Settings.ParrySound.Value)
            ErSounds.PlayParry(_vp);
        _seenParries = parries;
    }

    private void NoiseFor(CaldeNia.Sim.Player p)
    {
        // The first matching case wins: acting 15, sprinting 20, faster than walk speed + 0.5
        // gives 10, moving faster than 0.1 gives 5, otherwise 0. Crouching halves it, so a
        // crouched sprint gives 10.
        float range = p.State == StateKind.Act ? 15f
            : p.Sprinting ? 20f
            : p.Speed > ErData.WALK_SPEED + 0.5f ? 10f
            : p.Speed > 0.1f ? 5f
            : 0f;
        if (p.Crouching) range *= 0.5f;
        if (range > 0f) _vp.AddNoise(range);
    }

    private bool InCombat()
    {
        // Combat means an alerted enemy with AI within 25 m of this object.
        foreach (Character c in Character.GetAllCharacters())
        {
            BaseAI ai = c.GetBaseAI();
            if (ai != null && ai.IsAlerted() && BaseAI.IsEnemy(_vp, c) && Vector3.Distance(c.transform.position, transform.position) < 25f)
                return true;
        }
        return false;
    }

    private void Locking(Input inp)
    {
        // ReferenceEquals separates "never set" from "set but since destroyed"; the overloaded ==
        // reports a destroyed object as null. A dead target also counts as lost.
        bool lost = !ReferenceEquals(LockTarget, null) && (LockTarget == null || LockTarget.IsDead());
        // A target beyond 1.5 × LockOnRange is dropped; a 30 m range drops it past 45 m. Only a
        // lost target is replaced by the nearest candidate, and only when AutoLockOn is on.
        if (lost || LockTarget != null && Vector3.Distance(LockTarget.transform.position, transform.position) > Settings.LockOnRange.Value * 1.5f)
            LockTarget = lost && Settings.AutoLockOn.Value ? NearestWithin(AUTO_LOCK_RANGE) : null;
        if (!inp.Lock) return;
        // The lock input toggles: it releases a current target, otherwise it picks one in view.
        // Finding nothing asks for a camera recentre, which TakeRecenter consumes.
        if (LockTarget != null)
        {
            LockTarget = null;
            return;
        }
        LockTarget = NearestInView();
        if (LockTarget == null && !Settings.NoLockOnRecentre.Value) _recenter = true;
    }

    private Character NearestWithin(float range)
    {
        Character nearest = null;
        float best = range;
        foreach (Character c in LockCandidates())
        {
            float distance = Vector3.Distance(c.transform.position, transform.position);
            // Because the test is <=, a later candidate at exactly the same distance replaces an
            // earlier one. Null means nothing lies within range.
            if (distance <= best)
            {
                best = distance;
                nearest = c;
            }
        }
        return nearest;
    }

    private Character NearestInView()
    {
        Transform view = GameCamera.instance != null ? GameCamera.instance.transform : transform;
        Character nearest = null;
        float best = float.MaxValue;
        foreach (Character c in LockCandidates())
        {
            float angle = Vector3.Angle(c.GetCenterPoint() - view.position, view.forward);
            if (angle > 75f) continue;
            // The score adds degrees off the camera axis to half the distance in metres. 10° at 20
            // m scores 20 and beats 30° at 4 m, which scores 32.
            float score = angle + Vector3.Distance(c.transform.position, transform.position) * 0.5f;
            if (score < best)
            {
                best = score;
                nearest = c;
            }
        }
        return nearest;
    }

    private Character AutoTarget(Input inp)
    {
        bool attacking = this.Sim.State == StateKind.Act && this.Sim.Act.Id.IsAttack;
        Hit[] hits = attacking ? this.Sim.Act.Id.Def().Hits : null;
        // Swinging lasts until the end of the action's last hit window; an attack with no hits
        // never swings.
        bool swinging = attacking && hits.Length != 0 && this.Sim.Act.F < hits[hits.Length - 1].To;
        if (!Settings.AutoTarget.Value || (!swinging && !inp.Light.Pressed && !inp.Heavy.Pressed))
        {
            _autoTarget = null;
            return null;
        }
        // A kept target survives until it dies or moves beyond 9 m.
        if (_autoTarget != null && (_autoTarget.IsDead() || Vector3.Distance(_autoTarget.transform.position, transform.position) > 9f))
            _autoTarget = null;
        // A new target is chosen only on an attack press. Because the result is returned only
        // while swinging, a press just before the swing starts already stores a target.
        if (_autoTarget == null && (inp.Light.Pressed || inp.Heavy.Pressed))
        {
            // Subtracting the converted position from the converted position plus one unit of
            // stick direction, or facing when there is no stick input, turns the sim direction
            // into a Unity direction.
            Vector3 aim = Space.ToUnity(this.Sim.Pos + (inp.Wish(out Vec3 wish) ? wish : this.Sim.Facing())) - Space.ToUnity(this.Sim.Pos);
            aim.y = 0f;
            float best = float.MaxValue;
            foreach (Character c in LockCandidates())
            {
                Vector3 to = c.transform.position - transform.position;
                to.y = 0f;
                float angle = Vector3.Angle(aim, to);
                if (to.magnitude > AUTO_TARGET_RANGE || angle > 75f) continue;
                // Each degree weighs 0.05 m. 3 m at 40° scores 5 and loses to 4 m at 0°, which
                // scores 4.
                float score = to.magnitude + angle * 0.05f;
                if (score < best)
                {
                    best = score;
                    _autoTarget = c;
                }
            }
        }
        return swinging ? _autoTarget : null;
    }

    private Vec3? ThrowFacing()
    {
        bool throwing;
        // An air attack throws until its To frame; a ground attack throws while any throwing hit
        // has not passed its To.
        if (this.Sim.AirAttackState is AirAttack air)
            throwing = air.Def.Throw != ThrowKind.None && air.F < air.Def.To;
        else
            throwing = this.Sim.State == StateKind.Act && this.Sim.Act.Id.IsAttack
                && this.Sim.Act.Id.Def().Hits.Any(h => h.Throw != ThrowKind.None && this.Sim.Act.F < h.To);
        if (!throwing || GameCamera.instance == null) return null;
        Vector3 forward = GameCamera.instance.transform.forward;
        forward.y = 0f;
        // A camera looking straight down leaves no horizontal direction, and the negated
        // comparison also rejects NaN. Otherwise the result is a sim point 20 m ahead.
        if (!(forward.sqrMagnitude > 0.0001f)) return null;
        return Space.ToSim(transform.position + forward.normalized * 20f);
    }

    private Vec3? GuardFacing(Input inp)
    {
        // Guard facing follows the camera only while the setting is on, guard is held and up, the
        // player is on the ground and a camera exists.
        if (!Settings.GuardTowardCamera.Value || !inp.Guard.Held || !this.Sim.Guarding || this.Sim.State != StateKind.Ground || GameCamera.instance == null)
            return null;
        Vector3 forward = GameCamera.instance.transform.forward;
        forward.y = 0f;
        if (!(forward.sqrMagnitude > 0.0001f)) return null;
        return Space.ToSim(transform.position + forward.normalized * 20f);
    }

    /// <summary>
    /// Returns a pitch in radians for ground attack swings with no aim target. It is clamped to
    /// ±FreeAimVertical degrees, and the swing eases back to level after its last hit. Example:
    /// last hit ends at 20 and CancelMove is 30; at frame 25 smoothstep of 0.5 is 0.5, giving half
    /// the pitch. Before frame 20 the full pitch applies.
    /// </summary>
    private float FreeAim(Character aim)
    {
        bool swing = this.Sim.State == StateKind.Act && this.Sim.Act.Id.IsAttack
            && !CaldeNia.Sim.Player.IsJumpLanding(this.Sim.Act.Id.Kind) && !this.Sim.AirAttackState.HasValue;
        if (!swing || aim != null) return 0f;
        float limit = Settings.FreeAimVertical.Value * Mathf.Deg2Rad;
        float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(_vp.GetLookDir().y, -1f, 1f)), -limit, limit);
        ActionDef def = this.Sim.Act.Id.Def();
        float lastHit = def.Hits.Length != 0 ? def.Hits[def.Hits.Length - 1].To : 0f;
        // CancelMove is used as the end only when it falls more than one frame after the last hit;
        // otherwise Total is used.
        float end = def.CancelMove > lastHit + 1f ? def.CancelMove : def.Total;
        return pitch * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(lastHit, end, this.Sim.Act.F)));
    }

    /// <summary>
    /// The enumerator is lazy, so each loop over it re-reads the characters and repeats the
    /// line-of-sight casts.
    /// </summary>
    private IEnumerable<Character> LockCandidates()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == _vp || c.IsDead()) continue;
            // Non-enemies are kept only if they are training dummies or players with PvP enabled.
            if (!BaseAI.IsEnemy(_vp, c) && c.GetFaction() != Character.Faction.TrainingDummy && !(c.IsPlayer() && c.IsPVPEnabled())) continue;
            // A candidate is skipped when the sight line from the eyes hits a collider whose
            // parent Character is not that candidate.
            if (Physics.Linecast(_vp.GetEyePoint(), c.GetCenterPoint(), out RaycastHit sight, SightMask, QueryTriggerInteraction.Ignore)
                && sight.collider.GetComponentInParent<Character>() != c) continue;
            if (Vector3.Distance(c.transform.position, transform.position) <= Settings.LockOnRange.Value)
                yield return c;
        }
    }

    private void LockSwitching(bool input)
    {
        // _switchWait counts down by frame time, so the 0.4 s cooldown depends on this running
        // every frame.
        _switchWait -= Time.deltaTime;
        float stick = 0f;
        Gamepad pad = Gamepad.current;
        if (pad != null) stick = pad.rightStick.ReadValue().x;
        bool centred = Mathf.Abs(stick) < 0.3f;
        // With no target or no input, the flick sum clears and the stick's centred state is still
        // tracked, so an already-deflected stick cannot switch the moment input resumes.
        if (LockTarget == null || !input)
        {
            _flick = 0f;
            _stickCentred = centred;
            return;
        }
        // A scroll step has priority over the stick, and the stick over a mouse flick.
        int step = IxleVik.LockScroll.Step();
        if (step != 0)
        {
            _flick = 0f;
            SwitchTarget(step);
            return;
        }
        Mouse mouse = Mouse.current;
        float dx = mouse != null ? mouse.delta.ReadValue().x : 0f;
        // Mouse x motion builds up with a 0.15 s decay constant, so a quick flick crosses
        // LockSwitchFlick and a slow drift fades away.
        _flick = _flick * Mathf.Exp(-Time.deltaTime / 0.15f) + dx;
        if (centred) _stickCentred = true;
        // The stick must return below 0.3 before another push past 0.75 switches again, which
        // gives one switch per flick.
        if (_stickCentred && Mathf.Abs(stick) > 0.75f)
        {
            _stickCentred = false;
            SwitchTarget(stick > 0f ? 1 : -1);
            return;
        }
        if (Mathf.Abs(_flick) < Settings.LockSwitchFlick.Value || _switchWait > 0f) return;
        int dir = _flick > 0f ? 1 : -1;
        _flick = 0f;
        _switchWait = 0.4f;
        SwitchTarget(dir);
    }

    /// <summary>
    /// Working from the camera on the horizontal plane, this picks the candidate in front of the
    /// camera with the smallest signed angle toward dir. The angle must be over 1° and under 120°.
    /// With dir = 1, positive angles about up are clockwise from above, which is to the right:
    /// targets at 30° and 90° give 30°. If nothing qualifies, the target is unchanged.
    /// </summary>
    public void SwitchTarget(int dir)
    {
        if (LockTarget == null) return;
        Transform view = GameCamera.instance != null ? GameCamera.instance.transform : transform;
        Vector3 current = LockTarget.GetCenterPoint() - view.position;
        current.y = 0f;
        Character next = null;
        float best = 120f;
        foreach (Character c in LockCandidates())
        {
            if (c == LockTarget) continue;
            Vector3 to = c.GetCenterPoint() - view.position;
            if (Vector3.Dot(to, view.forward) <= 0f) continue;
            to.y = 0f;
            float angle = Vector3.SignedAngle(current, to, Vector3.up) * dir;
            if (angle > 1f && angle < best)
            {
                best = angle;
                next = c;
            }
        }
        if (next != null)
        {
            LockTarget = next;
            Log.Add("lock: switched " + (dir > 0 ? "right" : "left") + " to " + next.name);
        }
    }

    private void OnGUI()
    {
        // The dot is drawn only for an active, non-AI controller with the setting on, and only on
        // repaint events.
        if (Ai || !Active || !Settings.LockOnDot.Value || Event.current.type != EventType.Repaint || GameCamera.instance == null) return;
        Vector3? point = LockPoint();
        Camera cam = GameCamera.instance.GetComponent<Camera>();
        if (!point.HasValue || cam == null) return;
        Vector3 view = cam.WorldToViewportPoint(point.Value);
        // A z at or below 0 means the point is behind the camera.
        if (view.z <= 0f) return;
        if (_dot == null) _dot = DotTexture(32);
        float size = Mathf.Max(Screen.height / 70f, 10f);
        // Viewport y runs upward while GUI y runs downward, hence 1 − y. The size is 1/70 of the
        // screen height with a minimum of 10 px; 1080 gives about 15.4.
        GUI.DrawTexture(new Rect(view.x * Screen.width - size / 2f, (1f - view.y) * Screen.height - size / 2f, size, size), _dot);
    }

    private static Texture2D DotTexture(int n)
    {
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        float r = n / 2f;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // d is the distance from the centre as a fraction of the radius.
                float d = new Vector2(x + 0.5f - r, y + 0.5f - r).magnitude / r;
                // Alpha fades to zero over d from 0.875 to 1, smoothing the rim.
                float edge = Mathf.Clamp01((1f - d) * 8f);
                // The bright core is full at d ≤ 0.495 and gone by 0.62, leaving a dark ring
                // outside it.
                float core = Mathf.Clamp01((0.62f - d) * 8f);
                Color color = Color.Lerp(new Color(0.1f, 0.08f, 0.05f, 0.75f), new Color(1f, 0.97f, 0.88f, 1f), core);
                color.a *= edge;
                tex.SetPixel(x, y, color);
            }
        }
        tex.Apply();
        return tex;
    }

    public Vector3? LockPoint()
    {
        return LockTarget != null ? LockTarget.GetCenterPoint() : (Vector3?)null;
    }

    public bool TakeRecenter()
    {
        // The recentre request is consumed: it reads true once and then clears.
        bool recenter = _recenter;
        _recenter = false;
        return recenter;
    }

    public bool KnockedDown()
    {
        // Counts as knocked down only during a knockdown hurt action and before the earlier of
        // CancelMove and Total.
        return this.Sim != null && this.Sim.State == StateKind.Act && this.Sim.Act.Id.Tag == ActionTag.Hurt && this.Sim.Act.Id.A == (byte)HurtLevel.Knockdown
            && this.Sim.Act.F < Math.Min(this.Sim.Act.Id.Def().CancelMove, this.Sim.Act.Id.Def().Total);
    }

    /// <summary>
    /// Runs before the game applies a hit. It returns false while knocked down, for jumped hits and
    /// for dodged hits that are dodgeable, and true otherwise.
    /// </summary>
    public bool Incoming(HitData hit)
    {
        BlockingNow = false;
        _judging = true;
        if (!Active) return true;
        _fell = hit.m_hitType == HitData.HitType.Fall;
        if (_fell) return true;
        if (KnockedDown())
        {
            _judging = false;
            return false;
        }
        Character attacker = hit.GetAttacker();
        Vector3 from = attacker != null ? attacker.transform.position : hit.m_point - hit.m_dir;
        _hitFrom = Space.ToSim(from);
        float stagger = hit.m_staggerMultiplier;
        // Stagger is restored only for blocked or guard-broken results, and push force is zeroed
        // unless the attacker is the body being stood on.
        hit.m_staggerMultiplier = 0f;
        Rigidbody ground = _level.GroundBody;
        if (attacker != null && !(ground != null && ground.GetComponent<Character>() == attacker))
            hit.m_pushForce = 0f;
        Transform hips = _retarget?.Hips;
        // A zero hit point is treated as having no position, so the hit is never low.
        bool low = hit.m_point != Vector3.zero && Below(hit.m_point);
        // GuardAllAround with guard up places the source directly in front, so the guard always
        // faces the hit. The sim hit carries no damage and is used only for direction, height and
        // reaction.
        Vec3 source = IxleVik.TalismanEffects.GuardAllAround && this.Sim.GuardUp() ? this.Sim.Pos + this.Sim.Facing() : _hitFrom;
        HitResult result = this.Sim.ReceiveHit(new CaldeNia.Sim.Incoming
        {
            Damage = 0f,
            Stamina = 0f,
            From = source,
            Low = low,
            Level = HurtLevel.Small
        }, _level);
        Log.Add($"Incoming {hit.GetTotalDamage():0} at {(hips != null ? hit.m_point.y - hips.position.y : 0f):+0.00;-0.00} m from the hips → {result}");
        switch (result)
        {
            case HitResult.Dodged:
                IxleVik.TalismanEffects.OnDodged(attacker);
                return !hit.m_dodgeable;
            case HitResult.Jumped:
                return false;
            case HitResult.Blocked:
            case HitResult.GuardBroken:
                BlockingNow = hit.m_blockable;
                hit.m_staggerMultiplier = stagger;
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// A negative _meterBefore means no block is pending; Damaged consumes a recorded value once.
    /// </summary>
    public void BlockStarting(float meter)
    {
        _meterBefore = meter;
    }

    public bool Blocking
    {
        get
        {
            // While a hit is being judged, only the judgement from Incoming counts.
            if (_judging) return BlockingNow;
            return this.Sim != null && (this.Sim.GuardUp() || this.Sim.AttackGuard()
                || this.Sim.State == StateKind.Act && this.Sim.Act.Id == ActionId.GuardHit);
        }
    }

    public ItemDrop.ItemData Blocker
    {
        get
        {
            if (this.Sim == null) return null;
            // Right blocks for a two-handed right grip, when guarding with the right or during an
            // attack guard; otherwise Left does.
            return this.Sim.Grip != Grip.TwoHandRight && !this.Sim.GuardsWithRight() && !this.Sim.AttackGuard() ? Left : Right;
        }
    }

    public void Damaged(float lost)
    {
        _judging = false;
        if (_meterBefore >= 0f)
        {
            float before = _meterBefore;
            _meterBefore = -1f;
            // Pending block results are resolved before any knockdown check.
            Blocked(before, _vp.GetStaggerPercentage());
        }
        if (!Active || this.Sim == null || BlockingNow || _vp.IsDead()
            || lost < Settings.KnockdownPercent.Value / 100f * _vp.GetMaxHealth() * Poise(lost))
            return;
        if (_fell)
        {
            // After a fall, heavy enough damage turns into a heavy landing instead of a knockdown.
            this.Sim.React(ActionId.LandHeavy);
            Log.Add($"heavy landing: fall took {lost:0} of {_vp.GetMaxHealth():0}");
            return;
        }
        // When SpringUp returns true, the knockdown becomes a stumble away from the hit source.
        if (IxleVik.TalismanEffects.SpringUp())
        {
            this.Sim.Stumble(_hitFrom);
            if (IxleVik.PovCompat.Active)
                _vp.Stagger((_vp.transform.position - Space.ToUnity(_hitFrom)).normalized);
            Log.Add($"knockdown turned into a stumble (Zil and Thungr's Pact): lost {lost:0}");
            return;
        }
        this.Sim.Knockdown(_hitFrom);
        if (IxleVik.PovCompat.Active)
            _vp.Stagger((_vp.transform.position - Space.ToUnity(_hitFrom)).normalized);
        Log.Add($"knockdown: lost {lost:0} of {_vp.GetMaxHealth():0}");
    }

    private float Poise(float lost)
    {
        // A scale of zero or less disables knockdown. For a local controller with PovCompat
        // active, the scale is divided by 1 − resist, floored at 0.1: resist 0.5 doubles it, and
        // resist 0.9 or more multiplies it by 10.
        float scale = IxleVik.TalismanEffects.KnockdownScale(this.Sim, lost);
        if (scale > 0f && IxleVik.PovCompat.Active && !Remote)
            scale /= Mathf.Max(0.1f, 1f - IxleVik.PovCompat.StaggerResist());
        return scale <= 0f ? float.MaxValue : scale;
    }

    private void Blocked(float before, float after)
    {
        if (!Active || this.Sim == null) return;
        // A meter that reaches 1 breaks the guard.
        if (after >= 1f)
        {
            this.Sim.React(ActionId.GuardBreak);
            ErSounds.PlayGuardBreak(_vp);
            Log.Add("guard break");
            return;
        }
        // Otherwise, a rise of at least GuardBlowPercent% triggers a guard blow; with 25%, a rise
        // from 0.30 to 0.60 qualifies.
        if (after - before >= Settings.GuardBlowPercent.Value / 100f)
        {
            this.Sim.React(ActionId.GuardBlow);
            Log.Add($"guard blow: meter {before:0.00} → {after:0.00}");
        }
    }
}
