/*
 * Harmony patches that let a controller take over motion, input, blocking, damage, stagger and
 * dodge checks for the local player and fighters, plus a left-hand weapon scheme, a pooled debug
 * hitbox drawer and a key-binding config drawer. Hands.Apply and Patches.Apply register hooks by
 * method name, and they report and skip any target that is missing or fails to patch. Most Patches
 * hooks ask Owning for an active controller and keep the vanilla result when there is none. Hands
 * uses static flags that prefixes set and postfixes clear (_showingLeft, _loading, _pickingUp), so
 * WantsLeft can tell why EquipItem is running; Patches shares _inStats and _blocking the same way.
 * Hitboxes expects Begin, then any number of Capsule calls, then End in each frame.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CaldeNia
{
    // Hand weapons in the left hand. While weapons are drawn, or when a marked one is
    // restored on load, equipping a hand weapon puts it in the left slot. A torch goes
    // left beside a right-hand weapon. Equipping over a kept hand puts that hand back.
    internal static class Hands
    {
        // Shields, torches and hand weapons.
        private static bool IsOffHand(ItemDrop.ItemData i) => i != null && (Type(i) == ItemDrop.ItemData.ItemType.Shield || Type(i) == ItemDrop.ItemData.ItemType.Torch || IsHandWeapon(i));

        /// <summary>
        /// Custom-data key on an item placed in the left hand as a weapon. EquipLeft sets it to
        /// "1", and Release and EquipPostfix remove it. During a load, WantsLeft sends only items
        /// with this key to the left hand.
        /// </summary>
        public const string LeftMark = "eldenheim.left";
        /// <summary>
        /// These field refs read and assign the private slots directly. Assigning through them runs
        /// no equip logic and does not touch m_equipped, so every write here is paired with a
        /// manual m_equipped update or a SetupEquipment call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        /// <summary>
        /// The hidden left slot holds the item that ShowHandItems brings back after the hands were
        /// hidden.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        /// <summary>
        /// Both methods are private and called through reflection. The ?.Invoke calls skip the step
        /// if the lookup returned null.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SetupEquipment = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
        private static readonly System.Reflection.MethodInfo TriggerEquipEffect = AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect");

        /// <summary>
        /// Items that EquipPrefix moves out of a slot. Harmony's __state hands them to
        /// EquipPostfix, which puts them back.
        /// </summary>
        public struct Kept { public ItemDrop.ItemData Left, Right; }

        /// <summary>
        /// This throws on a null item, so every caller checks for null first.
        /// </summary>
        private static ItemDrop.ItemData.ItemType Type(ItemDrop.ItemData i) => i.m_shared.m_itemType;

        // Knuckles punch in both fists, so they never go to the left hand.
        public static bool IsPair(ItemDrop.ItemData i) => i != null && (i.m_shared.m_skillType == Skills.SkillType.Unarmed || (i.m_shared.m_attack?.m_attackAnimation ?? "").Contains("dual"));

        /// <summary>
        /// This includes two-handed weapons. That is why HeavyLocked is checked separately wherever
        /// a two-hander must stay out of the left hand.
        /// </summary>
        public static bool IsHandWeapon(ItemDrop.ItemData i) =>
            i != null && (Type(i) == ItemDrop.ItemData.ItemType.OneHandedWeapon || Type(i) == ItemDrop.ItemData.ItemType.TwoHandedWeapon) &&
            !IsPair(i) && Controller.Playable(i);


        /// <summary>
        /// The same test as IsHandWeapon, used on whatever currently sits in the left slot.
        /// </summary>
        public static bool IsLeftWeapon(ItemDrop.ItemData left) => IsHandWeapon(left);

        /// <summary>
        /// Each target is patched on its own. If one is missing, only its feature is lost and the
        /// others still apply.
        /// </summary>
        public static void Apply(Harmony h)
        {
            // The EquipItem pair chooses left-hand equips and keeps the other hand's item across
            // vanilla's equip.
            Patch(h, typeof(Humanoid), "EquipItem", nameof(EquipPrefix), nameof(EquipPostfix));
            // The ShowHandItems pair marks the hidden left item so that its re-equip goes back to
            // the left hand.
            Patch(h, typeof(Humanoid), "ShowHandItems", nameof(ShowPrefix), nameof(ShowPostfix));
            // EquipInventoryItems and Pickup only raise and lower the flags that WantsLeft reads.
            Patch(h, typeof(Player), "EquipInventoryItems", nameof(LoadPrefix), nameof(LoadPostfix));
            Patch(h, typeof(Humanoid), "Pickup", nameof(PickupPrefix), nameof(PickupPostfix));
        }

        /// <summary>
        /// Both a prefix and a postfix name are required. A missing method or a Harmony exception
        /// is reported and the method returns without patching.
        /// </summary>
        private static void Patch(Harmony h, Type type, string method, string prefix, string postfix)
        {
            try
            {
                var m = AccessTools.Method(type, method);
                if (m == null) { Plugin.Report($"patch: {type.Name}.{method} not found (no left-hand weapons)"); return; }
                h.Patch(m, prefix: new HarmonyMethod(typeof(Hands), prefix), postfix: new HarmonyMethod(typeof(Hands), postfix));
            }
            catch (Exception e) { Plugin.Report($"patch: {type.Name}.{method} failed: {e.Message}"); }
        }

        // The hidden left item while ShowHandItems runs; it goes back to the left hand.
        private static ItemDrop.ItemData _showingLeft;

        /// <summary>
        /// Returning false skips vanilla ShowHandItems completely. _showingLeft is then never set,
        /// so no item is sent left by this path.
        /// </summary>
        private static bool ShowPrefix(Humanoid __instance)
        {
            // Hands are not shown again while the local player attacks.
            if (__instance == Player.m_localPlayer && Controller.Local != null && Controller.Local.Attacking)
                return false;
            // When ShowHandItems equips this item again, WantsLeft sees item == _showingLeft and
            // puts it in the left hand instead of letting vanilla choose the slot.
            _showingLeft = HiddenLeft(__instance);
            return true;
        }

        /// <summary>
        /// Cleared afterwards so that later, unrelated equips of the same item are not sent left.
        /// </summary>
        private static void ShowPostfix() => _showingLeft = null;

        // While inventory items load, marked weapons go back to the left hand;
        // picked-up items never go there.
        private static bool _loading;
        /// <summary>
        /// Set only for the duration of Humanoid.Pickup, so that auto-equips of picked-up items
        /// ignore the drawn-weapons rule.
        /// </summary>
        private static bool _pickingUp;
        private static void LoadPrefix() => _loading = true;
        private static void PickupPrefix() => _pickingUp = true;
        private static void PickupPostfix() => _pickingUp = false;
        private static void LoadPostfix() => _loading = false;

        // Two-handed weapons stay out of the left hand while the grip is locked.
        internal static bool HeavyLocked(ItemDrop.ItemData item) =>
            item != null && Type(item) == ItemDrop.ItemData.ItemType.TwoHandedWeapon && IxleVik.PovCompat.HeavyGripLocked;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the last clause reads: shown-left item, or (loading
        /// and marked), or (not loading, not picking up, and weapons drawn). For example, a marked
        /// sword during a load goes left even if weapons are not drawn. The same sword picked up
        /// while drawn does not. A heavy-locked two-hander already in the right hand blocks every
        /// left equip.
        /// </summary>
        private static bool WantsLeft(ItemDrop.ItemData item) => IsHandWeapon(item) && Settings.Enabled.Value &&
            !IxleVik.PovCompat.DualLocked &&
            !HeavyLocked(item) && !HeavyLocked(Player.m_localPlayer != null ? RightItem((Humanoid)Player.m_localPlayer) : null) &&
            (item == _showingLeft || _loading && item.m_customData.ContainsKey(LeftMark) || (!_loading && !_pickingUp && IxleVik.WeaponSlots.Drawing));

        /// <summary>
        /// Returning false skips vanilla EquipItem, and __result then carries EquipLeft's answer to
        /// the caller.
        /// </summary>
        private static bool EquipPrefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result, out Kept __state)
        {
            // The out parameter must be set before any return. A default Kept means the postfix
            // restores nothing.
            __state = default;
            if (!(__instance is Player p) || p != Player.m_localPlayer || item == null || !Settings.Enabled.Value) return true;
            // The hidden-left item or a drawn or marked hand weapon goes straight to the left
            // hand, and vanilla never sees it.
            if (WantsLeft(item)) { __result = EquipLeft(p, item, triggerEquipEffects); return false; }

            // Slots are read before vanilla runs. The postfix compares them with the slots vanilla
            // leaves.
            var oldLeft = LeftItem(p);
            var oldRight = RightItem(p);
            // A torch goes left beside any right-hand item that passes IsHandWeapon, including an
            // unlocked two-hander.
            if (Type(item) == ItemDrop.ItemData.ItemType.Torch && IsHandWeapon(oldRight) && !HeavyLocked(oldRight))
            {
                __result = EquipLeft(p, item, triggerEquipEffects);
                return false;
            }
            // Keep the left item across a hand-weapon equip, and the right hand
            // weapon across a shield equip.
            if (IsHandWeapon(item) && oldLeft != null && oldLeft != item && IsOffHand(oldLeft) && !HeavyLocked(item))
                __state.Left = oldLeft;
            // For example, with a sword in the right hand, equipping a shield stores the sword
            // here and empties the right slot before vanilla runs. The postfix then puts the sword
            // back.
            if (Type(item) == ItemDrop.ItemData.ItemType.Shield && IsHandWeapon(oldRight) && !HeavyLocked(oldRight))
                __state.Right = oldRight;
            // The kept slot is cleared, so vanilla leaves that item alone.
            if (__state.Left != null) LeftItem(p) = null;
            // Emptying the slot hides the item from vanilla's equip. Its m_equipped flag stays as
            // it was until the postfix sets it.
            if (__state.Right != null) RightItem(p) = null;
            // Vanilla now equips the item with the kept slot empty.
            return true;
        }

        // Put the kept items back where vanilla left their slot empty.
        private static void EquipPostfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, Kept __state)
        {
            // The left item comes back only if vanilla left the left slot empty and did not put
            // the same item on the right. Otherwise its m_equipped is synced to the real state,
            // and its mark is dropped because it no longer stays left.
            if (__state.Left != null)
                if (LeftItem(__instance) == null && RightItem(__instance) != __state.Left) { LeftItem(__instance) = __state.Left; __state.Left.m_equipped = true; }
                else { __state.Left.m_equipped = __instance.IsItemEquiped(__state.Left); __state.Left.m_customData.Remove(LeftMark); }
            // Same restore for the right hand. No mark is involved, because only left placement is
            // marked.
            if (__state.Right != null)
                if (RightItem(__instance) == null && LeftItem(__instance) != __state.Right) { RightItem(__instance) = __state.Right; __state.Right.m_equipped = true; }
                else { __state.Right.m_equipped = __instance.IsItemEquiped(__state.Right); }
            // Slots were written directly, so the visible equipment is rebuilt only when something
            // was kept.
            if (__state.Left != null || __state.Right != null)
                SetupEquipment?.Invoke(__instance, null);
            // An item that vanilla placed in the right hand loses its mark, so a later load will
            // not move it left.
            if (__result && item != null && RightItem(__instance) == item)
                item.m_customData.Remove(LeftMark);
        }

        // Equip into the left hand.
        private static bool EquipLeft(Player p, ItemDrop.ItemData item, bool effects)
        {
            // Re-equipping the current left item changes nothing and reports false.
            if (p.IsItemEquiped(item) && LeftItem(p) == item) return false;
            // An item not in the inventory, a player mid attack or dodge, or a broken durability
            // item all make the method return false before any slot changes.
            if (!p.GetInventory().ContainsItem(item) || p.InAttack() || p.InDodge()
                || (item.m_shared.m_useDurability && item.m_durability <= 0)) return false;
            // An item moving over from the right hand leaves it first.
            if (RightItem(p) == item) p.UnequipItem(item, false);
            // The current left item always goes before the new one is placed.
            p.UnequipItem(LeftItem(p), effects);
            // The right item stays only if it is a hand weapon or any one-handed weapon. Anything
            // else there, such as a two-hander rejected by IsHandWeapon, is unequipped.
            if (RightItem(p) is { } rr && !IsHandWeapon(rr) && Type(rr) != ItemDrop.ItemData.ItemType.OneHandedWeapon)
                p.UnequipItem(rr, effects);
            // This is a direct slot write, so m_equipped is set by hand.
            LeftItem(p) = item; item.m_equipped = true;
            // Only weapons are marked. A torch sent left beside a weapon is not restored left on
            // load.
            if (IsHandWeapon(item)) item.m_customData[LeftMark] = "1";
            // The visuals are rebuilt after the slot write. The optional equip effect follows,
            // with the item as its only argument.
            SetupEquipment?.Invoke(p, null);
            if (effects) TriggerEquipEffect?.Invoke(p, new object[] { item });
            return true;
        }

        // Put a left-hand weapon away, or the left item beside a two-handed weapon.
        public static void Release(Player p)
        {
            // Both slots are read before any unequip, so the two-handed check below uses the
            // original right item.
            var l = LeftItem(p);
            var r = RightItem(p);
            // A left-hand weapon is unequipped with no effects, and its mark is removed so it will
            // not return left on the next load.
            if (IsLeftWeapon(l))
            {
                p.UnequipItem(l, false);
                l.m_customData.Remove(LeftMark);
            }
            else if (l != null && r != null && Type(r) == ItemDrop.ItemData.ItemType.TwoHandedWeapon) p.UnequipItem(l, false);
        }
    }

    // Debug hitboxes drawn as pooled line renderers, one per capsule; lines left
    // unused in a frame are hidden.
    internal static class Hitboxes
    {
        /// <summary>
        /// These colours carry alpha and are drawn with the Sprites/Default material, so the lines
        /// are translucent.
        /// </summary>
        public static readonly Color Idle = new Color(0.2f, 1f, 0.3f, 0.35f);
        public static readonly Color Live = new Color(1f, 0.15f, 0.1f, 0.55f);
        public static readonly Color ErBlade = new Color(1f, 0.85f, 0.1f, 0.55f);
        public static readonly Color Iframes = new Color(0.3f, 0.8f, 1f, 0.3f);

        /// <summary>
        /// The pool only grows. _used counts the entries taken since the last Begin.
        /// </summary>
        private static readonly System.Collections.Generic.List<LineRenderer> Lines = new();
        private static Material _material;
        private static int _used;

        /// <summary>
        /// Begin only resets the count; lines are hidden later by End, so the previous frame's
        /// lines stay until then.
        /// </summary>
        public static void Begin() => _used = 0;

        /// <summary>
        /// A capsule is drawn as one thick line from a to b. The width is the diameter, so radius
        /// 0.3 gives a width of 0.6, and six cap vertices round the ends.
        /// </summary>
        public static void Capsule(Vector3 a, Vector3 b, float radius, Color color)
        {
            // A new renderer is made only when every pooled one is already in use this frame.
            if (_used == Lines.Count)
            {
                var go = new GameObject("eldenheim-hitbox");
                // The pooled objects survive scene loads, so the list keeps pointing at live
                // renderers.
                UnityEngine.Object.DontDestroyOnLoad(go);
                var line = go.AddComponent<LineRenderer>();
                // One material is created on first use and shared by every line.
                line.material = _material ??= new Material(Shader.Find("Sprites/Default"));
                line.positionCount = 2;
                line.numCapVertices = 6;
                line.useWorldSpace = true;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                Lines.Add(line);
            }
            // The index advances after the fetch, so the n-th capsule in a frame always reuses
            // pool entry n.
            var lr = Lines[_used++];
            lr.enabled = true;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startWidth = lr.endWidth = radius * 2;
            lr.startColor = lr.endColor = color;
        }

        public static void End()
        {
            // Every entry past the ones used this frame is hidden. The Unity null check skips
            // renderers that were destroyed.
            for (int i = _used; i < Lines.Count; i++)
                if (Lines[i]) Lines[i].enabled = false;
        }
    }

    // The attribute class ConfigurationManager reads by name, with the fields used here.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// A non-null CustomDrawer replaces the entry's normal editor. InputDrawer.For fills in
        /// only this field.
        /// </summary>
        public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
        public int? Order;
        public bool? Browsable;
    }

    // Config drawer for input bindings: Set listens for the next key, mouse or
    // gamepad button (Esc cancels), Default restores, and the text field edits the path.
    internal static class InputDrawer
    {
        /// <summary>
        /// Static, so only one entry across all drawers listens at a time. Clicking Set on another
        /// entry switches listening to it.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntryBase _listening;
        /// <summary>
        /// The first frame in which presses count for the listening entry.
        /// </summary>
        private static int _startFrame;

        /// <summary>
        /// Each call returns a new attributes object whose drawer captures the gamepad flag.
        /// </summary>
        public static ConfigurationManagerAttributes For(bool gamepad) => new() { CustomDrawer = entry => Draw(entry, gamepad) };

        private static void Draw(BepInEx.Configuration.ConfigEntryBase entry, bool gamepad)
        {
            // The cast assumes a string entry and would throw for any other type.
            var typed = (BepInEx.Configuration.ConfigEntry<string>)entry;
            GUILayout.BeginHorizontal();
            if (_listening == entry)
            {
                GUILayout.Label(gamepad ? "Press a gamepad button... (Esc: cancel)" : "Press a key or mouse button... (Esc: cancel)", GUILayout.ExpandWidth(true));
                // If Set is clicked on frame 100, _startFrame is 101, so presses count from frame
                // 102. This keeps the click on Set from being captured as the binding.
                if (Time.frameCount > _startFrame && Pressed(gamepad, out var path))
                {
                    // Esc returns true with a null path. Listening stops and the old value is
                    // kept.
                    if (path != null) typed.Value = path;
                    _listening = null;
                }
            }
            else
            {
                if (GUILayout.Button("Set", GUILayout.ExpandWidth(false)))
                {
                    _listening = entry;
                    _startFrame = Time.frameCount + 1;
                }
                // DefaultValue is converted with as, so a non-string default writes null.
                if (GUILayout.Button("Default", GUILayout.ExpandWidth(false))) typed.Value = typed.DefaultValue as string;
                // A null value shows as empty text. The entry is written only when the text
                // actually changed, not on every GUI pass.
                var shown = GUILayout.TextField(typed.Value ?? "", GUILayout.ExpandWidth(true));
                if (shown != typed.Value) typed.Value = shown;
            }
            GUILayout.EndHorizontal();
        }

        // Escape cancels (true with no path); otherwise the first control pressed
        // this frame gives the path.
        private static bool Pressed(bool gamepad, out string path)
        {
            // Esc is checked before any scan, so the keyboard scan can never return the Escape key
            // as a binding.
            path = null;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame) return true;
            if (gamepad)
            {
                // In gamepad mode, the first real button pressed this frame on any connected pad
                // wins.
                foreach (var pad in UnityEngine.InputSystem.Gamepad.all)
                    foreach (var control in pad.allControls)
                    {
                        // Non-button and synthetic controls are skipped, as are buttons not
                        // pressed this frame.
                        if (control is not UnityEngine.InputSystem.Controls.ButtonControl b || b.synthetic || !b.wasPressedThisFrame) continue;
                        // Stick direction buttons are skipped.
                        if (control.parent is UnityEngine.InputSystem.Controls.StickControl) continue;
                        // D-pad directions count only under the pad's own dpad control.
                        if (control.parent is UnityEngine.InputSystem.Controls.DpadControl && control.parent != pad.dpad) continue;
                        // The device part is cut off the control path. For example, pad path
                        // "/pad" and control path "/pad/buttonSouth" give "<Gamepad>/buttonSouth".
                        path = "<Gamepad>/" + control.path.Substring(pad.path.Length + 1);
                        return true;
                    }
                // Gamepad mode never falls through to the keyboard or mouse.
                return false;
            }
            if (kb != null)
                foreach (var key in kb.allKeys)
                    if (key != null && key.wasPressedThisFrame) { path = "<Keyboard>/" + key.name; return true; }
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
                foreach (var b in new[] { mouse.leftButton, mouse.rightButton, mouse.middleButton, mouse.forwardButton, mouse.backButton })
                    if (b != null && b.wasPressedThisFrame) { path = "<Mouse>/" + b.name; return true; }
            return false;
        }
    }

    internal static class Patches
    {
        /// <summary>
        /// True only while Player.UpdateStats runs. InAttack reads it to keep the vanilla answer
        /// there.
        /// </summary>
        private static bool _inStats;

        // The active controller of the local player or of a fighter.
        private static Controller Owning(Character c)
        {
            // A null result means "no active controller" for all callers, and each hook then keeps
            // the vanilla behaviour.
            if (c == null) return null;
            if (c == Player.m_localPlayer)
            {
                var l = Controller.Local;
                return l != null && l.Active ? l : null;
            }
            // Characters other than the local player are looked up through Fighters.
            var f = Fighters.Of(c);
            return f != null && f.Active ? f : null;
        }

        /// <summary>
        /// Each Try call patches one method on its own, so a missing method disables only that
        /// hook.
        /// </summary>
        public static void Apply(Harmony h)
        {
            Try(h, typeof(Character), "UpdateMotion", nameof(UpdateMotion));
            Try(h, typeof(Player), "SetControls", nameof(SetControls));
            Try(h, typeof(CharacterAnimEvent), "OnAnimatorIK", nameof(AnimatorIK));
            Try(h, typeof(CharacterAnimEvent), "UpdateHeadRotation", nameof(HeadRotation));
            Try(h, typeof(Character), "RPC_Damage", nameof(RpcDamage), nameof(RpcDamaged));
            Try(h, typeof(Humanoid), "BlockAttack", nameof(BlockStart), nameof(BlockEnd));
            Try(h, typeof(EffectList), "Create", nameof(EffectCreate));
            Try(h, typeof(Character), "Damage", nameof(Push));
            Try(h, typeof(Character), "RPC_Stagger", nameof(Stagger));
            Try(h, typeof(InventoryGui), "Update", nameof(InventoryStart));
            Try(h, typeof(Humanoid), "IsBlocking", postfix: nameof(IsBlocking));
            Try(h, typeof(Humanoid), "GetCurrentBlocker", postfix: nameof(CurrentBlocker));
            Try(h, typeof(Player), "IsDodgeInvincible", postfix: nameof(DodgeInvincible));
            Try(h, typeof(Player), "Awake", postfix: nameof(PlayerAwake));
            Try(h, typeof(Player), "InAttack", postfix: nameof(InAttack));
            Try(h, typeof(Player), "IsCrouching", postfix: nameof(IsCrouching));
            Try(h, typeof(Character), "IsSneaking", postfix: nameof(IsSneaking));
            Try(h, typeof(Player), "RPC_HitWhileDodging", nameof(HitWhileDodging));
            Try(h, typeof(Character), "OnAutoJump", nameof(AutoJump));
            Try(h, typeof(Character), "SetTempParent", postfix: nameof(TempParent));
            Try(h, typeof(Projectile), "UpdateVisual", nameof(ProjectileVisual));
            Try(h, typeof(Projectile), "OnHit", postfix: nameof(ProjectileHit));
            Try(h, typeof(MonoUpdaters), "FixedUpdate", nameof(PhysicsStep));
            Try(h, typeof(Attack), "AddHitPoint", nameof(AttackHitPoint));
            Try(h, typeof(MeleeWeaponTrail), "CustomFixedUpdate", nameof(TrailStep));
            Fighters.Apply(h);
            // UpdateStats is patched separately because it is looked up by its float parameter and
            // needs a finalizer rather than a postfix.
            try
            {
                h.Patch(AccessTools.Method(typeof(Player), "UpdateStats", new[] { typeof(float) }),
                    prefix: new HarmonyMethod(typeof(Patches), nameof(StatsStart)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(StatsEnd)));
            }
            catch (Exception e) { Plugin.Report($"patch: Player.UpdateStats failed: {e.Message}"); }
        }

        private static void StatsStart() => _inStats = true;

        /// <summary>
        /// Finalizers run even when UpdateStats throws, so _inStats is always reset. Returning
        /// __exception unchanged lets any exception propagate as before.
        /// </summary>
        private static Exception StatsEnd(Exception __exception)
        {
            _inStats = false;
            return __exception;
        }

        /// <summary>
        /// Only non-null names become Harmony methods, so a call can add any mix of prefix, postfix
        /// and finalizer.
        /// </summary>
        private static void Try(Harmony h, Type type, string method, string prefix = null, string postfix = null, string finalizer = null)
        {
            try
            {
                var m = AccessTools.Method(type, method);
                if (m == null) { Plugin.Report($"patch: {type.Name}.{method} not found"); return; }
                h.Patch(m,
                    prefix: prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
                    postfix: postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null,
                    finalizer: finalizer != null ? new HarmonyMethod(typeof(Patches), finalizer) : null);
            }
            catch (Exception e) { Plugin.Report($"patch: {type.Name}.{method} failed: {e.Message}"); }
        }

        // While the controller attacks, InAttack reads true (not during the stats update).
        private static void InAttack(Player __instance, ref bool __result)
        {
            // A true vanilla result is never turned off, and during the stats update the vanilla
            // value stands.
            if (__result || _inStats) return;
            var c = Owning(__instance);
            if (c != null && c.Attacking) __result = true;
        }

        // Crouching is the controller's simulation's.
        private static void IsCrouching(Player __instance, ref bool __result)
        {
            var c = Owning(__instance);
            // Without a simulation, the vanilla value stands.
            if (c?.Sim != null) __result = c.Sim.Crouching;
        }

        // Sneaking is the controller's.
        private static void IsSneaking(Character __instance, ref bool __result)
        {
            var c = Owning(__instance);
            // Any active controller overrides the sneaking result, whether it is true or false.
            if (c != null) __result = c.Sneaking;
        }

        // No vanilla auto-jump for controlled characters.
        private static bool AutoJump(Character __instance) => Owning(__instance) == null;

        // Thrown projectiles show their thrown model.
        private static void ProjectileVisual(Projectile __instance) => Combat.ShowThrownModel(__instance);

        /// <summary>
        /// Private Projectile flags that the OnHit postfix reads after vanilla has set them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit = RhSafe.FieldRef<Projectile, bool>("m_didHit");
        private static readonly AccessTools.FieldRef<Projectile, bool> DidBounce = RhSafe.FieldRef<Projectile, bool>("m_didBounce");
        private static void ProjectileHit(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            // Only a hit or bounce counts as the thrown item's impact.
            if (DidHit(__instance) || DidBounce(__instance)) Combat.ThrownImpact(__instance, collider, hitPoint);
        }

        // Reparenting the local player tells its controller.
        private static void TempParent(Character __instance)
        {
            // Only the local player's controller is told. Fighters are ignored here.
            if (__instance == Player.m_localPlayer) Controller.Local?.Catapulted();
        }

        // Only the first dodge of a roll reaches vanilla.
        private static bool HitWhileDodging(Player __instance)
        {
            // Returning false skips vanilla. That happens only when a simulation exists and the
            // roll has already had its first dodge.
            var c = Owning(__instance);
            return c == null || c.Sim == null || c.FirstDodgeThisRoll();
        }

        /// <summary>
        /// Every player that wakes is passed to Controller.For.
        /// </summary>
        private static void PlayerAwake(Player __instance) => Controller.For(__instance);

        // Controllers step before the fixed updates.
        private static void PhysicsStep() => Controller.BeforePhysicsStep();

        /// <summary>
        /// Vanilla trail updates are skipped for trails that Controller.TrailDrivenHere reports.
        /// </summary>
        private static bool TrailStep(MeleeWeaponTrail __instance) => !Controller.TrailDrivenHere(__instance);

        /// <summary>
        /// A hit point is dropped only if it is on the local player's own object and the local
        /// controller says the point passes under. With no local player, go is compared with null
        /// and the hit is kept.
        /// </summary>
        private static bool AttackHitPoint(GameObject go, Vector3 point) =>
            go != (Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null)
            || Controller.Local == null || !Controller.Local.PassesUnder(point);

        /// <summary>
        /// Returning false replaces vanilla motion with the controller's fixed tick, using the same
        /// dt.
        /// </summary>
        private static bool UpdateMotion(Character __instance, float dt)
        {
            var c = Owning(__instance);
            if (c == null) return true;
            c.FixedTick(dt);
            return false;
        }

        // A controlled character ignores vanilla input; otherwise a drive command
        // may steer the local player.
        private static void SetControls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            var c = Owning(__instance);
            if (c == null)
            {
                // With no active controller, a set drive vector steers only the local player and
                // also sets run.
                if (Commands.VDrive is { } vd && __instance == Player.m_localPlayer) { movedir = vd; run = Commands.VDriveRun; }
                return;
            }
            // Every input is cleared, so vanilla sees no movement, attack, block, jump, crouch,
            // run or dodge.
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }

        // No vanilla IK while the controller poses the character.
        private static bool AnimatorIK(CharacterAnimEvent __instance) =>
            !Controller.Posing(Traverse.Create(__instance).Field("m_character").GetValue<Character>());

        // No vanilla head rotation while the controller poses the character.
        private static bool HeadRotation(CharacterAnimEvent __instance) =>
            !Controller.Posing(Traverse.Create(__instance).Field("m_character").GetValue<Character>());

        // The controller decides on incoming damage and is told the health lost.
        private static bool RpcDamage(Character __instance, HitData hit, out float __state)
        {
            // Health before the hit goes to the postfix through __state.
            __state = __instance.GetHealth();
            var c = Owning(__instance);
            // If Incoming returns false, vanilla damage is skipped. The postfix still runs, so
            // Damaged then gets 0 unless health changed by other means.
            return c == null || c.Incoming(hit);
        }

        /// <summary>
        /// For example, health 100 before and 70 after reports 30 lost.
        /// </summary>
        private static void RpcDamaged(Character __instance, float __state) =>
            Owning(__instance)?.Damaged(__state - __instance.GetHealth());

        // No vanilla stagger for controlled characters.
        private static bool Stagger(Character __instance) => Owning(__instance) == null;

        /// <summary>
        /// True only between the local player's BlockAttack prefix and postfix.
        /// </summary>
        private static bool _blocking;

        private static void BlockStart(Humanoid __instance)
        {
            // The stagger percentage is read before vanilla's block runs.
            Owning(__instance)?.BlockStarting(((Character)__instance).GetStaggerPercentage());
            if (__instance == Player.m_localPlayer)
            {
                Controller.Local?.QuietParry();
                _blocking = true;
            }
        }

        // While the local player blocks, zero-damage pushes on others are dropped
        // when the setting asks for it.
        private static bool Push(Character __instance, HitData hit) =>
            !_blocking || !Settings.Enabled.Value || !Settings.RemoveBlockForce.Value
            || __instance == Player.m_localPlayer || hit.GetTotalDamage() > 0 || hit.m_pushForce <= 0f;

        /// <summary>
        /// The local player's controller gets LoudParry after the block, and _blocking is cleared.
        /// </summary>
        private static void BlockEnd(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Controller.Local?.LoudParry();
                _blocking = false;
            }
        }

        /// <summary>
        /// Every effect list created is passed to Controller.Parried.
        /// </summary>
        private static void EffectCreate(EffectList __instance)
        {
            Controller.Parried(__instance);
        }

        /// <summary>
        /// ZInput button names reset while a gamepad is used in the inventory.
        /// </summary>
        private static readonly string[] StickDirections = { "JoyLStickLeft", "JoyLStickRight", "JoyLStickUp", "JoyLStickDown" };

        // With a gamepad in the inventory, the left stick directions and (outside
        // the inventory's dialogs) the B button are reset when the settings ask.
        private static void InventoryStart(InventoryGui __instance)
        {
            // Nothing happens unless the mod is enabled, the inventory is visible and a gamepad is
            // active.
            if (!Settings.Enabled.Value || !InventoryGui.IsVisible() || !ZInput.IsGamepadActive()) return;
            if (Settings.LeftJoystickInventory.Value)
                foreach (var d in StickDirections) ZInput.ResetButtonStatus(d);
            var inv = __instance;
            // B is reset only when none of the listed panels or dialogs is open, so it can still
            // close them.
            if (Settings.DodgeInInventory.Value
                && !inv.m_trophiesPanel.activeSelf && !inv.m_achievementsPanel.gameObject.activeSelf && !inv.m_skillsDialog.gameObject.activeSelf
                && !inv.m_textsDialog.gameObject.activeSelf && !inv.m_splitDialog.IsActive && !inv.m_variantDialog.gameObject.activeSelf)
                ZInput.ResetButtonStatus("JoyButtonB");
        }


        /// <summary>
        /// Any active controller's Blocking replaces the vanilla answer, true or false.
        /// </summary>
        private static void IsBlocking(Humanoid __instance, ref bool __result)
        {
            var c = Owning(__instance);
            if (c != null) __result = c.Blocking;
        }

        // The controller's blocker, if any, replaces vanilla's.
        private static void CurrentBlocker(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            // A null controller blocker keeps vanilla's blocker.
            var c = Owning(__instance);
            if (c != null) __result = c.Blocker ?? __result;
        }

        // Dodge invincibility is the controller's simulation's.
        private static void DodgeInvincible(Player __instance, ref bool __result)
        {
            // Without a simulation, vanilla invincibility stands.
            var c = Owning(__instance);
            if (c?.Sim != null) __result = c.Sim.Invincible();
        }
    }
}
