/*
 * Adds a lock-on, an equip-load system, poise and a durability refund to the local player's
 * combat, through Harmony patches and one MonoBehaviour. LockOn picks an enemy and keeps it in the
 * static Target, which its patches and its reticle read. While a lock is held, the mouse-look
 * prefix turns the player's yaw and pitch toward a smoothed aim point and skips the game's own
 * mouse look. EquipLoad sets a load class from equipped weight against a maximum that grows with
 * strength, and its dodge patches use that class to block rolls, cut invincibility short or change
 * the roll's animation speed. The stagger prefix and the durability patches act only for
 * Player.m_localPlayer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace IxleVik
{
    // ================= Lock-on =================
    public class LockOn : MonoBehaviour
    {
        /// <summary>
        /// The current lock, or null for none. Update sets and clears it, the mouse flick can
        /// switch it, and the patches and the reticle read it.
        /// </summary>
        public static Character Target;
        /// <summary>
        /// When false, Update clears Target on every frame, so no lock can be held.
        /// </summary>
        public static bool Allowed = true;
        /// <summary>
        /// Seconds the camera's line of sight has been blocked without a break. It goes back to
        /// zero whenever the target is visible.
        /// </summary>
        private static float lostSight;
        /// <summary>
        /// The horizontal mouse movement added up over one flick gesture. It is cleared when no
        /// input arrives for more than 0.35 s.
        /// </summary>
        private static float flick;
        private static float flickTime;
        private RectTransform marker;

        private static readonly AccessTools.FieldRef<Character, Quaternion> LookYaw = RhSafe.FieldRef<Character, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Player, float> LookPitch = RhSafe.FieldRef<Player, float>("m_lookPitch");
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDirRef = RhSafe.FieldRef<Character, Vector3>("m_lookDir");
        /// <summary>
        /// AccessTools.Method returns null if the method is not found, which is why the call site
        /// uses ?.Invoke.
        /// </summary>
        private static readonly MethodInfo UpdateEye = AccessTools.Method(typeof(Character), "UpdateEyeRotation");
        /// <summary>
        /// Layers that block line of sight for Visible. Character layers are not in the list, so
        /// other creatures never hide a target.
        /// </summary>
        private static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");

        // The target's centre point, smoothed so the lock does not jitter with the target's animation.
        private static Vector3 aim, aimVel;
        /// <summary>
        /// The frame that aim was last computed for. Starting at -1 forces a computation on the
        /// first call.
        /// </summary>
        private static int aimFrame = -1;
        /// <summary>
        /// The character the smoothed aim belongs to. A different Target makes AimPoint snap
        /// instead of glide.
        /// </summary>
        private static Character aimFor;

        /// <summary>The lock-on point — computed once per frame so every reader gets the same smoothed point.</summary>
        public static Vector3 AimPoint()
        {
            if (Target == null) return Vector3.zero;
            if (aimFrame == Time.frameCount) return aim;
            aimFrame = Time.frameCount;
            Vector3 want = Target.GetCenterPoint();
            // The point snaps and its velocity resets on a new target or a jump of more than 3 m
            // (sqrMagnitude 9). For example, a 4 m jump gives 16, which is over 9. Smaller moves
            // are damped over about 0.09 s.
            if (aimFor != Target || (want - aim).sqrMagnitude > 9f) { aimFor = Target; aim = want; aimVel = Vector3.zero; }
            else aim = Vector3.SmoothDamp(aim, want, ref aimVel, 0.09f, float.PositiveInfinity, Time.deltaTime);
            return aim;
        }

        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        private static class MouseLookPatch
        {
            private static bool Prefix(Player __instance, Vector2 mouseLook)
            {
                // Returning true lets the game's own mouse look run, so without a lock the mouse
                // behaves normally.
                if (Target == null || __instance != Player.m_localPlayer) return true;

                // a quick sideways mouse flick switches to the next target on that side
                if (Time.time - flickTime > 0.35f) flick = 0f;
                // The sign of the running sum sets the side: a positive sum asks Pick for side 1,
                // the next target to the right on screen.
                flick += mouseLook.x;
                flickTime = Time.time;
                if (Mathf.Abs(flick) > CombatConfig.LockOnSwitchFlick.Value)
                {
                    Character toward = Pick(__instance, Target, flick > 0f ? 1 : -1);
                    if (toward != null) Target = toward;
                    // The sum is cleared even when Pick found nothing, so another switch needs a
                    // fresh full flick.
                    flick = 0f;
                }

                // The eye height is an estimate: 1.6 m standing and 1.1 m crouching.
                Vector3 eye = __instance.transform.position + Vector3.up * (__instance.IsCrouching() ? 1.1f : 1.6f);
                Vector3 dir = AimPoint() - eye;
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                // When the aim point is almost straight above or below (less than 0.1 m
                // horizontally), LookRotation would have no usable direction. The rotation is left
                // as it is and the game's mouse look is still skipped.
                if (flat.sqrMagnitude < 0.01f) return false;

                Quaternion face = Quaternion.LookRotation(flat);
                // The slerp factor deltaTime*14 closes about 23% of the remaining angle per frame
                // at 60 fps. The clamp keeps the factor at 1 or below on long frames.
                LockOn.LookYaw.Invoke(__instance) = Quaternion.Slerp(LockOn.LookYaw.Invoke(__instance), face, Mathf.Clamp01(Time.deltaTime * 14f));

                // pitch toward the aim point, slightly looking down on it
                float pitch = Mathf.Clamp(-Mathf.Atan2(dir.y, flat.magnitude) * Mathf.Rad2Deg + 8f, -35f, 45f);
                // The pitch is the negated elevation angle plus 8°, clamped to -35..45. For a
                // target 2 m below at 10 m away, atan2(-2,10) is -11.3°, so the pitch is 19.3°.
                // The lerp factor (×8) makes pitch catch up more slowly than yaw.
                LockOn.LookPitch.Invoke(__instance) = Mathf.Lerp(LockOn.LookPitch.Invoke(__instance), pitch, Mathf.Clamp01(Time.deltaTime * 8f));

                // rebuild the eye so the look direction follows the new yaw and pitch
                try { UpdateEye?.Invoke(__instance, null); }
                catch (Exception e) { RhSafe.Swallowed(e); }
                // The stored look direction is copied from the rebuilt eye, so it agrees with the
                // new yaw and pitch. This only happens if m_eye exists.
                if (__instance.m_eye != null) LockOn.LookDirRef.Invoke(__instance) = __instance.m_eye.forward;
                // Returning false skips the original method, so while locked, mouse movement only
                // feeds the flick sum.
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
        private static class FacePatch
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                // While locked and not running, the result is forced true. While running, the
                // game's own answer stands.
                if (Target != null && __instance == Player.m_localPlayer && !__instance.IsRunning()) __result = true;
            }
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // The lock is dropped with no local player, on death, when the feature is turned off
            // in config, or when Allowed is false.
            if (p == null || p.IsDead() || !CombatConfig.LockOnEnabled.Value || !Allowed) { Target = null; return; }

            // While any text field or menu is open, the key toggle and scroll switching are
            // ignored. The checks that end a lock still run.
            bool ui = Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                      || TextInput.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen();

            // The key toggles the lock: it drops the target or grabs the enemy nearest the screen
            // centre. Pick may return null, and then the press does nothing.
            if (!ui && !p.InPlaceMode() && RuneheimCore.RhKeys.Fired(CombatConfig.LockOnKey))
                Target = Target != null ? null : Pick(p, null, 0);

            if (Target == null) return;
            Camera cam = Utils.GetMainCamera();
            float dist = Vector3.Distance(p.transform.position, Target.transform.position);
            // The lock holds 7 m past the range that Pick uses to grab. For example, with a range
            // of 20, a target is grabbed within 20 m and dropped past 27 m, so one on the edge
            // does not flicker.
            if (Target.IsDead() || !Target.gameObject.activeInHierarchy || dist > CombatConfig.LockOnRange.Value + 7f) { Target = null; return; }

            // drop the lock after a moment on a line of sight that is really blocked
            if (cam != null && !Visible(cam.transform.position, Target))
            {
                // Only a blocked view counts toward the drop, and a lock ends after more than 2 s
                // of it. A missing camera counts as visible and resets the timer.
                lostSight += Time.deltaTime;
                if (lostSight > 2f) { Target = null; return; }
            }
            else lostSight = 0f;

            // A nonzero step from LockScroll moves the lock to the nearest enemy on that side. If
            // there is none, the current target stays.
            int dir = ui || p.InPlaceMode() ? 0 : LockScroll.Step();
            if (dir != 0) { Character next = Pick(p, Target, dir); if (next != null) Target = next; }
        }

        // ================= The reticle =================
        // A focus mark drawn on the target's aim point.
        // Always-on-top, non-interactive; the dot is generated once, not a shipped asset.
        private void LateUpdate()
        {
            // The marker is built the first time the GUI host exists. Until then this returns and
            // tries again on the next frame.
            if (marker == null)
            {
                GameObject host = GUIManager.CustomGUIFront;
                if (host == null) return;
                GameObject go = new GameObject("IxleVik_LockOn", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(host.transform, false);
                marker = (RectTransform)go.transform;
                marker.sizeDelta = new Vector2(20f, 20f);
                Image img = go.GetComponent<Image>();
                img.sprite = Dot();
                // raycastTarget false keeps the mark from catching UI clicks.
                img.raycastTarget = false;
                img.color = new Color(1f, 0.93f, 0.75f, 0.95f);
            }

            Camera cam = Utils.GetMainCamera();
            bool show = Target != null && cam != null;
            Vector3 s = show ? Utils.WorldToScreenPointScaled(cam, AimPoint()) : Vector3.zero;
            // A z of zero or less means the point is behind the camera, so the mark is hidden.
            show &= s.z > 0f;

            if (marker.gameObject.activeSelf != show) marker.gameObject.SetActive(show);
            if (!show) return;

            // The root canvas's scaleFactor is needed to turn screen pixels into canvas units.
            Canvas canvas = marker.parent.GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null) return;
            // This is the offset from the screen centre divided by the scale. For example, at
            // 1920×1080 a point at (1160,540) with scale 2 gives (100,0). The Max guard avoids
            // division by zero.
            Vector2 local = (new Vector2(s.x, s.y) - new Vector2(Screen.width, Screen.height) * 0.5f) / Mathf.Max(0.0001f, canvas.scaleFactor);
            marker.anchorMin = marker.anchorMax = new Vector2(0.5f, 0.5f);
            marker.position = canvas.transform.TransformPoint(local);
            // Being the last sibling draws the mark above the other elements under the same
            // parent.
            marker.SetAsLastSibling();
        }

        private static Sprite Dot()
        {
            // The sprite is built once and shared by every later call.
            if (dot != null) return dot;
            const int n = 32;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, z + 0.5f), new Vector2(n / 2f, n / 2f));
                    // The alpha is a filled disc of radius 8.96 px (n×0.28) with a 1 px soft edge,
                    // plus a ring at 13.44 px (n×0.42) that fades over 1.5 px at 0.8 strength. A
                    // pixel 13.44 px out gets 0 + 0.8. A pixel near the centre gets 1.
                    float v = Mathf.Clamp01(n * 0.28f - dist + 0.5f) + Mathf.Clamp01(1f - Mathf.Abs(dist - n * 0.42f) / 1.5f) * 0.8f;
                    tex.SetPixel(x, z, new Color(1f, 1f, 1f, Mathf.Clamp01(v)));
                }
            tex.Apply();
            return dot = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f));
        }
        /// <summary>
        /// The cached sprite built by Dot. It is null until the first call.
        /// </summary>
        private static Sprite dot;

        private static bool Visible(Vector3 from, Character c)
        {
            Vector3 d = c.GetCenterPoint() - from;
            // The ray stops 0.5 m short of the target's centre, so geometry right at the target
            // does not count as blocking.
            return !Physics.Raycast(from, d.normalized, d.magnitude - 0.5f, Mask);
        }

        /// <summary>Nearest enemy in sight. side 0 = toward screen centre (initial grab), else the
        /// nearest one off to left/right of the current target — Souls style.</summary>
        public static Character Pick(Player p, Character from, int side)
        {
            Camera cam = Utils.GetMainCamera();
            // Without a camera there is no screen position to judge, so no target is picked.
            if (cam == null) return null;
            Character best = null;
            float bestScore = float.MaxValue;
            // The screen position of the current target. It is used only to measure the sideways
            // offset when side is nonzero.
            Vector3 ref0 = from != null ? Utils.WorldToScreenPointScaled(cam, from.GetCenterPoint()) : Vector3.zero;

            foreach (Character c in Character.GetAllCharacters())
            {
                // The player, the current target and dead characters are never candidates, so a
                // switch always moves to someone else.
                if (c == null || c == p || c == from || c.IsDead()) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                Vector3 pos = c.GetCenterPoint();
                // Range is measured between the two transforms, not between the centre points.
                float dist = Vector3.Distance(p.transform.position, c.transform.position);
                if (dist > CombatConfig.LockOnRange.Value) continue;
                Vector3 s = Utils.WorldToScreenPointScaled(cam, pos);
                // Candidates must be in front of the camera and inside the screen rectangle.
                if (s.z <= 0f || s.x < 0f || s.x > Screen.width || s.y < 0f || s.y > Screen.height) continue;
                if (!Visible(cam.transform.position, c)) continue;

                float score;
                if (side == 0)
                {
                    float centre = Vector2.Distance(s, new Vector2(Screen.width / 2f, Screen.height / 2f)) / Screen.height;
                    if (centre > CombatConfig.LockOnAimRadius.Value) continue;
                    // The offset from centre is divided by screen height, so a radius of 0.1 at
                    // 1080 px is 108 px. Each 60 m of distance weighs as much as a full screen
                    // height. For example, one enemy 0.05 off centre at 12 m scores 0.25 and beats
                    // another dead centre at 18 m, which scores 0.3.
                    score = centre + dist / 60f;
                }
                else
                {
                    float lateral = (s.x - ref0.x) * side;
                    if (lateral <= 1f) continue;
                    // Only enemies more than 1 px toward the asked side count. The smallest screen
                    // offset wins, whatever the depth, so the next neighbour is picked rather than
                    // the farthest.
                    score = lateral;
                }
                // On equal scores the first character found is kept.
                if (score < bestScore) { bestScore = score; best = c; }
            }
            return best;
        }
    }

    // ================= Equip load =================
    public static class EquipLoad
    {
        /// <summary>
        /// The sum of equipped item weights, leaving out ammo and consumables. A null player gives
        /// 0.
        /// </summary>
        public static float Weight(Player p)
        {
            float sum = 0f;
            if (p == null) return 0f;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                if (it != null && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                    && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) sum += it.GetWeight();
            return sum;
        }
        /// <summary>
        /// Reads stats[(int)Stat.Strength], so the array needs at least four entries.
        /// </summary>
        public static float Max(int[] stats) { return CombatConfig.EquipLoadBase.Value + Stats.Effective(stats[(int)Stat.Strength]) * CombatConfig.EquipLoadPerStrength.Value; }
        /// <summary>
        /// If SoulsData.Ensure fails, the ratio is 0, which classes as Light. The maximum is
        /// floored at 1 so the division is always defined.
        /// </summary>
        public static float Ratio(Player p) { return SoulsData.Ensure() ? Weight(p) / Mathf.Max(1f, Max(SoulsData.EffStats)) : 0f; }
        public static LoadClass Class(Player p)
        {
            float r = Ratio(p);
            // Each bound includes its edge value, so exactly 0.30 is still Light. For example, 45
            // over a maximum of 60 is 0.75, which is Heavy. Anything above 1.00 is Overloaded.
            if (r <= 0.30f) return LoadClass.Light;
            if (r <= 0.70f) return LoadClass.Medium;
            if (r <= 1.00f) return LoadClass.Heavy;
            return LoadClass.Overloaded;
        }
        public static string Name(LoadClass c)
        {
            switch (c)
            {
                case LoadClass.Heavy:  return "Heavy load";
                case LoadClass.Medium: return "Medium load";
                case LoadClass.Light:  return "Light load";
                // Overloaded, and any value not listed above.
                default:               return "Overloaded";
            }
        }

        private static readonly AccessTools.FieldRef<Player, float> QueuedDodge = RhSafe.FieldRef<Player, float>("m_queuedDodgeTimer");
        private static readonly AccessTools.FieldRef<Character, Animator> Anim = RhSafe.FieldRef<Character, Animator>("m_animator");

        /// <summary>
        /// Roll state shared between DodgePatch, which sets it, and RollSpeedPatch, which reads it.
        /// The class is taken once at the start, so changing gear in the middle of a roll does not
        /// change that roll.
        /// </summary>
        private static bool rolling;
        private static LoadClass rollClass;
        private static float rollStart = -1f;

        [HarmonyPatch(typeof(Player), "UpdateDodge")]
        private static class DodgePatch
        {
            private static void Prefix(Player __instance)
            {
                // The check runs only for the local player with a dodge queued, meaning a timer
                // above zero.
                if (__instance != Player.m_localPlayer || QueuedDodge.Invoke(__instance) <= 0f) return;
                // an overloaded player cannot roll at all
                if (Class(__instance) == LoadClass.Overloaded)
                {
                    // Zeroing the timer before the original method runs cancels the dodge it would
                    // have started.
                    QueuedDodge.Invoke(__instance) = 0f;
                    __instance.Message(MessageHud.MessageType.Center, "Too heavy to roll");
                }
            }

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                bool roll = __instance.InDodge();
                Animator a = Anim.Invoke(__instance);

                // This is the first frame of a roll: note the start time and the load class.
                if (roll && !rolling)
                {
                    rolling = true;
                    rollStart = Time.time;
                    rollClass = Class(__instance);
                }
                // a heavy roll loses its invincibility early
                if (roll && rollClass == LoadClass.Heavy && Time.time - rollStart > CombatConfig.HeavyRollInvincible.Value)
                    __instance.OnDodgeMortal();
                // When the roll ends, the animator speed goes back to 1. A Medium roll is skipped
                // because its target speed was already 1.
                if (!roll && rolling)
                {
                    rolling = false;
                    if (a != null && rollClass != LoadClass.Medium) a.speed = 1f;   // the speed patch is scoped to rolls
                }
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class RollSpeedPatch
        {
            private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Char = RhSafe.FieldRef<CharacterAnimEvent, Character>("m_character");
            private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> A = RhSafe.FieldRef<CharacterAnimEvent, Animator>("m_animator");

            private static void Postfix(CharacterAnimEvent __instance)
            {
                // It acts only during a roll, and only on the animator belonging to the local
                // player.
                if (!rolling || Char.Invoke(__instance) != Player.m_localPlayer) return;
                Animator a = A.Invoke(__instance);
                float target = rollClass == LoadClass.Light ? CombatConfig.LightRollSpeed.Value
                             : rollClass == LoadClass.Heavy ? CombatConfig.HeavyRollSpeed.Value : 1f;
                // A speed at or below 0.01 is left alone, and so is a speed already within 0.001
                // of the target.
                if (a != null && a.speed > 0.01f && Mathf.Abs(a.speed - target) > 0.001f) a.speed = target;   // re-asserted each fixed frame
            }
        }
    }

    // ================= Poise & armor =================
    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    internal static class PoisePatch
    {
        // Worn armour gives poise, which divides the stagger the local player takes;
        // two-handed weapons add hyper armour while attacking.
        private static void Prefix(Character __instance, ref float damage)
        {
            Player p = __instance as Player;
            // Only the local player's stagger is changed.
            if (p == null || p != Player.m_localPlayer) return;

            float poise = 0f;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
            {
                if (it == null) continue;
                ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
                if (t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                    || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder)
                    poise += it.GetArmor() * CombatConfig.PoisePerArmor.Value;
            }
            // For example, armour summing to 40 with 1 poise per armour, and a talisman multiplier
            // of 1, gives a divisor of 1.8, so stagger 10 becomes 5.56. With no armour and a
            // multiplier of 1, the damage is unchanged.
            damage = damage / ((1f + poise / 50f) * TalismanEffects.PoiseMult(false));

            // Hyper armour is applied after poise. During a two-handed attack it leaves only a
            // quarter of the stagger.
            if (CombatConfig.HyperArmor.Value && p.InAttack())
            {
                ItemDrop.ItemData w = p.GetCurrentWeapon();
                if (w != null && (w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft))
                    damage = damage * 0.25f;
            }
        }
    }

    // ================= Durability refund =================
    internal static class DurabilityRefund
    {
        private static void Refund(ItemDrop.ItemData it, float before)
        {
            // The refund gives back a fraction of the durability lost since the snapshot, capped
            // at the maximum. For example, 100 before, 96 after and a fraction of 0.5 give 98. A
            // rise or no change gives nothing back.
            if (it == null || !it.m_shared.m_useDurability) return;
            float spent = before - it.m_durability;
            if (spent > 0f) it.m_durability = Mathf.Min(it.GetMaxDurability(), it.m_durability + spent * CombatConfig.DurabilityRefund.Value);
        }

        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon = RhSafe.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner = RhSafe.FieldRef<Attack, Humanoid>("m_character");
        private static readonly MethodInfo Blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        [HarmonyPatch]
        private static class AttackPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // One prefix and postfix pair covers the projectile, area and melee attack paths.
                foreach (string m in new[] { "ProjectileAttackTriggered", "DoAreaAttack", "DoMeleeAttack" })
                    yield return AccessTools.Method(typeof(Attack), m);
            }
            private static void Prefix(Attack __instance, out float __state)
            {
                ItemDrop.ItemData w = Weapon.Invoke(__instance);
                // A value of -1 marks an attack with no weapon, so the postfix skips the refund.
                __state = w != null ? w.m_durability : -1f;
            }

            private static void Postfix(Attack __instance, float __state)
            {
                if (__state < 0f || Owner.Invoke(__instance) != Player.m_localPlayer) return;   // hook every attack path, and only the player's weapon
                Refund(Weapon.Invoke(__instance), __state);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockPatch
        {
            private static void Prefix(Humanoid __instance, out KeyValuePair<ItemDrop.ItemData, float> __state)
            {
                // The shield is looked up only for the local player. For anyone else the key is
                // null and the postfix does nothing.
                ItemDrop.ItemData shield = __instance == Player.m_localPlayer ? Blocker.Invoke(__instance, null) as ItemDrop.ItemData : null;
                __state = new KeyValuePair<ItemDrop.ItemData, float>(shield, shield != null ? shield.m_durability : 0f);
            }
            private static void Postfix(KeyValuePair<ItemDrop.ItemData, float> __state)
            {
                if (__state.Key != null) Refund(__state.Key, __state.Value);
            }
        }

        [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
        private static class ArmorPatch
        {
            private static void Prefix(Player __instance, out List<KeyValuePair<ItemDrop.ItemData, float>> __state)
            {
                __state = null;
                if (__instance != Player.m_localPlayer) return;
                // Every equipped item is snapshotted, because the method may wear any armour
                // piece. For other players the state stays null.
                __state = new List<KeyValuePair<ItemDrop.ItemData, float>>();
                foreach (ItemDrop.ItemData it in __instance.GetInventory().GetEquippedItems())
                    if (it != null) __state.Add(new KeyValuePair<ItemDrop.ItemData, float>(it, it.m_durability));
            }

            private static void Postfix(List<KeyValuePair<ItemDrop.ItemData, float>> __state)
            {
                if (__state == null) return;
                // Each item is refunded against its own snapshot. Items that lost nothing get
                // nothing back.
                foreach (KeyValuePair<ItemDrop.ItemData, float> e in __state) Refund(e.Key, e.Value);
            }
        }
    }
}
