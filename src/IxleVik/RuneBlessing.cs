/*
 * Stores an on/off blessing flag in SoulsData and derives health and rune multipliers from it. It
 * also registers a named status effect that serves only as a visible marker. Register must run
 * before SetIcon, which does nothing while the effect is unset; SyncIcon then adds or removes that
 * effect on a player to match the flag.
 */
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;

namespace IxleVik
{
    public static class RuneBlessing
    {
        public const string SEName = "SE_RS_RuneBlessing";
        static StatusEffect se;

        /// <summary>
        /// If Ensure fails, the blessing reads as inactive whatever value is stored.
        /// </summary>
        public static bool Active { get { return SoulsData.Ensure() && SoulsData.GetInt("RuneBlessing") == 1; } }
        public static void Set(bool on) { SoulsData.SetInt("RuneBlessing", on ? 1 : 0); }

        /// <summary>
        /// When inactive both multipliers are 1, so multiplying by them leaves values unchanged;
        /// active, 100 runes become 125.
        /// </summary>
        public static float HealthMult { get { return Active ? 1.10f : 1f; } }
        public static float RuneMult { get { return Active ? 1.25f : 1f; } }
        public static int Hash { get { return SEName.GetStableHashCode(); } }

        public static void Register() {
            se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = SEName;
            se.m_name = "Rune Blessing";
            se.m_tooltip = "+10% max health and +25% runes from kills until you die.";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        public static void SetIcon(Sprite icon) {
            if (se != null) { se.m_icon = icon; }
        }

        // The blessing is stored state, so the status icon on the character
        // is added or removed to match it.
        public static void SyncIcon(Player p) {
            SEMan s = p?.GetSEMan();
            if (s == null) { return; }
            // Checking presence first makes repeated calls harmless: nothing is added twice or
            // removed when absent.
            bool on = s.HaveStatusEffect(Hash);
            if (Active && !on) {
                s.AddStatusEffect(Hash, false, 0, 0f, -1);
            } else if (!Active && on) {
                s.RemoveStatusEffect(Hash, false);
            }
        }
    }
}
