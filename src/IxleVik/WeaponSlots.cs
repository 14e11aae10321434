/*
 * Tracks a primary and a secondary weapon for the local player by putting marker keys in each
 * item's m_customData, so the choice is stored on the items themselves. Drawing the secondary
 * equips it into the left hand and records the previous left item with PrevLeftMark, so Stow can
 * restore that item later. Two Harmony patches on Humanoid.EquipItem make any right-hand weapon
 * the local player equips the primary. While the inventory is open, they also turn equipping a
 * pairable item into setting and drawing it as the secondary. The static Drawing flag lets this
 * class's own equips bypass both patches, and AsPrimary bypasses only the redirect. Input polls
 * keys each frame: holding Hide draws the primary, holding the two-hand key toggles power stance,
 * and a short tap is recorded for TakeTap.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace IxleVik
{
    public static class WeaponSlots
    {
        /// <summary>
        /// Marker keys in m_customData; the code here only tests whether a key is present or
        /// removes it, and never reads the stored "1".
        /// </summary>
        public const string SecondaryMark = "rh_secondary";
        public const string PrevLeftMark = "rh_prevleft";
        public const string PrimaryMark = "rh_primary";
        /// <summary>
        /// Seconds a key must stay down to count as a hold rather than a tap; both the Hide hold
        /// and the two-hand key use it.
        /// </summary>
        private const float HoldTime = 0.4f;

        /// <summary>
        /// Set by Input.YKey when the two-hand key is released before HoldTime; TakeTap consumes
        /// it.
        /// </summary>
        public static bool TapPending;
        private static float tapAt;
        public static bool AsPrimary;

        /// <summary>
        /// True only while DrawSecondary is inside EquipItem, so neither EquipItem patch marks or
        /// redirects that equip.
        /// </summary>
        public static bool Drawing { get; private set; }

        /// <summary>
        /// Accessors for Humanoid's left, right and hidden right hand slots; every hand check in
        /// this class reads through them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemData> LeftF =
            RhSafe.FieldRef<Humanoid, ItemData>("m_leftItem", "IxleVik\\WeaponSlots.cs", 49);
        private static readonly AccessTools.FieldRef<Humanoid, ItemData> RightF =
            RhSafe.FieldRef<Humanoid, ItemData>("m_rightItem", "IxleVik\\WeaponSlots.cs", 50);
        private static readonly AccessTools.FieldRef<Humanoid, ItemData> HiddenRightF =
            RhSafe.FieldRef<Humanoid, ItemData>("m_hiddenRightItem", "IxleVik\\WeaponSlots.cs", 118);
        /// <summary>
        /// Found by reflection and may be null, which DrawPrimary tolerates with a null-conditional
        /// invoke.
        /// </summary>
        private static readonly MethodInfo ShowHands = AccessTools.Method(typeof(Humanoid), "ShowHandItems");

        /// <summary>
        /// Consumes a tap at most once: the flag is cleared whether or not it counts. For example,
        /// a tap at 10.0 s read at 10.2 s returns true, but read at 10.4 s it returns false.
        /// </summary>
        public static bool TakeTap()
        {
            bool tapped = TapPending && Time.time - tapAt < 0.3f;
            TapPending = false;
            return tapped;
        }

        public static ItemData Secondary(Player p)
        {
            if (p is null)
                return null;
            Inventory inventory = p.GetInventory();
            if (inventory is null)
                return null;
            // SetSecondary clears this mark from every other item before marking one, so the first
            // match is the secondary.
            return inventory.GetAllItems().FirstOrDefault(i => i != null && i.m_customData.ContainsKey(SecondaryMark));
        }

        public static bool CanBeSecondary(ItemData i)
        {
            return i != null && DualWield.Pairable(i);
        }

        /// <summary>
        /// Makes item the only secondary, or with null just clears the secondary. Returns false
        /// only for a null player, or for an item that fails CanBeSecondary, which also shows a
        /// message.
        /// </summary>
        public static bool SetSecondary(Player p, ItemData item)
        {
            if (p == null)
                return false;
            if (item != null && !CanBeSecondary(item))
            {
                p.Message(MessageHud.MessageType.Center, "That can't be a secondary weapon");
                return false;
            }
            ItemData left = LeftItem(p);
            foreach (ItemData other in p.GetInventory().GetAllItems())
            {
                // Remove runs for every other item and returns true only when the mark was there.
                // The quiet Stow therefore happens only if the old secondary is the weapon now
                // drawn in the left hand, and the earlier left item comes back.
                if (other != null && other != item && other.m_customData.Remove(SecondaryMark) && other == left && IsWeapon(left))
                    Stow(p, true);
            }
            if (item == null)
                return true;
            // The new secondary leaves the right hand and loses PrimaryMark, so Primary no longer
            // returns it.
            if (RightItem(p) == item)
                p.UnequipItem(item, true);
            item.m_customData.Remove(PrimaryMark);
            item.m_customData[SecondaryMark] = "1";
            return true;
        }

        public static ItemData LeftItem(Humanoid h)
        {
            return LeftF.Invoke(h);
        }

        public static ItemData RightItem(Humanoid h)
        {
            return RightF.Invoke(h);
        }

        private static bool IsWeapon(ItemData i)
        {
            return i != null && (i.m_shared.m_itemType == ItemData.ItemType.OneHandedWeapon
                || i.m_shared.m_itemType == ItemData.ItemType.TwoHandedWeapon);
        }

        public static bool DualWielding(Player p)
        {
            return p != null && IsWeapon(RightItem(p)) && IsWeapon(LeftItem(p));
        }

        /// <summary>
        /// Hold action of the two-hand key: stows the secondary when both hands hold weapons,
        /// otherwise tries to draw it with messages. Ignored while dead, attacking or dodging.
        /// </summary>
        public static void Toggle(Player p)
        {
            if (p == null || p.IsDead() || p.InAttack() || p.InDodge())
                return;
            if (DualWielding(p))
            {
                Stow(p, false);
                return;
            }
            DrawSecondary(p, false);
        }

        /// <summary>
        /// Puts the secondary in the left hand beside the right-hand weapon. Each failed check
        /// returns false and, unless quiet, says why on screen.
        /// </summary>
        public static bool DrawSecondary(Player p, bool quiet)
        {
            ItemData secondary = Secondary(p);
            if (secondary == null)
            {
                if (!quiet)
                    p.Message(MessageHud.MessageType.Center, "No secondary weapon: put one in the Secondary slot");
                return false;
            }
            if (PovCompat.DualLocked)
            {
                if (!quiet)
                    p.Message(MessageHud.MessageType.Center, "Power stance needs Path of Valheiman's Free Pair mastery");
                return false;
            }
            ItemData right = RightItem(p);
            if (!IsWeapon(right))
            {
                if (!quiet)
                    p.Message(MessageHud.MessageType.Center, "Draw your primary weapon first");
                return false;
            }
            if (CaldeNia.Hands.HeavyLocked(right) || CaldeNia.Hands.HeavyLocked(secondary))
            {
                if (!quiet)
                    p.Message(MessageHud.MessageType.Center, "Holding a two-handed weapon in one hand needs Path of Valheiman's Heavy Grip mastery");
                return false;
            }
            if (!DualWield.Pairable(right))
            {
                if (!quiet)
                    p.Message(MessageHud.MessageType.Center, "Bows and magic weapons can't have a secondary");
                return false;
            }
            // Nothing to equip when the secondary is already in a hand: true if it sits in the
            // left hand, false if it is the right-hand weapon.
            if (secondary == right || LeftItem(p) == secondary)
                return LeftItem(p) == secondary;

            // Only the current left item keeps PrevLeftMark, so Stow knows what to re-equip. Marks
            // left over from earlier draws are cleared first.
            ItemData previousLeft = LeftItem(p);
            foreach (ItemData item in p.GetInventory().GetAllItems())
                item?.m_customData.Remove(PrevLeftMark);
            if (previousLeft != null)
                previousLeft.m_customData[PrevLeftMark] = "1";

            // Drawing keeps both patches out of this equip, and finally resets it even if
            // EquipItem throws.
            Drawing = true;
            try
            {
                p.EquipItem(secondary, true);
            }
            finally
            {
                Drawing = false;
            }

            // Success is judged by what actually ends up in the left hand. On failure the left
            // item was never replaced, so its restore mark is dropped.
            if (LeftItem(p) == secondary)
            {
                p.Message(MessageHud.MessageType.TopLeft, "Power stance");
                return true;
            }
            if (previousLeft != null)
                previousLeft.m_customData.Remove(PrevLeftMark);
            if (!quiet)
                p.Message(MessageHud.MessageType.Center, "These two can't be held together");
            return false;
        }

        /// <summary>
        /// Sets the secondary and draws it at once if the right hand holds a weapon; otherwise only
        /// tells the player. A null item still clears the old secondary through SetSecondary, but
        /// returns false.
        /// </summary>
        public static bool PlaceSecondary(Player p, ItemData item)
        {
            if (!SetSecondary(p, item) || item == null)
                return false;
            if (IsWeapon(RightItem(p)))
                DrawSecondary(p, false);
            else
                p.Message(MessageHud.MessageType.TopLeft, "Secondary set: it comes out beside your primary (hold R or Y)");
            return true;
        }

        /// <summary>
        /// Reverses DrawSecondary: unequips a left-hand weapon, then re-equips the item carrying
        /// PrevLeftMark if it isn't equipped already. The mark is removed either way.
        /// </summary>
        private static void Stow(Player p, bool quiet)
        {
            ItemData left = LeftItem(p);
            if (IsWeapon(left))
                p.UnequipItem(left, true);
            ItemData previousLeft = p.GetInventory().GetAllItems().FirstOrDefault(i => i != null && i.m_customData.ContainsKey(PrevLeftMark));
            if (previousLeft != null)
            {
                previousLeft.m_customData.Remove(PrevLeftMark);
                if (!previousLeft.m_equipped)
                    p.EquipItem(previousLeft, true);
            }
            if (!quiet)
                p.Message(MessageHud.MessageType.TopLeft, "Secondary put away");
        }

        /// <summary>
        /// Prefers the item carrying PrimaryMark even when it isn't in hand. Falls back to a weapon
        /// in the right hand, else null.
        /// </summary>
        public static ItemData Primary(Player p)
        {
            if (p == null)
                return null;
            ItemData marked = p.GetInventory().GetAllItems().FirstOrDefault(i => i != null && i.m_customData.ContainsKey(PrimaryMark));
            if (marked != null)
                return marked;
            ItemData right = RightItem(p);
            if (!IsWeapon(right))
                return null;
            return right;
        }

        /// <summary>
        /// Moves PrimaryMark onto item and clears it from everything else; null just clears all of
        /// them. The item also stops being the secondary.
        /// </summary>
        public static void SetPrimary(Player p, ItemData item)
        {
            if (p == null)
                return;
            foreach (ItemData other in p.GetInventory().GetAllItems())
            {
                if (other != null && other != item)
                    other.m_customData.Remove(PrimaryMark);
            }
            if (item == null)
                return;
            item.m_customData[PrimaryMark] = "1";
            item.m_customData.Remove(SecondaryMark);
        }

        /// <summary>
        /// AsPrimary makes FillSecondary let this equip through, so the item goes to the right hand
        /// instead of becoming a secondary again.
        /// </summary>
        public static void EquipAsPrimary(Player p, ItemData item)
        {
            if (p == null || item == null)
                return;
            AsPrimary = true;
            try
            {
                item.m_customData.Remove(SecondaryMark);
                if (RightItem(p) != item)
                    p.EquipItem(item, true);
            }
            finally
            {
                AsPrimary = false;
            }
        }

        /// <summary>
        /// Steps the right hand to the next weapon in grid order, row first and then column,
        /// skipping the secondary. When PovPad is available, only row 0 counts.
        /// </summary>
        public static void CycleRight(Player p)
        {
            if (p == null || p.IsDead() || p.InAttack() || p.InDodge())
                return;
            ItemData sec = Secondary(p);
            bool hotbarOnly = PovPad.Available;
            List<ItemData> weapons = p.GetInventory().GetAllItems()
                .Where(i => IsWeapon(i) && i != sec && (!hotbarOnly || i.m_gridPos.y == 0))
                .OrderBy(i => i.m_gridPos.y)
                .ThenBy(i => i.m_gridPos.x)
                .ToList();
            if (weapons.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, hotbarOnly ? "No weapons on your hotbar" : "No weapons in your bag");
                return;
            }
            // If the right hand is empty, the cycle continues from the marked primary.
            ItemData current = RightItem(p) ?? Primary(p);
            int index = current != null ? weapons.IndexOf(current) : -1;
            // Wraps around: with three weapons and the current one at index 2, (2+1)%3 picks index
            // 0. A current item not in the list gives IndexOf -1, so index 0 is chosen.
            ItemData next = weapons[(index + 1) % weapons.Count];
            // The next weapon is already in hand, for example when it is the only weapon in the
            // list, so nothing changes.
            if (next == RightItem(p))
                return;
            SetPrimary(p, next);
            EquipAsPrimary(p, next);
            p.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(next.m_shared.m_name));
        }

        /// <summary>
        /// Hold-Hide action: brings out the primary, then quietly tries the secondary beside it. If
        /// the primary is already in hand, only the secondary is tried.
        /// </summary>
        public static void DrawPrimary(Player p)
        {
            if (p == null || p.IsDead() || p.InAttack())
                return;
            ItemData primary = Primary(p);
            if (primary == null)
            {
                p.Message(MessageHud.MessageType.Center, "No primary weapon: put one in the Primary slot");
                return;
            }
            if (RightItem(p) == primary)
            {
                DrawSecondary(p, true);
                return;
            }
            // A primary that is only hidden is shown again through ShowHandItems rather than
            // equipped anew. Exceptions there are passed to RhSafe.Swallowed.
            if (HiddenRightF.Invoke(p) == primary)
            {
                try
                {
                    ShowHands?.Invoke(p, new object[] { false, true });
                }
                catch (System.Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\WeaponSlots.cs", 220, "DrawPrimary");
                }
            }
            else
            {
                p.EquipItem(primary, true);
            }
            // The secondary is tried only if the primary really ended up in the right hand.
            if (RightItem(p) == primary)
                DrawSecondary(p, true);
        }

        /// <summary>
        /// After any equip by the local player that leaves a weapon in the right hand, that weapon
        /// becomes the primary, except during DrawSecondary.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class MarkPrimary
        {
            private static void Postfix(Humanoid __instance, ItemData item)
            {
                try
                {
                    if (__instance == Player.m_localPlayer && !Drawing && item != null && IsWeapon(item) && RightItem(__instance) == item)
                        SetPrimary((Player)__instance, item);
                }
                catch (System.Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\WeaponSlots.cs", 148, "Postfix");
                }
            }
        }

        /// <summary>
        /// Runs before EquipItem at high priority, only while the inventory is open. Equipping a
        /// secondary candidate while a pairable weapon is in the right hand becomes SetSecondary
        /// plus DrawSecondary. Returning false skips the game's EquipItem and reports true to its
        /// caller.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class FillSecondary
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, ItemData item, ref bool __result)
            {
                try
                {
                    if (Drawing || AsPrimary || item == null || __instance != Player.m_localPlayer || !InventoryGui.IsVisible())
                        return true;
                    // A missing config entry counts as enabled; only an explicit false turns the
                    // redirect off.
                    if (DualWield.Enabled != null && !DualWield.Enabled.Value)
                        return true;
                    ItemData right = RightItem(__instance);
                    if (right == null || right == item || !IsWeapon(right) || !DualWield.Pairable(right) || !CanBeSecondary(item))
                        return true;
                    if (LeftItem(__instance) == item)
                        return true;
                    Player player = (Player)__instance;
                    SetSecondary(player, item);
                    DrawSecondary(player, false);
                    __result = true;
                    return false;
                }
                catch (System.Exception e)
                {
                    // On an exception the original EquipItem still runs.
                    Plugin.Log.LogWarning("Secondary auto-fill: " + e.Message);
                    return true;
                }
            }
        }

        /// <summary>
        /// Polls input every frame through Update, so it only works while attached to an active
        /// GameObject.
        /// </summary>
        public class Input : MonoBehaviour
        {
            private bool held;
            private bool hideHeld;
            private float lockCheckAt;
            /// <summary>
            /// -1 means no press is being timed.
            /// </summary>
            private float pressedAt = -1f;
            private float hidePressedAt = -1f;

            private void Update()
            {
                HoldR();
                YKey();
                LockCheck();
            }

            /// <summary>
            /// Runs at most every 0.5 s, only when PovCompat reports installed and the player isn't
            /// attacking. It takes away a pairing that is no longer allowed: stows power stance
            /// when DualLocked, or empties the left hand when the right-hand weapon is HeavyLocked.
            /// </summary>
            private void LockCheck()
            {
                if (Time.time < lockCheckAt)
                    return;
                lockCheckAt = Time.time + 0.5f;
                Player player = Player.m_localPlayer;
                if (player == null || !PovCompat.PovInstalled || player.InAttack())
                    return;
                if (DualWielding(player) && PovCompat.DualLocked)
                {
                    Stow(player, true);
                    player.Message(MessageHud.MessageType.Center, "Power stance needs Path of Valheiman's Free Pair mastery");
                    return;
                }
                ItemData right = RightItem(player);
                ItemData left = LeftItem(player);
                if (left != null && CaldeNia.Hands.HeavyLocked(right))
                {
                    player.UnequipItem(left, true);
                    player.Message(MessageHud.MessageType.Center, "Holding a two-handed weapon in one hand needs Path of Valheiman's Heavy Grip mastery");
                }
            }

            /// <summary>
            /// Tracks the Hide button on keyboard or gamepad. Held for HoldTime with no console,
            /// chat, text box, menu, inventory or map open, it calls DrawPrimary once per press;
            /// releasing or opening any of these resets the timer.
            /// </summary>
            private void HoldR()
            {
                Player player = Player.m_localPlayer;
                bool blocked = player == null || Console.IsVisible()
                    || (Chat.instance != null && Chat.instance.HasFocus())
                    || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen();
                if (blocked || !(ZInput.GetButton("Hide") || ZInput.GetButton("JoyHide")))
                {
                    hidePressedAt = -1f;
                    hideHeld = false;
                    return;
                }
                if (hidePressedAt < 0f)
                    hidePressedAt = Time.time;
                if (!hideHeld && Time.time - hidePressedAt >= HoldTime)
                {
                    hideHeld = true;
                    DrawPrimary(player);
                }
            }

            /// <summary>
            /// Two-hand key, from config or Y by default. Holding it for HoldTime toggles power
            /// stance once. Releasing it sooner is a tap: recorded for TakeTap, or only a message
            /// while dual wielding.
            /// </summary>
            private void YKey()
            {
                Player player = Player.m_localPlayer;
                KeyboardShortcut shortcut = EldenheimTwoHand.Key != null ? EldenheimTwoHand.Key.Value : new KeyboardShortcut(KeyCode.Y);
                if (player == null || shortcut.MainKey == KeyCode.None)
                {
                    pressedAt = -1f;
                    return;
                }
                if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                    || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()
                    || StoreGui.IsVisible())
                {
                    pressedAt = -1f;
                    return;
                }
                // A fresh press restarts the timer and clears held, so each press gives either one
                // hold or one tap.
                if (Keys.Down(shortcut))
                {
                    pressedAt = Time.time;
                    held = false;
                }
                if (pressedAt < 0f)
                    return;
                // While timing, only the main key is checked, so modifiers matter only for the
                // initial press.
                if (UnityEngine.Input.GetKey(shortcut.MainKey))
                {
                    if (!held && Time.time - pressedAt >= HoldTime)
                    {
                        held = true;
                        Toggle(player);
                    }
                    return;
                }
                if (!held)
                {
                    if (DualWielding(player))
                    {
                        player.Message(MessageHud.MessageType.TopLeft, "Can't two-hand in power stance");
                    }
                    else
                    {
                        TapPending = true;
                        tapAt = Time.time;
                    }
                }
                // Release stops the timer, so a tap is reported once and the next release without
                // a new press is ignored.
                pressedAt = -1f;
            }
        }
    }
}
