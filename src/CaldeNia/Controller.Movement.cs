/*
 * Feeds the character's live state into the simulation each tick. It reads status effects, gear,
 * skills, liquid depth, deep snow and slippery ground from _vp and turns them into speed, rate and
 * jump values on Sim. It also charges stamina and eitr for sprinting, jumps and attack hits. It
 * opens a short tree-chop window, names any vanilla motion that should drive the player, and
 * reports dodges, swings and guards to PovCompat. The PovCompat calls run only when that layer is
 * Active and the controller is not Remote. State kept across ticks includes _iceVel, _chopUntil,
 * _sneakTimer, _runSkillTimer, _povDodging, _povGuardAt, _catapulted and _lastDodgeRoll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using RuneheimCore;
using IxleVik;
using UnityEngine;
using IxleVik.ErPort;

namespace CaldeNia
{
    public partial class Controller : MonoBehaviour
    {
        private void AirAndSkills(CaldeNia.Sim.Input inp)
        {
            // Probes status effects with a large downward velocity. If any effect raises y above
            // -999, the player counts as floating and the fall speed is capped at that magnitude.
            // For example, a result of -5 gives MaxFallSpeed 5. Otherwise MaxFallSpeed is 0.
            var grav = new Vector3(0f, -1000f, 0f);
            this._vp.GetSEMan().ModifyWalkVelocity(ref grav);
            var floating = grav.y > -999f;
            this.Sim.MaxFallSpeed = floating ? -grav.y : 0f;
            var run = inp.Dodge.Held && this.Sim.DodgeHold >= 10f; // held: run, not roll
            // Only a floating player can reach sprint speed in the air; everyone else is held to
            // run speed. Floating also steers far harder (accel 12 against 2.5).
            this.Sim.AirSpeed = floating ? run ? CaldeNia.Sim.ErData.SPRINT_SPEED : CaldeNia.Sim.ErData.RUN_SPEED
                                         : CaldeNia.Sim.ErData.RUN_SPEED;
            this.Sim.AirAccel = floating ? 12f : 2.5f;

            // Starts from the status-effect speed multiplier, reduced by the deep-snow fraction.
            // With status 1.0 and snow 0.3, gear is 0.7.
            var gear = this.StatusSpeed() * (1f - this.DeepSnow());
            if (this._vp.IsEncumbered())
            {
                // When encumbered, movement is cut to the crouch-speed share of run speed.
                gear *= this._vp.HaveStamina()
                    ? this._vp.m_crouchSpeed / CaldeNia.Sim.ErData.RUN_SPEED
                    : 0f;                                         // no dash without spare stamina
                // The encumbrance drain is charged only while actually moving on the ground,
                // scaled by the tick length.
                if (this.Sim.State == CaldeNia.Sim.StateKind.Ground && this.Sim.Speed > 0.1f)
                {
                    this._vp.UseStamina(this._vp.m_encumberedStaminaDrain * Dt);
                }
            }

            this.Sim.SprintScale = this.SprintScale() * gear;
            // Guard counters and crouch attacks keep full rate; every other attack starts at 0.9.
            var light = this.Sim.State == CaldeNia.Sim.StateKind.Act && this.Sim.Act.Id.IsAttack
                        && (this.Sim.Act.Id.Kind == CaldeNia.Sim.AttackKind.GuardCounter
                            || this.Sim.Act.Id.Kind == CaldeNia.Sim.AttackKind.CrouchAttack);
            // The two settings are percentages and compound. With power stance 20 and two-hand 10,
            // a normal attack gets 0.9 × 1.2 × 1.1 = 1.188.
            this.Sim.AttackRate = (light ? 1f : 0.9f)
                                  * (this.PowerStance() ? 1f + Settings.PowerStanceSpeed.Value / 100f : 1f)
                                  * (this.TwoHanding() ? 1f + Settings.TwoHandSpeed.Value / 100f : 1f);
            // In power stance a sceptre in either hand counts. Otherwise only the gripped hand
            // counts, falling back to the unarmed item.
            var sceptre = this.InPowerStance()
                ? IsSceptre(this.Right) || IsSceptre(this.Left)
                : IsSceptre((this.Sim.Grip == CaldeNia.Sim.Grip.TwoHandLeft ? this.Left : this.Right) ?? this.Unarmed);
            if (sceptre) this.Sim.AttackRate *= SCEPTRE_ATTACK_RATE;            // casting can't be rushed
            if (PovCompat.Active && !this.Remote)
            {
                var weapon = (this.Sim.Grip == CaldeNia.Sim.Grip.TwoHandLeft ? this.Left : this.Right) ?? this.Unarmed;
                // Heaviness comes from the aerial attack state when there is one, else from
                // whether the current ground attack is a heavy move.
                var airHeavy = this.Sim.AirAttackState?.Heavy
                    ?? (this.Sim.State == CaldeNia.Sim.StateKind.Act && this.Sim.Act.Id.IsAttack
                        && HeavyMove(this.Sim.Act.Id.Kind));
                this.Sim.AttackRate *= PovCompat.AttackSpeed(this._vp, weapon, airHeavy);
                this.Sim.DodgeRate = PovCompat.DodgeSpeed();
                // Rolls, roll-like moves and backsteps all count as dodging. Comparing with
                // _povDodging makes PovCompat.Dodge fire only on the tick dodging begins.
                var dodging = this.Sim.State == CaldeNia.Sim.StateKind.Act
                              && (this.Sim.Act.Id.IsRollLike || this.Sim.Act.Id.Tag == CaldeNia.Sim.ActionTag.Backstep);
                if (dodging && !this._povDodging) PovCompat.Dodge(this._vp);
                this._povDodging = dodging;
                // Remembers the last moment guard was held; PovSwingStart uses it to treat a swing
                // soon after as a guard counter.
                if (this.Blocking) this._povGuardAt = Time.time;
                PovCompat.Tick(this._vp, this.Sim.AirAttackState != null || (this.Sim.State == CaldeNia.Sim.StateKind.Act && this.Sim.Act.Id.IsAttack));
                this._povAir = this.Sim.State == CaldeNia.Sim.StateKind.Air;
                // The compat push is a velocity, so it is scaled by Dt before moving Sim.Pos.
                // Pushes under 0.01 in magnitude (0.0001 squared) are ignored.
                var push = PovCompat.Push(this._vp);
                if (push.sqrMagnitude > 0.0001f) this.Sim.Pos += Space.ToSim(push * Dt);
            }

            // The 0.1 floor keeps heavy penalties from stopping the player outright. A gear
            // modifier of -0.95 gives max(0.05, 0.1) = 0.1 before gear multiplies.
            this.Sim.MoveScale = Mathf.Max(1f + this.GearMovement(), 0.1f)
                                 * gear; // raw gear movement, as vanilla applies it
            if (PovCompat.Active && !this.Remote)
            {
                PovCompat.MoveFactors(this._vp, out var move, out var sprint);
                this.Sim.MoveScale *= move;
                this.Sim.SprintScale *= sprint;
            }

            // Wading is given the effective speed, so a faster gait loses more in water. The
            // sprint scale is adjusted before the move scale, each using its own base speed.
            this.Sim.SprintScale *= this.Wading(CaldeNia.Sim.ErData.SPRINT_SPEED * this.Sim.SprintScale);
            this.Sim.MoveScale *= this.Wading(CaldeNia.Sim.ErData.RUN_SPEED * this.Sim.MoveScale);

            // Vanilla UpdateJump's initial impulse, with every active modifier, then the
            // apex height that impulse reaches: v²/2g.
            var jump = new Vector3(0f, this._vp.m_jumpForce * (1f + this._vp.GetSkillFactor(Skills.SkillType.Jump) * 0.4f), 0f);
            this._vp.GetSEMan().ApplyStatusEffectJumpMods(ref jump);
            // Uses apex height v²/2g. The divisor is floored at 0.1 so zero or upward gravity
            // cannot divide by zero or flip the sign. For example, an impulse of 8 under gravity
            // 20 gives 64 / 40 = 1.6.
            this.Sim.JumpHeight = jump.y * jump.y / (2f * Mathf.Max(-Physics.gravity.y, 0.1f));
            if (PovCompat.Active && !this.Remote) this.Sim.JumpHeight *= PovCompat.JumpHeight();

            // Two-handers stay right-held through heavy attacks.
            this.Sim.KeepTwoHandRight = !this.Remote && !this.Ai && Hands.HeavyLocked(this.Right) && !Hands.IsPair(this.Right);
            // Remote players, AI and an empty right hand all get -1. Otherwise the value is looked
            // up from the right item and its type key.
            this.Sim.Ash = this.Remote || this.Ai || this.Right == null ? -1
                           : WeaponMovesets.AshFor(this.Right, TypeKey(this.Right));
            // Restores the grip only when no swap is in progress and the left hand is empty.
            if (this.Sim.KeepTwoHandRight && this.Sim.Grip == CaldeNia.Sim.Grip.OneHand
                && this.Sim.SwapState == null && this.Left == null)
            {
                // Mid-heavy swings keep their saved two-hand grip after an empty-hand roll dropped it.
                this.Sim.Grip = CaldeNia.Sim.Grip.TwoHandRight;
            }
        }

        // ---- swimming ---------------------------------------------------------

        // How deep the liquid reaches at the capsule centre.
        private float LiquidDepth()
        {
            // Measured from the transform position. It is zero, never negative, when the player is
            // above the liquid.
            return Mathf.Max(0f, this._vp.GetLiquidLevel() - this.transform.position.y);
        }

        // Vanilla swims when the capsule centre is at swim depth (hysteresis ~0.3m
        // for the entry grace). The mod's loop isn't the vanilla one, so it carries
        // the same judgement.
        private bool Swimming()
        {
            // An active controller needs depth beyond swim depth plus SWIM_IN to start swimming.
            // Otherwise vanilla's IsSwimming is kept while off the ground, or until depth falls to
            // swim depth minus SWIM_OUT.
            if (this.Active)
            {
                return this.LiquidDepth() > this._vp.m_swimDepth + SWIM_IN;
            }
            return this._vp.IsSwimming() && (!this._vp.IsOnGround()
                                             || this.LiquidDepth() > this._vp.m_swimDepth - SWIM_OUT);
        }

        // Shallow water: vanilla only caps the level (Character.UpdateLiquid), never speed.
        private float Wading(float speed)
        {
            var depth = this.LiquidDepth();
            // Dry ground and the s_statusEffectTared effect both leave speed untouched.
            if (depth <= 0f || this._vp.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectTared))
            {
                return 1f;
            }
            // Depth is measured against a third of the collider height and clamped to 0..1. A 1.8
            // collider and 0.3 depth give level 0.5.
            var level = Mathf.Clamp01(depth / (this._vp.GetCollider().height / 3f));
            // The slowdown grows with speed and depth and is halved when InWater. It is floored at
            // 0.1. With speed 7 and level 0.5 in water, the result is 1 − 7 × 0.5 × 0.05 = 0.825.
            return Mathf.Max(1f - speed * level * (this._vp.InWater() ? 0.05f : 0.1f), 0.1f);
        }

        // ---- deep snow ---------------------------------------------------------

        // Heightmap.GetCultivationMask gives the snow depth. Returns 0-1 like vanilla's
        // m_deepSnowSlowMax scale.
        private float DeepSnow()
        {
            var p = this.transform.position;
            var slow = 0f;
            var hm = Controller.LastHeightmap(this._vp);
            // Snow slowing applies only in DeepNorth, with a nonzero slow maximum and a known
            // heightmap.
            if (Controller.LastBiome(this._vp) == Heightmap.Biome.DeepNorth
                && this._vp.m_deepSnowSlowMax != 0f && hm != null)
            {
                // The cultivation mask value scales the maximum snow height. Snow no deeper than
                // the start height gives no slow.
                var depth = hm.GetCultivationMask(p) * this._vp.m_deepSnowSlowMaxHeight;
                if (depth > this._vp.m_deepSnowSlowStartHeight)
                {
                    // Footprint objects are spaced by m_deepSnowWalkObjDist. The stored position
                    // moves even when the player is off the heightmap and nothing spawns, so
                    // spacing restarts from there.
                    if (this._vp.m_deepSnowWalkObj != null
                        && Vector3.Distance(Controller.LastDeepSnowWalkPos(this._vp), p) > this._vp.m_deepSnowWalkObjDist)
                    {
                        if (this._vp.IsOnHeightmap())
                        {
                            UnityEngine.Object.Instantiate(this._vp.m_deepSnowWalkObj, p, this.transform.rotation);
                        }
                        // LastDeepSnowWalkPos returns by reference, so this assignment writes the
                        // stored position.
                        Controller.LastDeepSnowWalkPos(this._vp) = p;
                    }
                    // The snow surface is the last ground height plus the snow depth. Slowing
                    // applies only while the player is below that surface.
                    var groundY = Controller.LastGroundHeight(this._vp).y + depth;
                    if (p.y < groundY)
                    {
                        // Sinking is mapped from the start height to the max height. With start
                        // 0.2, max 1.0, slow max 0.5 and 0.6 below the surface, depth01 is 0.5 and
                        // slow is 0.25.
                        var depth01 = (groundY - p.y - this._vp.m_deepSnowSlowStartHeight)
                                      / (this._vp.m_deepSnowSlowMaxHeight - this._vp.m_deepSnowSlowStartHeight);
                        slow = depth01 * this._vp.m_deepSnowSlowMax;
                    }
                }
            }

            // m_snowWalkPieceRemove trim. Throttle + mask are vanilla's own.
            if (Controller.LastBiome(this._vp) == Heightmap.Biome.DeepNorth
                && Vector3.Distance(Controller.LastSnowPieceRemove(this._vp), p) > this._vp.m_snowWalkPieceDist)
            {
                Controller.LastSnowPieceRemove(this._vp) = p;
                // Results go into the shared SnowPieces buffer, so at most its length is examined.
                var n = Physics.OverlapSphereNonAlloc(p, this._vp.m_snowWalkPieceRadius, Controller.SnowPieces, Controller.SnowPieceMask);
                for (var i = 0; i < n; i++)
                {
                    var wnt = Controller.SnowPieces[i]
                        .GetComponentInParent<WearNTear>();
                    // Only pieces with buildup above the minimum lose snow, and each one plays the
                    // effect at its own position.
                    if (wnt != null && wnt.m_snowBuildup > this._vp.m_snowWalkPieceMin)
                    {
                        wnt.ChangeSnow(-this._vp.m_snowWalkPieceRemove);
                        this._vp.m_snowWalkPiecelEffect.Create(
                            Controller.SnowPieces[i].transform.position,
                            Controller.SnowPieces[i].transform.rotation);
                    }
                }
            }
            // The clamp also turns a negative depth01 into 0; that happens when the player is
            // below the surface by less than the start height.
            return Mathf.Clamp01(slow);
        }

        // ---- ground slipperiness -----------------------------------------------

        private void Ice(CaldeNia.Sim.Vec3 before)
        {
            // Velocity now carries last tick's push, so it can't judge the ground:
            // that read as a sudden direction change on solid rock. Movement the
            // sim produced this tick gets the same slide model vanilla applies
            // under m_slippery.
            var intended = Space.ToUnity(this.Sim.Pos) - Space.ToUnity(before);
            // The goal is this tick's horizontal sim displacement turned into a velocity.
            var goal = new Vector3(intended.x, 0f, intended.z) / Dt;
            var ground = this._level.GroundCollider;
            // Sliding applies only when grounded and not in the Air state, without ice shoes. The
            // ground must be either a zero-friction collider on a slippery layer or frost ground
            // reported by PovCompat.
            if (!(!this.Sim.Airborne() && this.Sim.State != CaldeNia.Sim.StateKind.Air
                && ((ground != null && ground.material != null && ground.material.dynamicFriction <= 0f
                     && !Controller.IceShoes(this._vp) && (Controller.SlipperyMask & (1 << ground.gameObject.layer)) != 0)
                    || (!Controller.IceShoes(this._vp) && PovCompat.FrostGround(this._vp)))))
            {
                // Off slippery ground the carried velocity snaps to the goal, so no old slide
                // survives into the next icy contact.
                this._iceVel = goal;
                return;
            }

            // Vanilla Character.UpdateGroundForce, rescaled from its 50 Hz tick: drag
            // without input, steering toward the input at control rate otherwise.
            // Skating rates apply.
            const float tick = 50f / 60f;
            var skating = Controller.Skating(this._vp);
            // Skating rates take priority over the plain slippery ones. Sprinting picks the run
            // variant of each.
            var control = skating
                ? this.Sim.Sprinting ? this._vp.m_skatingControlRun : this._vp.m_skatingControl
                : this.Sim.Sprinting ? this._vp.m_slipperyControlRun : this._vp.m_slipperyControl;
            if (goal.sqrMagnitude > 0.01f)
            {
                // Steering is a lerp toward the goal at the rescaled control rate. Control 0.1
                // gives 1 − 0.9^(5/6) ≈ 0.084 per tick.
                this._iceVel = Vector3.Lerp(this._iceVel, goal, 1f - Mathf.Pow(1f - control, tick));
            }
            else
            {
                // With no input, the carried velocity decays by the braking factor raised to 5/6.
                this._iceVel *= Mathf.Pow(skating ? this._vp.m_skatingBreaking : this._vp.m_slipperyBreaking, tick);
            }
            // Sim.Pos already holds the intended move, so only the gap between the carried
            // velocity and the goal is added for this tick.
            var slide = (this._iceVel - goal) * Dt;
            this._level.Slide(ref this.Sim.Pos, CaldeNia.Space.ToSim(slide));
        }

        // ---- gear & stamina costs ----------------------------------------------

        private float StatusSpeed()
        {
            // Status effects scale a base of 1 for the current move direction.
            var speed = 1f;
            this._vp.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Space.DirToUnity(this.Sim.MoveDir));
            return speed;
        }

        private float GearMovement()
        {
            // The solo item is the left item when present. halved holds only when that item is not
            // also the right item and Hands marks it as a left weapon.
            var solo = this.Left ?? this.Right;
            var halved = solo != null && solo != this.Right && Hands.IsLeftWeapon(solo);
            // With penalties on, the full equipment modifier is used minus the halved item's
            // modifier. With them off, only positive modifiers are summed, skipping the halved
            // item.
            if (Settings.GearPenalties.Value)
            {
                return this._vp.GetEquipmentMovementModifier()
                       - (halved ? solo!.m_shared.m_movementModifier : 0f);
            }
            var sum = 0f;
            foreach (var item in this._vp.GetInventory().GetEquippedItems())
            {
                if (!halved || item != solo)
                    sum += Mathf.Max(item.m_shared.m_movementModifier, 0f);
            }
            return sum;
        }

        /// <summary>
        /// With penalties on this returns the raw equipment modifier, which still counts the halved
        /// item that GearMovement drops.
        /// </summary>
        private float GearStaminaModifier()
        {
            if (!Settings.GearPenalties.Value)
            {
                return this.GearMovement();
            }
            return this._vp.GetEquipmentMovementModifier();
        }

        // ---- sprint speed ------------------------------------------------------

        private float SprintScale()
        {
            // Two candidates are compared. The vanilla one applies the gear modifier at 1.5
            // strength and never drops below 0.
            var overload = this.GearMovement();
            var skill = 1f + this._vp.GetSkillFactor(Skills.SkillType.Run) * 0.25f; // 1.25 at 100
            var vanilla = this._vp.m_runSpeed / Mathf.Max(CaldeNia.Sim.ErData.SPRINT_SPEED, 0.01f)
                          * skill * Mathf.Max(1f + overload * 1.5f, 0f);
            var modded = Mathf.Max(1f + overload, 0.1f);
            // The second candidate keeps sprinting 10% above gear-adjusted run speed. With
            // overload -0.1, vanilla gives 0.85 strength while the floor is 0.9 × 1.1 = 0.99 of
            // run speed.
            return Mathf.Max(vanilla, CaldeNia.Sim.ErData.RUN_SPEED * modded * 1.1f / Mathf.Max(CaldeNia.Sim.ErData.SPRINT_SPEED, 0.01f));
        }

        // ---- sneaking ----------------------------------------------------------

        private void Sneak(float dt)
        {
            // With SneakStamina on, running out of stamina cancels crouching before the sneak
            // check.
            if (Settings.SneakStamina.Value && this.Sim.Crouching && !this._vp.HaveStamina())
            {
                this.Sim.Crouching = false;
            }
            if (!this.Sneaking)
            {
                return;
            }
            // When the OnSneaking hook exists under SneakStamina, it receives _vp and dt and the
            // local skill timer is skipped.
            if (Settings.SneakStamina.Value && Controller.OnSneaking != null)
            {
                Controller.OnSneaking.Invoke(this._vp, new object[] { dt });
                return;
            }
            this._sneakTimer += dt;
            // Sneak skill rises once per second of sneaking: 1 inside stealth range, 0.1
            // otherwise.
            if (this._sneakTimer > 1f)
            {
                this._sneakTimer = 0f;
                this._vp.RaiseSkill(Skills.SkillType.Sneak, BaseAI.InStealthRange(this._vp) ? 1f : 0.1f);
            }
        }

        /// <summary>
        /// Counts as sneaking only while crouched, on the ground and moving faster than 0.1.
        /// </summary>
        public bool Sneaking => this.Active && this.Sim != null && this.Sim.Crouching
                                && this.Sim.State == CaldeNia.Sim.StateKind.Ground && this.Sim.Speed > 0.1f;

        public void Catapulted()
        {
            // Read by ValheimMoves, which clears it once the player is unparented and gives move
            // input.
            this._catapulted = true;
        }

        // ---- power chopping ------------------------------------------------------

        // Holding the light attack with an axe in front of a tree keeps a short chop
        // window open.
        private bool Chopping()
        {
            if (!Settings.ValheimTreeChops.Value)
            {
                return false;
            }
            var current = Controller.RightItem(this._vp);
            // A right item that is not an axe with chop damage closes the window; -1 marks it
            // closed.
            if (current == null || current.m_shared.m_skillType != Skills.SkillType.Axes
                || current.m_shared.m_damages.m_chop <= 0f)
            {
                this._chopUntil = -1f;
                return false;
            }
            // While inactive with a vanilla attack running, an open window keeps extending. That
            // lets a held chop chain continue.
            if (!this.Active && this._vp.InAttack() && this._chopUntil > 0f)
            {
                this._chopUntil = Time.time + ChopGrace;
                return true;
            }
            // Holding light attack toward a tree, with no inventory, menu or build mode open,
            // opens the window for ChopGrace seconds.
            if (Bindings.LightHeld() && !InventoryGui.IsVisible() && !Menu.IsVisible()
                && !this._vp.InPlaceMode() && this.TreeAhead())
            {
                this._chopUntil = Time.time + ChopGrace;
            }
            return this._chopUntil > 0f && Time.time < this._chopUntil;
        }

        // The swing must be on a tree piece; anything else keeps the normal attack.
        private bool TreeAhead()
        {
            // The layer mask is built once; a negative value marks it as unset.
            if (_chopMask < 0)
            {
                _chopMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid");
            }
            // The camera's forward is flattened. A near-vertical look leaves too little length, so
            // the player's forward is used instead.
            var dir = GameCamera.instance != null
                ? GameCamera.instance.transform.forward
                : this._vp.transform.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = this._vp.transform.forward;
            }
            dir = dir.normalized;
            var origin = this._vp.transform.position + Vector3.up * 1f;
            // The 1.3 sphere is centred 1.3 ahead of a point 1 m above the feet, so it reaches
            // back to that point.
            var n = Physics.OverlapSphereNonAlloc(origin + dir * 1.3f,
                1.3f, Controller.ChopHits, _chopMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++)
            {
                var hit = Controller.ChopHits[i];
                if (hit == null)
                {
                    continue;
                }
                // Standing trees, logs and tree-type destructibles all count; the first match ends
                // the search.
                if (hit.GetComponentInParent<TreeBase>() != null || hit.GetComponentInParent<TreeLog>() != null)
                {
                    return true;
                }
                var d = hit.GetComponentInParent<Destructible>();
                if (d != null && d.m_destructibleType == DestructibleType.Tree)
                {
                    return true;
                }
            }
            return false;
        }

        // ---- movement coupling -------------------------------------------------

        // Name of whatever vanilla motion currently drives the player, or null.
        private string? ValheimMoves()
        {
            if (!this.Remote)
            {
                // A motion named by the compat layer wins over every other check.
                var driving = PovCompat.ValheimDrives();
                if (driving != null)
                {
                    return driving;
                }
            }
            // The catapult flag clears only once the player has no parent and is giving move
            // input. Until then it reports "catapult".
            if (this._catapulted && this._vp.transform.parent == null)
            {
                if (this._vp.GetMoveDir().sqrMagnitude > 0.01f)
                {
                    this._catapulted = false;
                }
            }
            if (this._catapulted)
            {
                return "catapult";
            }
            // Vagons is read statically, and any cart attached to this player means pulling.
            foreach (var vagon in (List<Vagon>)Controller.Vagons.GetValue(null))
            {
                if (vagon != null && vagon.IsAttached(this._vp))
                {
                    return "pulling";
                }
            }
            // Crafting counts only while at a station with the inventory open.
            if (this._vp.GetCurrentCraftingStation() != null && InventoryGui.IsVisible())
            {
                return "crafting";
            }
            return null;
        }

        public bool FirstDodgeThisRoll()
        {
            // Estimates when the roll began, treating F as 30 per second. Clock 10.0 at F 6 gives
            // 9.8.
            var start = this._clock - this.Sim.Act.F / 30f;
            // Starts within 0.05 s count as the same roll, so only the first call per roll returns
            // true.
            if (Mathf.Abs(start - this._lastDodgeRoll) < 0.05f)
            {
                return false;
            }
            this._lastDodgeRoll = start;
            return true;
        }

        // ---- stamina -----------------------------------------------------------

        private void Use(string what, float stamina)
        {
            this._vp.UseStamina(stamina);
            CombatLog.SpentStamina(what, stamina);
            // Sprint is charged in small per-tick amounts, so it goes to CombatLog but not to Log.
            if (what != "sprint")
            {
                this.Log.Add($"stamina: {what} {stamina:0.0}");
            }
        }

        private void RunStamina(float dt)
        {
            // Run skill lowers drain linearly down to half at full skill. Drain 10 at skill 0.5
            // gives 7.5.
            var drain = this._vp.m_runStaminaDrain
                        * Mathf.Lerp(1f, 0.5f, this._vp.GetSkillFactor(Skills.SkillType.Run));
            // A negative gear modifier raises the drain: -0.1 turns 7.5 into 8.25. The run-stamina
            // modifier is then added on the updated value.
            drain -= drain * this.GearStaminaModifier();
            drain += drain * this._vp.GetEquipmentRunStaminaModifier();
            // The Unity direction is built here with X negated.
            this._vp.GetSEMan().ModifyRunStaminaDrain(drain, ref drain,
                new Vector3(-this.Sim.MoveDir.X, 0f, this.Sim.MoveDir.Z), true);
            this.Use("sprint", dt * drain * Game.m_moveStaminaRate);
            this._runSkillTimer += dt;
            // Run skill rises once per second of sprinting, and only while stamina remains.
            if (this._runSkillTimer > 1f && this._vp.HaveStamina())
            {
                this._runSkillTimer = 0f;
                this._vp.RaiseSkill(Skills.SkillType.Run, 1f);
            }
        }

        private void JumpStamina()
        {
            // The base jump cost is scaled by 1 − gear modifier + jump-stamina modifier.
            var cost = this._vp.m_jumpStaminaUsage
                       - this._vp.m_jumpStaminaUsage * this.GearStaminaModifier()
                       + this._vp.m_jumpStaminaUsage * this._vp.GetEquipmentJumpStaminaModifier();
            this._vp.GetSEMan().ModifyJumpStaminaUsage(cost, ref cost, true);
            this.Use("jump", cost * Game.m_moveStaminaRate);
            this._vp.RaiseSkill(Skills.SkillType.Jump, 1f);
        }

        // ---- attacks -----------------------------------------------------------

        private ItemDrop.ItemData? Unarmed => this._vp.m_unarmedWeapon != null
            ? this._vp.m_unarmedWeapon.m_itemData : null;

        // Which physical item fights a given move: a paired swing takes the blade
        // nearer the active hit's sweep.
        private ItemDrop.ItemData? AttackItem(CaldeNia.Sim.ActionId id, int hit)
        {
            // Left swings and a left two-hand grip use the left item, falling back to unarmed.
            if (Combat.HandFor(this.Sim, id) == Combat.Swinging.Left
                || this.Sim.Grip == CaldeNia.Sim.Grip.TwoHandLeft)
            {
                return this.Left ?? this.Unarmed;
            }
            // A hit index of -1 skips the paired-blade choice and falls through to the right item.
            if (Combat.HandFor(this.Sim, id) == Combat.Swinging.Both && hit >= 0)
            {
                var active = this.Sim.WindowHit(hit);
                if (active != null)
                {
                    // Aims at the midpoint of the two sweep samples at index 4. The nearer blade's
                    // item is used, then the right item, then unarmed.
                    var aim = (Space.ToUnity(active.SweepA[4]) + Space.ToUnity(active.SweepB[4])) * 0.5f;
                    return (Combat.Nearer(this._rightBlade, this._leftBlade, aim)?.Item ?? this.Right) ?? this.Unarmed;
                }
            }
            return this.Right ?? this.Unarmed;
        }

        // The phase share of move stamina, relative to the light-1
        // cost the key's slot stamina was cooked against — weapons without authored stamina
        // fall back to the character-stat share of the erdata cost.
        private float AttackCost(CaldeNia.Sim.Moveset m, ItemDrop.ItemData? item, float erStamina)
        {
            // The light-1 reference comes from this moveset, or from the weapon's other moveset
            // when this one lacks Light1.
            var light = (m.Has(CaldeNia.Sim.AttackKind.Light1) ? m : new CaldeNia.Sim.Moveset(m.Weapon, false))
                        .Attack(CaldeNia.Sim.AttackKind.Light1);
            var lightTotal = light?.Hits.Sum(h => h.Stamina) ?? 0f;
            var weaponStamina = WeaponStamina(item);
            // With both totals positive, the erdata cost is rescaled to the weapon. Weapon stamina
            // 12, erStamina 10 and light total 20 give 6. Otherwise the cost is scaled by this
            // character's max stamina over MAX_STAMINA.
            return lightTotal > 0f && weaponStamina > 0f
                ? weaponStamina * erStamina / lightTotal
                : erStamina * this._vp.GetMaxStamina() / CaldeNia.Sim.ErData.MAX_STAMINA;
        }

        private void PovSwingStart(float fromF, bool wasAir)
        {
            if (!PovCompat.Active || this.Remote || this.Ai)
            {
                return;
            }
            // An aerial attack that began this tick, and was not resumed, gets its swing pose
            // immediately.
            if (this.Sim.AirAttackState is { } jump && !wasAir && !jump.Resumed)
            {
                // the attack state began this tick — swing pose for the held weapon
                var weapon = (this.Sim.Grip == CaldeNia.Sim.Grip.TwoHandLeft ? this.Left : this.Right) ?? this.Unarmed;
                PovCompat.Swing(this._vp, weapon, jump.Heavy, jump.Paired, false);
            }
            if (this.Sim.State != CaldeNia.Sim.StateKind.Act || !this.Sim.Act.Id.IsAttack)
            {
                return;
            }
            // After landing from the air, only a new strike swings. Its gate is moved just under
            // the current frame.
            if (wasAir)
            {
                if (!this.Sim.Act.NewStrike)
                {
                    return;
                }
                fromF = this.Sim.Act.F - 0.01f; // new state began this tick: take its first strike's gate
            }
            var id = this.Sim.Act.Id;
            var hits = id.Def().Hits;
            // For jump landings, the bits mark hits already swung in the air. A set bit 0 means
            // the first hit is not swung again.
            var landed = CaldeNia.Sim.Player.IsJumpLanding(id.Kind) ? CaldeNia.Sim.Player.SwingHits(id.Def()) : 0U;
            // The swing fires on the tick the first hit's From enters (fromF, F].
            if (hits.Length != 0 && (landed & 1U) == 0U && hits[0].From > fromF && hits[0].From <= this.Sim.Act.F)
            {
                // Counts as a guard counter if guard was held within the move's elapsed time plus
                // 0.25 s. Elapsed is F / (30 × AttackRate), with the rate floored at 0.1. E.g. F
                // 15 at rate 1 is 0.5 s.
                PovCompat.Swing(this._vp, this.AttackItem(id, 0), HeavyMove(id.Kind),
                    id.Kind is >= CaldeNia.Sim.AttackKind.Plunging1 and <= CaldeNia.Sim.AttackKind.Plunging21,
                    id.Kind == CaldeNia.Sim.AttackKind.GuardCounter || this._povGuardAt >= Time.time - this.Sim.Act.F / (30f * Mathf.Max(0.1f, this.Sim.AttackRate)) - 0.25f);
            }
        }

        private void ChargeAttacks(float fromF, bool wasAir)
        {
            // an aerial attack pays on the tick its state begins
            if (this.Sim.AirAttackState is { } jump && !wasAir && !jump.Resumed)
            {
                var weapon = (this.Sim.Grip == CaldeNia.Sim.Grip.TwoHandLeft ? this.Left : this.Right) ?? this.Unarmed;
                this.UseAttack($"jump attack ({weapon?.m_shared.m_name})",
                    PovCompat.Cost(this.PresetAirCost(jump.Heavy, weapon,
                        this.AttackCost(jump.Moveset, weapon, jump.Def.Stamina))));
                this.UseAttackEitr(weapon);
            }

            // an aerial combo's later strikes are charged here (no state change to catch them)
            if (this.Sim.AirAttackState is { } air && wasAir)
            {
                // A negative blow index means no later strike is due. Each later blow pays when
                // its From lies in (_wasAirF, air.F].
                var blow = CaldeNia.Sim.Player.LaterBlow(air, out var landing);
                if (blow >= 0)
                {
                    for (var i = blow; i < landing.Hits.Length; i++)
                    {
                        if (landing.Hits[i].From > this._wasAirF && landing.Hits[i].From <= air.F)
                        {
                            var weapon = (this.Sim.Grip == CaldeNia.Sim.Grip.TwoHandLeft ? this.Left : this.Right) ?? this.Unarmed;
                            this.UseAttack($"jump attack blow {i + 1} ({weapon?.m_shared.m_name})",
                                this.PresetAirCost(air.Heavy, weapon, this.AttackCost(air.Moveset, weapon, landing.Hits[i].Stamina)));
                        }
                    }
                }
            }

            if (this.Sim.State != CaldeNia.Sim.StateKind.Act || !this.Sim.Act.Id.IsAttack)
            {
                return;
            }
            // After landing, only a new strike is charged. fromF = F − 0.01 admits hits whose From
            // lies in that last 0.01 up to F, so with F 3 a hit at 3 pays and earlier hits do not.
            if (wasAir)
            {
                if (!this.Sim.Act.NewStrike)
                {
                    return;
                }
                fromF = this.Sim.Act.F - 0.01f; // landed this tick: start the ground move's clock over
            }

            var id = this.Sim.Act.Id;
            var hits = id.Def().Hits;
            var landed = CaldeNia.Sim.Player.IsJumpLanding(id.Kind) ? CaldeNia.Sim.Player.SwingHits(id.Def()) : 0U;
            for (var i = 0; i < hits.Length; i++)
            {
                // A hit pays when its From enters this tick's frame window and its bit was not
                // already paid in the air.
                if (((landed >> i) & 1U) == 0U && hits[i].From > fromF && hits[i].From <= this.Sim.Act.F)
                {
                    var weapon = this.AttackItem(id, i);
                    this.UseAttack($"{id} hit {i + 1} ({weapon?.m_shared.m_name})",
                        PovCompat.Cost(this.PresetCost(id, TalismanEffects.AttackHitCost(id, this.AttackCost(id.Moveset, weapon, hits[i].Stamina)))));
                    // Eitr is charged only with the first hit.
                    if (i == 0)
                    {
                        this.UseAttackEitr(weapon);
                    }
                }
            }
        }

        private bool CanAfford(CaldeNia.Sim.ActionId id)
        {
            var hits = id.Def().Hits;
            // Moves with hits must pass the eitr check before stamina is looked at.
            if (hits.Length != 0
                && !this.HaveAttackEitr(this.AttackItem(id, -1), id.ToString()))
            {
                return false;
            }
            // Hitless moves, and play with NegativeStamina on, skip the stamina test; skill moves
            // still need CanAffordSkill.
            if (hits.Length == 0 || Settings.NegativeStamina.Value)
            {
                return !id.IsSkill || this.CanAffordSkill(id);
            }
            var cost = this.AttackCost(id.Moveset, this.AttackItem(id, -1), hits[0].Stamina);
            // The first hit's cost plus a 0.1 margin must be on hand.
            if (this._vp.HaveStamina(cost + 0.1f))
            {
                return !id.IsSkill || this.CanAffordSkill(id);
            }
            // AI refusals are logged but flash no bar.
            if (!this.Ai)
            {
                Hud.instance?.StaminaBarEmptyFlash();
            }
            this.Log.Add($"stamina: {id} refused ({this._vp.GetStamina():0.0} < {cost:0.0})");
            return false;
        }

        // Once a sceptre move's last blow is over, tell the compat layer.
        private void SceptreBlowsDone()
        {
            if (this.Ai || this.Remote || !PovCompat.Active || this.Sim.State != CaldeNia.Sim.StateKind.Act
                || !this.Sim.Act.Id.IsAttack)
            {
                return;
            }
            var hits = this.Sim.Act.Id.Def().Hits;
            // Waits until F is past the last hit's To. Non-sceptre items never report.
            if (hits.Length == 0 || this.Sim.Act.F <= hits[hits.Length - 1].To)
            {
                return;
            }
            if (!IsSceptre(this.AttackItem(this.Sim.Act.Id, hits.Length - 1)))
            {
                return;
            }
            PovCompat.BlowsDone(this._vp);
        }

        private static bool IsSceptre(ItemDrop.ItemData? item)
        {
            var name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // Matches by drop prefab name: a PT_ prefix and Sceptre anywhere, in any case.
            return name != null && name.StartsWith("PT_") && name.IndexOf("Sceptre", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private float AttackEitr(ItemDrop.ItemData? item)
        {
            // AI and items without a positive attack eitr cost nothing.
            if (this.Ai || item?.m_shared?.m_attack == null || item.m_shared.m_attack.m_attackEitr <= 0f)
            {
                return 0f;
            }
            try
            {
                return EitrProbe.GetAttackEitr(this._vp, item);
            }
            catch (Exception ex)
            {
                // If the probe throws, the error is swallowed and the item's base eitr cost is
                // used.
                RhSafe.Swallowed(ex);
                return item.m_shared.m_attack.m_attackEitr;
            }
        }

        private bool HaveAttackEitr(ItemDrop.ItemData? item, string what)
        {
            var eitr = this.AttackEitr(item);
            // No cost, or enough eitr, passes. Otherwise the bar flashes and the refusal is
            // logged.
            if (eitr <= 0f || this._vp.HaveEitr(eitr))
            {
                return true;
            }
            Hud.instance?.EitrBarEmptyFlash();
            this.Log.Add($"eitr: {what} refused ({this._vp.GetEitr():0.0} < {eitr:0.0})");
            return false;
        }

        // FP a skill move spends, per its skill part.
        public static int SkillFp(CaldeNia.Sim.ActionId id)
        {
            var list = ErAshes.All;
            // Non-skill ids and an A outside ErAshes.All cost 0.
            if (!id.IsSkill || id.A >= list.Length)
            {
                return 0;
            }
            var k = list[id.A];
            switch (id.SkillPart)
            {
                // Parts 0 and 50 use FpUse.
                case 0:
                case 50:
                    return k.FpUse;
                // These parts use FpHeavy when set, else FpUse.
                case 10:
                case 20:
                case 30:
                case 40:
                case 70:
                    return k.FpHeavy > 0 ? k.FpHeavy : k.FpUse;
                // Part 60 uses FpLight when set, else FpUse.
                case 60:
                    return k.FpLight > 0 ? k.FpLight : k.FpUse;
                // Part 3 uses FpLight with no fallback, so it may be 0.
                case 3:
                    return k.FpLight;
                // Any other part costs nothing.
                default:
                    return 0;
            }
        }
    }
}
