using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// The status effect for one keepsake. It renders in Valheim's own HUD panel
    /// (StatusEffect.m_name/m_icon/GetTooltipString), so there is no bespoke GUI here.
    /// </summary>
    public class SE_Keepsake : StatusEffect
    {
        public string KeepsakeId;

        /// <summary>The icon text KeepsakeStatus supplies for this keepsake, or blank when it has none.</summary>
        public override string GetIconText()
        {
            try { return KeepsakeStatus.IconText(KeepsakeId) ?? ""; }
            catch (Exception e) { RhSafe.Swallowed(e); return ""; }
        }

        /// <summary>The hover text: our static description, then the live line KeepsakeStatus supplies.</summary>
        public override string GetTooltipString()
        {
            string tip = m_tooltip;
            try
            {
                string detail = KeepsakeStatus.Detail(KeepsakeId);
                if (!string.IsNullOrEmpty(detail)) { tip += "\n" + detail; }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            return tip;
        }
    }

    /// <summary>
    /// Cross-cutting runtime state for the keepsakes, saved through SoulsData. "Today" is in-game days,
    /// hence EnvMan.GetDay. Cooldowns are game-relative ZNet seconds.
    /// </summary>
    public static class KeepsakeStatus
    {
        // Runtime, never saved: icon and tooltip text is read by Valheim's HUD off
        // SE_Keepsake.GetIconText/GetTooltipString, which is where these surface. Functions,
        // not prebuilt strings, so the readout is live each frame instead of frozen at the moment
        // the effect spawned.
        private static readonly Dictionary<string, Func<string>> iconText = new Dictionary<string, Func<string>>();
        private static readonly Dictionary<string, Func<string>> detail = new Dictionary<string, Func<string>>();

        /// <summary>
        /// Registering the same id again replaces the earlier function.
        /// </summary>
        public static void SetIconText(string id, Func<string> f) { iconText[id] = f; }
        public static void SetDetail(string id, Func<string> f) { detail[id] = f; }

        public static string IconText(string id)
        {
            // Returns null for a null id or one with no registered function. GetIconText turns
            // that into blank.
            return id != null && iconText.TryGetValue(id, out var f) ? f() : null;
        }

        public static string Detail(string id)
        {
            return id != null && detail.TryGetValue(id, out var f) ? f() : null;
        }

        /// <summary>Current in-game day, or 0 with no session.</summary>
        public static int Day =>
            EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;

        /// <summary>
        /// The prefix keeps keepsake keys apart from other SoulsData entries.
        /// </summary>
        private static string K(string key) { return "Ks." + key; }

        public static int GetInt(string key) { return SoulsData.GetInt(K(key)); }

        public static void SetInt(string key, int v) { SoulsData.SetInt(K(key), v); }

        public static string GetString(string key) { return SoulsData.GetString(K(key)) ?? ""; }

        public static void SetString(string key, string v) { SoulsData.SetString(K(key), v); }

        // ── Day-gated "spend it today": Day 0, the default stored value, is never 0+1, so a fresh
        //    profile counts as ready with no special case. ──

        public static bool ReadyToday(string key) { return GetInt("day." + key) != Day + 1; }

        /// <summary>
        /// Stores Day + 1, not Day, so that day 0 differs from the unset default of 0.
        /// </summary>
        public static void UseToday(string key) { SetInt("day." + key, Day + 1); }

        // ── Time cooldowns, in game seconds, persisted like the day-gates. ──

        public static bool CooldownReady(string key)
        {
            // With no session running, every cooldown counts as ready.
            return ZNet.instance == null || ZNet.instance.GetTimeSeconds() >= GetDouble("cd." + key);
        }

        public static double CooldownLeft(string key)
        {
            return ZNet.instance != null ? Math.Max(0.0, GetDouble("cd." + key) - ZNet.instance.GetTimeSeconds()) : 0.0;
        }

        public static void StartCooldown(string key, double seconds)
        {
            if (ZNet.instance != null)
            {
                // Stores the absolute expiry time, not the duration, as an invariant-culture
                // string so it parses back the same under comma-decimal locales.
                SetString("cd." + key, (ZNet.instance.GetTimeSeconds() + seconds)
                    .ToString(CultureInfo.InvariantCulture));
            }
        }

        private static double GetDouble(string key)
        {
            // A missing or unparsable value reads as 0.0, which makes a never-started cooldown
            // count as ready.
            return double.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0.0;
        }

        // ── ZDO stamps: a stamp carries the keepsake's mark onto the placed object itself,
        //    so it outlives the relic that marked it. ──

        public static void Stamp(ZNetView nview, string keepsakeId)
        {
            // An invalid or null view stamps nothing.
            ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            z?.Set("rs_ks_" + keepsakeId, true);
        }

        public static bool Stamped(ZNetView nview, string keepsakeId)
        {
            ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return z != null && z.GetBool("rs_ks_" + keepsakeId, false);
        }

        public static bool Stamped(ZDO z, string keepsakeId)
        {
            return z != null && z.GetBool("rs_ks_" + keepsakeId, false);
        }

        public static string Clock(double seconds)
        {
            // Hours are rounded, minutes and seconds truncated: 7200 gives "2h", 3599 gives
            // "59:59", 125 gives "2:05".
            return seconds >= 3600 ? (seconds / 3600.0).ToString("0") + "h"
                : ((int)seconds / 60) + ":" + ((int)seconds % 60).ToString("00");
        }
    }

    public static class Keys
    {
        public static bool Down(KeyboardShortcut k)
        {
            // An empty Modifiers list passes All, so a shortcut without modifiers fires on its
            // main key alone. Other held keys do not block it, and None never fires.
            return k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey) && k.Modifiers.All(Input.GetKey);
        }
    }
}
