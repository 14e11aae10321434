/*
 * Adds a key-driven two-hand grip toggle to Eldenheim by writing Eldenheim's TwoHandRight input
 * flag through reflection. Init finds Eldenheim's Bindings type, its Gather method and its
 * _pending field, then binds the key and installs GatherPostfix as a postfix on Gather. If any
 * lookup fails, it logs a warning and neither binds nor patches. Each time Gather runs, the
 * postfix first checks the following: input is being taken, no menu, console, chat or text box has
 * focus, and WeaponSlots.TakeTap returns true. Only then does it set the flag in the pending
 * input.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Switches the right-hand weapon between one- and two-handed grip with
    /// Eldenheim from a single key press.
    /// </summary>
    internal static class EldenheimTwoHand
    {
        /// <summary>
        /// Stays null unless Eldenheim is installed and every reflection lookup in Init succeeds.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// Both are resolved once in Init, and the postfix that uses them is installed only after
        /// both are non-null.
        /// </summary>
        private static FieldInfo pending, twoHandRight;

        public static void Init(Harmony harmony, ConfigFile cfg)
        {
            // Without Eldenheim, nothing is looked up, bound or patched.
            if (!EldenheimCompat.Installed) return;
            try
            {
                var bindings = EldenheimCompat.Type("Bindings");
                var gather = bindings != null
                    ? AccessTools.Method(bindings, "Gather") : null;
                pending = bindings != null ? AccessTools.Field(bindings, "_pending") : null;
                // TwoHandRight is looked up on the declared type of _pending, so a missing
                // Bindings type, field or flag each leaves this null.
                twoHandRight = pending != null
                    ? AccessTools.Field(pending.FieldType, "TwoHandRight") : null;
                if (gather == null || twoHandRight == null)
                {
                    Plugin.Log.LogWarning(
                        "Eldenheim two-hand key: Eldenheim's input not found " +
                        "(Eldenheim changed?), key is off.");
                    return;
                }
                Key = cfg.Bind("Eldenheim movesets", "Two-hand toggle key",
                    new KeyboardShortcut(KeyCode.Y),
                    "Switches your right-hand weapon between one-handed and two-handed " +
                    "grip with Eldenheim (same as holding Use and pressing Attack).");
                harmony.Patch(gather,
                    postfix: new HarmonyMethod(typeof(EldenheimTwoHand), nameof(GatherPostfix)));
            }
            catch (Exception ex)
            {
                // Any reflection or patching exception is only logged.
                Plugin.Log.LogWarning(
                    "Eldenheim two-hand key: " + ex.Message);
            }
        }

        // runs on Eldenheim's input tick
        private static void GatherPostfix(object __instance, bool takeInput, bool menuOpen)
        {
            try
            {
                // The checks short-circuit, so TakeTap is reached only while Eldenheim takes input
                // with no menu open.
                if (!takeInput || menuOpen || !EldenheimCompat.Active
                    || !WeaponSlots.TakeTap()) return;
                if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                    || TextInput.IsVisible()) return;

                // set the flag on the pending input and write the copy back
                var p = pending.GetValue(__instance);
                // If _pending holds a value type, GetValue returns a boxed copy and setting the
                // flag changes only that box, so the assignment on the next line is what makes the
                // flag reach Eldenheim.
                twoHandRight.SetValue(p, true);
                pending.SetValue(__instance, p);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }
}
