using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Records the local player's last steady grounded animator state, so attacks can be cut back
    /// to it. Hash 0 means nothing has been recorded yet, and readers skip in that case.
    /// </summary>
    internal static class Locomotion
    {
        public static int Hash;

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class Track
        {
            private static void Postfix(CharacterAnimEvent __instance)
            {
                var player = Char(__instance) as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }

                var anim = A(__instance);
                // Only a plain grounded, free state is recorded. Attacking, dodging, staggering,
                // airborne, crouching, sitting or attached states would be wrong to return to.
                if (anim == null || player.InAttack() || player.InDodge() || player.IsStaggering() ||
                    !player.IsOnGround() || player.IsCrouching() || player.IsSitting() || player.IsAttached())
                {
                    return;
                }

                // During a blend the current state is the outgoing one, so nothing is recorded.
                if (anim.IsInTransition(0))
                {
                    return;
                }

                Hash = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
            }
        }

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Char =
            RhSafe.FieldRef<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> A =
            RhSafe.FieldRef<CharacterAnimEvent, Animator>("m_animator");
    }

    // No dodging while a menu is open (mouse and keyboard only; gamepads keep vanilla rules).
    [HarmonyPatch(typeof(Player), "Dodge")]
    internal static class NoMenuDodge
    {
        private static bool Prefix(Player __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || ZInput.IsGamepadActive())
            {
                return true;
            }

            // Returning false skips vanilla Dodge while any of these screens is open.
            return !(InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() ||
                     Menu.IsVisible() || TextInput.IsVisible());
        }
    }

    // Backstep (Elden Ring): a roll with no movement input hops straight backwards, opposite
    // the look direction, at a cheaper stamina cost. The window is set here and read by the
    // stamina patch.
    [HarmonyPatch(typeof(Player), "Dodge")]
    internal static class BackstepPatch
    {
        /// <summary>
        /// This is a Time.time deadline. Any dodge stamina query before it gets the backstep
        /// discount.
        /// </summary>
        public static float Until;

        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            RhSafe.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir =
            RhSafe.FieldRef<Character, Vector3>("m_lookDir");

        private static void Prefix(Player __instance, ref Vector3 dodgeDir)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !CombatConfig3.Backstep.Value)
            {
                return;
            }

            if (MoveDir(__instance).magnitude >= 0.1f)
            {
                return; // directional roll
            }

            // The direction is flattened to horizontal and then renormalized, because dropping y
            // shortens it.
            Vector3 back = -LookDir(__instance);
            back.y = 0f;
            if (back.sqrMagnitude < 0.01f)
            {
                // Looking almost straight up or down leaves no horizontal direction, so the normal
                // roll and normal cost are kept.
                return;
            }

            dodgeDir = back.normalized;
            // The 0.6 s window covers the stamina query made for this dodge.
            Until = Time.time + 0.6f;
        }

        [HarmonyPatch(typeof(Player), "GetDodgeStaminaUse")]
        private static class StaminaPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (ReferenceEquals(__instance, Player.m_localPlayer) && Time.time < Until)
                {
                    // For example, a roll costing 15 with a setting of 0.6 becomes a backstep
                    // costing 9.
                    __result *= CombatConfig3.BackstepStamina.Value;
                }
            }
        }
    }

    // Roll out of an attack's recovery: a queued roll late in a swing stops the attack and
    // returns the animator to locomotion, so the roll can start.
    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    internal static class DodgeCancelPatch
    {
        /// <summary>
        /// This is in normalized time within the attack state.
        /// </summary>
        private const float AssumedEnd = 0.77f; // used until a swing's own end has been learned

        private static readonly AccessTools.FieldRef<Player, float> Queued =
            RhSafe.FieldRef<Player, float>("m_queuedDodgeTimer");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            RhSafe.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Character, Animator> Anim =
            RhSafe.FieldRef<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            RhSafe.FieldRef<Character, ZSyncAnimation>("m_zanim");
        private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
        /// <summary>
        /// A value of 0 means no swing is being tracked.
        /// </summary>
        private static int lastSwing;
        private static float lastSwingAt;
        private static bool cut; // the current swing was rolled: don't learn its truncated end
        /// <summary>
        /// Keyed by attack state fullPathHash, with one entry per distinct swing seen. The latest
        /// played-out end overwrites any earlier one.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> swingEnd =
            new System.Collections.Generic.Dictionary<int, float>();

        // Learn each swing's end: the last normalized time seen in the attack state before
        // the attack finished - never from a swing that was cut short by a roll.
        private static void Learn(Player p, Animator anim)
        {
            bool inAttack = p.InAttack();
            AnimatorStateInfo st = anim.GetCurrentAnimatorStateInfo(0);
            // Only a stable attack-tagged state is sampled. The % 1 keeps the fraction when a
            // looping state runs past 1.
            if (inAttack && st.tagHash == AttackTag && !anim.IsInTransition(0))
            {
                if (st.fullPathHash != lastSwing)
                {
                    cut = false;
                }

                lastSwing = st.fullPathHash;
                lastSwingAt = st.normalizedTime % 1f;
            }
            else
            {
                if (!inAttack && lastSwing != 0)
                {
                    // Ends at or below 0.3 are ignored, so a swing interrupted early doesn't teach
                    // a short end.
                    if (!cut && lastSwingAt > 0.3f) // played out: the state actually went away
                    {
                        swingEnd[lastSwing] = lastSwingAt;
                    }

                    lastSwing = 0;
                    cut = false;
                }
            }
        }

        private static void Prefix(Player __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !CombatConfig3.DodgeCancel.Value)
            {
                return;
            }

            try
            {
                var anim = Anim(__instance);
                if (anim == null)
                {
                    return;
                }

                // Learn runs before the early returns, so ends are still learned on frames with no
                // roll queued.
                Learn(__instance, anim);
                if (Queued(__instance) <= 0f || !__instance.InAttack() || __instance.InDodge() ||
                    !__instance.IsOnGround() || __instance.IsStaggering())
                {
                    return;
                }

                // A charging heavy attack is left to the feint. With no recorded locomotion state
                // there is nothing to play.
                if (AttackState.Charging || Locomotion.Hash == 0)
                {
                    return;
                }

                var st = anim.GetCurrentAnimatorStateInfo(0);
                if (anim.IsInTransition(0))
                {
                    // A transition into another attack-tagged state is a combo continuing, so it
                    // is not cut. Any other transition falls through to the current-state check.
                    if (anim.GetNextAnimatorStateInfo(0).tagHash == AttackTag)
                    {
                        return; // moving on to the next swing of a combo
                    }
                }

                if (st.tagHash != AttackTag)
                {
                    return;
                }

                // Only the trailing part of the swing can be cut.
                float end = swingEnd.TryGetValue(st.fullPathHash, out float e) ? e : AssumedEnd;
                // For example, a learned end of 0.8 with DodgeCancelFrom 0.65 allows the cut from
                // 0.52. An unlearned swing allows it from 0.77 * 0.65 = 0.50.
                if (st.normalizedTime % 1f < end * CombatConfig3.DodgeCancelFrom.Value)
                {
                    return;
                }

                // This is set before the attack is stopped, so the next Learn call discards this
                // swing's end.
                cut = true; // don't learn this cut-short end as the swing's end
                var cur = CurrentAttack(__instance);
                if (cur != null)
                {
                    cur.Stop();
                    CurrentAttack(__instance) = null;
                }

                // Speed is reset on both the synced and the local animator, because the swing may
                // have left them slowed.
                ZAnim(__instance)?.SetSpeed(1f);
                anim.speed = 1f;
                // Play jumps to the recorded state at time 0 with no blend, so the roll can start
                // at once.
                anim.Play(Locomotion.Hash, 0, 0f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Roll out of attack: " + e.Message);
            }
        }
    }

    // Locked flask drinking: no attacking, blocking or rolling while drinking.
    // Charged-attack feint: block or roll while charging a heavy attack cancels the charge.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class ControlsPatch
    {
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            RhSafe.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Character, Animator> Anim =
            RhSafe.FieldRef<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            RhSafe.FieldRef<Character, ZSyncAnimation>("m_zanim");

        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool dodge)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer))
            {
                return;
            }

            try
            {
                if (CombatConfig3.FlaskLock.Value && Flask.Drinking)
                {
                    // Holds are cleared along with presses, so a held button can't keep blocking
                    // or charging. The return skips the feint check.
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                    block = blockHold = dodge = false;
                    return;
                }

                if (CombatConfig3.Feint.Value && AttackState.Charging && (block || dodge))
                {
                    // Inputs are left as they are, so the block or roll still goes ahead after the
                    // charge is cancelled.
                    CancelCharge(__instance);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Controls: " + e.Message);
            }
        }

        private static void CancelCharge(Player p)
        {
            // Cleared first so the roll-cancel patch no longer treats the player as charging.
            AttackState.Charging = false;
            var cur = CurrentAttack(p);
            if (cur != null)
            {
                cur.Stop();
                CurrentAttack(p) = null;
            }

            ZAnim(p)?.SetSpeed(1f);
            var anim = Anim(p);
            if (anim != null)
            {
                anim.speed = 1f;
                // Without a recorded locomotion state the animator is left where it is, only with
                // its speed restored.
                if (Locomotion.Hash != 0) // back to the last locomotion state
                {
                    anim.CrossFadeInFixedTime(Locomotion.Hash, 0.12f, 0);
                }
            }

            DamageText.instance?.ShowText(DamageText.TextType.Normal, p.GetTopPoint(), "Feint", false);
        }
    }
}
