/*
 * Declares and binds the combat settings in the Combat section of the config file. It then chains
 * to the binders of CombatConfig2, CombatConfig3 and DualWield, so one call to Bind sets up all of
 * them. The entries are static and stay null until Bind runs, so anything that reads them has to
 * run after it. This class only declares and binds the values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    // Elden Ring-style combat settings: target lock, equip load (heavy gear =
    // heavy rolls), rolling i-frames, guard stamina, hyper armor, poise from
    // armor, and durability use.
    public static class CombatConfig
    {
        public static ConfigEntry<bool> LockOnEnabled, HyperArmor;
        public static ConfigEntry<KeyboardShortcut> LockOnKey;
        public static ConfigEntry<float> LockOnRange, LockOnSwitchFlick, LockOnAimRadius;
        public static ConfigEntry<float> EquipLoadBase, EquipLoadPerStrength, LightRollSpeed, HeavyRollSpeed, HeavyRollInvincible;
        public static ConfigEntry<float> GuardStaminaRegen, PoisePerArmor, DurabilityRefund;

        public static void Bind(ConfigFile c)
        {
            LockOnEnabled = c.Bind("Combat", "Lock-on", true, "Lock the camera and your facing onto an enemy (Elden Ring).");
            LockOnKey = c.Bind("Combat", "Lock-on hotkey", new KeyboardShortcut(KeyCode.Q),
                "Lock onto the enemy nearest the middle of the screen; press again to release. Flick the mouse sideways to switch target.");
            // The lock-on shortcut is also passed to RhKeys.Register right after binding.
            RhKeys.Register(LockOnKey);
            LockOnRange = c.Bind("Combat", "Lock-on range", 25f, "Meters. The lock breaks a little beyond this.");
            LockOnSwitchFlick = c.Bind("Combat", "Lock-on switch flick", 25f, "How far the mouse must be flicked sideways to switch target.");
            // The AcceptableValueRange has BepInEx keep this radius between 0.05 and 0.5 of the
            // screen height.
            LockOnAimRadius = c.Bind("Combat", "Lock-on aim radius", 0.15f, new ConfigDescription(
                "Only creatures this close to the crosshair can be locked onto, as a share of the screen height (0.15 = within 15% of the screen's height of the middle).",
                new AcceptableValueRange<float>(0.05f, 0.5f)));
            // The base load is given at Strength 10; the per-Strength amount adds to it.
            EquipLoadBase = c.Bind("Combat", "Equip load base", 60f, "Equip load (weight of everything you wear and wield) you can carry with Strength 10.");
            EquipLoadPerStrength = c.Bind("Combat", "Equip load per Strength", 1.2f, "Extra equip load per (soft-capped) Strength point.");
            // The light and heavy roll speeds cover under 30% and 70–100% of equip load; no speed
            // setting covers the band in between.
            LightRollSpeed = c.Bind("Combat", "Light roll speed", 1.2f, "Roll animation speed under 30% equip load.");
            HeavyRollSpeed = c.Bind("Combat", "Heavy roll speed", 0.8f, "Roll animation speed between 70% and 100% equip load.");
            HeavyRollInvincible = c.Bind("Combat", "Heavy roll invincibility", 0.12f, "Seconds of invincibility in a heavy roll (light and medium rolls keep the full window).");
            GuardStaminaRegen = c.Bind("Combat", "Stamina regen while guarding", 0.35f, "Stamina regenerates this much slower while blocking (Elden Ring).");
            PoisePerArmor = c.Bind("Combat", "Poise per armor", 1f, "Poise from each point of worn armor: more poise, more hits before you are staggered.");
            HyperArmor = c.Bind("Combat", "Hyper armor", true, "Heavy (two-handed) weapons can't be interrupted mid-swing by light hits.");
            // A fraction: 0.25 means a quarter less durability is lost.
            DurabilityRefund = c.Bind("Combat", "Durability use reduction", 0.25f, "Weapons, shields and armor lose this much less durability per use or hit (user: 25%).");
            // The three chained binders run in this order, after every combat entry above is
            // bound.
            CombatConfig2.Bind(c);
            CombatConfig3.Bind(c);
            DualWield.Bind(c);
        }
    }
}
