/*
 * Defines the mod's settings as BepInEx configuration entries and runs a combat preset menu over a
 * fixed list of 23 float sliders. Bind(ConfigFile) must run once before any entry is read. Before
 * each entry is bound, it moves values saved under old sections or keys into their new places in
 * the file's orphaned entries, so ConfigFile.Bind finds them. It also makes one-time value
 * changes, each guarded by a hidden revision entry, and attaches change handlers. The preset menu,
 * the sliders and three hidden saved-preset strings keep each other in step through SettingChanged
 * handlers. The _applying flag marks slider writes made by a preset rather than by the player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CaldeNia
{
    // The mod's settings.
    public static class Settings
    {
        /// <summary>
        /// Master switch, bound first in Bind. A value saved under the older "General" section is
        /// moved into GENERAL before binding, because the two section names are different strings.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Bound with no key by default (an empty KeyboardShortcut), and carried over from
        /// "General" the same way as Enabled.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ToggleKey;

        /// <summary>
        /// Read together with Dodge. With this off, one button both dodges and sprints, so a
        /// DodgeTrigger of Press leaves that button unable to sprint.
        /// </summary>
        public static ConfigEntry<bool> SeparateSprint;
        /// <summary>
        /// Bound under the key "DodgeTrigger" with Release as its default. A value saved in the old
        /// "Input - Behaviour" section carries over.
        /// </summary>
        public static ConfigEntry<DodgeTrigger> Dodge;
        /// <summary>
        /// Forced on once by the hidden "EmptyHandGuard revision" entry. A saved off from before
        /// that revision is overwritten a single time, and an off set after it is kept.
        /// </summary>
        public static ConfigEntry<bool> EmptyHandGuard;
        // Off (Elden Ring): bare hands are the BareHands moveset instead.
        public static ConfigEntry<bool> ValheimEmptyHanded;
        public static ConfigEntry<bool> BowAnimations;
        // On (Valheim-like): while guarding, the player faces the crosshair (the camera) and
        // moves sideways/back as when locked on. Off (Elden Ring): guard unlocked, faces the
        // way it moves.
        public static ConfigEntry<bool> GuardTowardCamera;
        // Unlocked: attacks aim along the camera's pitch, up to this many degrees either way
        // (the swing's reach and the upper body tilt). 0 = off.
        public static ConfigEntry<int> FreeAimVertical;
        public static ConfigEntry<bool> InstantJump;
        public static ConfigEntry<bool> LeftJoystickInventory;
        public static ConfigEntry<bool> DodgeInInventory;
        /// <summary>
        /// Pixels of mouse flick, limited to 10 to 400 by its acceptable range. Stored under the
        /// key "LockOnSwitchFlick", not the field's name.
        /// </summary>
        public static ConfigEntry<int> LockSwitchFlick;
        /// <summary>
        /// Meters, limited to 10 to 60 by its acceptable range.
        /// </summary>
        public static ConfigEntry<int> LockOnRange;
        public static ConfigEntry<bool> NoLockOnRecentre;
        public static ConfigEntry<bool> CameraAutoRotation;
        /// <summary>
        /// Stored under the key "ToggleAutoLock-On", so the file's key and the field's name differ.
        /// </summary>
        public static ConfigEntry<bool> AutoLockOn;
        /// <summary>
        /// Stored under the key "UnlockedAimAssist", not the field's name.
        /// </summary>
        public static ConfigEntry<bool> AutoTarget;
        public static ConfigEntry<bool> LockOnDot;

        /// <summary>
        /// Multiplier bound in COMBAT and carried over from "Balance". It is not one of the preset
        /// sliders, so picking a preset never changes it.
        /// </summary>
        public static ConfigEntry<float> DamageScale;
        /// <summary>
        /// Forced on once, together with StaggerPreset, by revision 2 of the preset menu in
        /// BindPresetMenu. It is bound directly, with no order and no carry-over.
        /// </summary>
        public static ConfigEntry<bool> BalancePreset;
        /// <summary>
        /// Position 0 in PresetEntries and in every preset's values; 0 to 50 percent.
        /// </summary>
        public static ConfigEntry<float> PowerStanceDamage;
        /// <summary>
        /// Position 6 in PresetEntries; 0 to 50 percent.
        /// </summary>
        public static ConfigEntry<float> PowerStanceStamina;
        /// <summary>
        /// Position 12 in PresetEntries; -30 to 30 percent, negative meaning slower.
        /// </summary>
        public static ConfigEntry<float> PowerStanceSpeed;
        /// <summary>
        /// Position 1 in PresetEntries; 0 to 100 percent.
        /// </summary>
        public static ConfigEntry<float> ChargeDamage;
        /// <summary>
        /// Position 7 in PresetEntries; 0 to 100 percent.
        /// </summary>
        public static ConfigEntry<float> ChargeStamina;
        /// <summary>
        /// Position 2 in PresetEntries; 0 to 50 percent.
        /// </summary>
        public static ConfigEntry<float> JumpLightTwoHanded;
        /// <summary>
        /// Position 3 in PresetEntries; 0 to 50 percent.
        /// </summary>
        public static ConfigEntry<float> JumpLightOneHanded;
        /// <summary>
        /// Position 4 in PresetEntries; 0 to 50 percent.
        /// </summary>
        public static ConfigEntry<float> JumpHeavy;
        /// <summary>
        /// Position 5 in PresetEntries; 0 to 50 percent.
        /// </summary>
        public static ConfigEntry<float> RunningHeavy;

        /// <summary>
        /// Forced on once, together with BalancePreset, by revision 2 of the preset menu. It is
        /// bound directly in COMBAT with no order.
        /// </summary>
        public static ConfigEntry<bool> StaggerPreset;
        /// <summary>
        /// Position 13 in PresetEntries. Every stagger slider runs from 0 to 100 percent.
        /// </summary>
        public static ConfigEntry<float> PowerStanceStagger;
        /// <summary>
        /// Position 14 in PresetEntries, and one of the two stagger values Summary shows.
        /// </summary>
        public static ConfigEntry<float> ChargeStagger;
        /// <summary>
        /// Position 15 in PresetEntries.
        /// </summary>
        public static ConfigEntry<float> JumpLightTwoHandedStagger;
        /// <summary>
        /// Position 16 in PresetEntries.
        /// </summary>
        public static ConfigEntry<float> JumpLightOneHandedStagger;
        /// <summary>
        /// Position 17 in PresetEntries, and the other stagger value Summary shows.
        /// </summary>
        public static ConfigEntry<float> JumpHeavyStagger;
        /// <summary>
        /// Position 18 in PresetEntries, the last value that older 19-part saved presets hold.
        /// </summary>
        public static ConfigEntry<float> RunningHeavyStagger;

        /// <summary>
        /// Position 8 in PresetEntries; 0 to 100 percent, like the three stamina sliders after it.
        /// </summary>
        public static ConfigEntry<float> JumpLightTwoHandedStamina;
        /// <summary>
        /// Position 9 in PresetEntries.
        /// </summary>
        public static ConfigEntry<float> JumpLightOneHandedStamina;
        /// <summary>
        /// Position 10 in PresetEntries.
        /// </summary>
        public static ConfigEntry<float> JumpHeavyStamina;
        /// <summary>
        /// Position 11 in PresetEntries.
        /// </summary>
        public static ConfigEntry<float> RunningHeavyStamina;

        /// <summary>
        /// Position 19 in PresetEntries. This and the next three are missing from 19-part saved
        /// presets, so Values leaves them at 0 for those.
        /// </summary>
        public static ConfigEntry<float> TwoHandDamage;
        /// <summary>
        /// Position 20 in PresetEntries; 0 to 50 percent.
        /// </summary>
        public static ConfigEntry<float> TwoHandStamina;
        /// <summary>
        /// Position 21 in PresetEntries; -30 to 30 percent, and not shown by Summary.
        /// </summary>
        public static ConfigEntry<float> TwoHandSpeed;
        /// <summary>
        /// Position 22 in PresetEntries, the last slider, and a stagger slider despite sitting with
        /// the two-handing group.
        /// </summary>
        public static ConfigEntry<float> TwoHandStagger;

        /// <summary>
        /// One hidden string per slot. It holds 23 (or an older 19) comma-separated
        /// invariant-culture numbers, or is empty for an unused slot. It is null until
        /// BindPresetMenu runs, and the preset helpers check for that before reading it.
        /// </summary>
        private static ConfigEntry<string>[] MyPresets; // the saved presets' slider values
        /// <summary>
        /// Indexed by the same slot as MyPresets. These are bound first in BindPresetMenu, so they
        /// are always set whenever MyPresets is, which SaveNew and DeletePicked rely on without
        /// checking.
        /// </summary>
        public static ConfigEntry<string>[] MyPresetNames; // the saved presets' names
        /// <summary>
        /// SaveNew cuts a longer typed name to this many characters: a 30-character name keeps its
        /// first 24.
        /// </summary>
        public const int NameLength = 24;                // longest a preset name is kept
        /// <summary>
        /// The visible picker. Its SettingChanged handler pushes the picked preset's values into
        /// all the sliders, and a slider moved away from the pick switches it to Custom.
        /// </summary>
        public static ConfigEntry<PresetStyle> PresetMenu;
        /// <summary>
        /// Section of the hidden preset entries. Its leading 6 matches COMBAT's number.
        /// </summary>
        public const string MYPRESETS = "6 - Combat presets (your own)";
        public static ConfigEntry<bool> RequireCombatOnly;
        /// <summary>
        /// Set while this class writes preset values into the sliders or switches the menu itself.
        /// It keeps the sliders' handlers from treating those writes as the player moving a slider
        /// and switching to Custom.
        /// </summary>
        private static bool _applying; // a preset is being pushed into the sliders
        /// <summary>
        /// Part count of saved strings from before the four two-handing sliders existed; Values
        /// still accepts it.
        /// </summary>
        private const int OldPresetLength = 19;
        /// <summary>
        /// Hidden text entry for the next saved preset's name. SaveNew reads it and then empties
        /// it.
        /// </summary>
        public static ConfigEntry<string> NewPresetName;

        /// <summary>
        /// Stored under the key "StaggerScale" and carried over from "Balance", so the file's key
        /// differs from the field.
        /// </summary>
        public static ConfigEntry<float> PoiseScale;
        public static ConfigEntry<bool> SwingTrails;
        public static ConfigEntry<bool> HitStop;
        /// <summary>
        /// 0 to 100 percent of maximum health, checked per single hit.
        /// </summary>
        public static ConfigEntry<int> KnockdownPercent;
        public static ConfigEntry<bool> GearPenalties;
        /// <summary>
        /// 0 to 100. A full meter breaks the guard instead, so 100 means the throw-back never
        /// happens.
        /// </summary>
        public static ConfigEntry<int> GuardBlowPercent;
        public static ConfigEntry<bool> ValheimIframes;
        public static ConfigEntry<bool> ValheimTreeChops;
        public static ConfigEntry<bool> RemoveBlockForce;
        /// <summary>
        /// 0 to 2, and typed values are rounded to two decimals by a handler in Bind. A value saved
        /// at 1 is lowered to 0.35 once by the "WeaponKnockback revision" entry.
        /// </summary>
        public static ConfigEntry<float> WeaponKnockbackScale;
        /// <summary>
        /// 0 to 2, with the same two-decimal rounding handler as the light scale, but no one-time
        /// change.
        /// </summary>
        public static ConfigEntry<float> WeaponKnockbackHeavyScale;
        public static ConfigEntry<bool> ParrySound;
        /// <summary>
        /// Stored as "ParryVolumePercent", 0 to 100. Older volume keys are dropped before binding.
        /// </summary>
        public static ConfigEntry<int> ParryVolume;
        public static ConfigEntry<bool> IframeDebug;
        public static ConfigEntry<bool> GuardCounterSound;
        /// <summary>
        /// Stored as "GuardCounterVolumePercent". A saved pair of 40 here and 30 for
        /// GuardBreakVolume is swapped at start.
        /// </summary>
        public static ConfigEntry<int> GuardCounterVolume;
        /// <summary>
        /// Stored as "GuardBreakVolumePercent"; 0 turns the sound off.
        /// </summary>
        public static ConfigEntry<int> GuardBreakVolume;
        public static ConfigEntry<bool> CombatLog;
        public static ConfigEntry<bool> EventLog;
        public static ConfigEntry<bool> HitboxDebug;
        public static ConfigEntry<bool> ThrowSpears;
        public static ConfigEntry<bool> NegativeStamina;
        /// <summary>
        /// 25 to 400 percent, with 100 as the default.
        /// </summary>
        public static ConfigEntry<int> StaminaRegenRate;
        public static ConfigEntry<bool> SneakStamina;
        /// <summary>
        /// Stored as "SprintLeanPercent", 0 to 100. An old 0-1 fraction saved under "SprintLean" is
        /// converted to a percent just before this entry is bound.
        /// </summary>
        public static ConfigEntry<int> SprintLean;

        /// <summary>
        /// The ConfigFile's own orphaned-entry dictionary, reached by reflection in Bind. Values
        /// moved or renamed here are what ConfigFile.Bind later picks up. Every use is guarded by a
        /// null check, so binding goes on if the dictionary can't be read.
        /// </summary>
        private static Dictionary<ConfigDefinition, string> _orphans;

        /// <summary>
        /// MyPreset1 to MyPreset3 must stay adjacent and in order. IsMine and the slot arithmetic
        /// (value minus MyPreset1) depend on it.
        /// </summary>
        public enum PresetStyle
        {
            /// <summary>
            /// Only these five have fixed rows in PresetValues.
            /// </summary>
            Recommended, Rewarding, Punishing, PathOfValheiman, Original,
            /// <summary>
            /// Custom has no values at all: Values returns null for it, so picking it leaves the
            /// sliders as they are.
            /// </summary>
            MyPreset1, MyPreset2, MyPreset3, Custom
        }

        // A preset's shown name: your saved ones by the name given (or
        // "My preset n"), Path of Valheiman spelled out, the rest as named.
        public static string PresetName(PresetStyle s)
        {
            // Own slots read their hidden name entry. Before BindPresetMenu has run, the name
            // counts as empty and the fallback below is used.
            if (IsMine(s))
            {
                // Slot index 0 to 2; for example, MyPreset2 gives 1.
                int slot = (int)s - (int)PresetStyle.MyPreset1;
                string name = MyPresetNames != null ? (MyPresetNames[slot].Value ?? "").Trim() : "";
                // A blank or whitespace-only name shows as "My preset n", with n being the slot
                // plus one, for example "My preset 2" for slot 1.
                return name.Length > 0 ? name : $"My preset {slot + 1}";
            }
            // Every other preset shows its enum name, for example "Recommended" or "Custom".
            return s == PresetStyle.PathOfValheiman ? "Path of Valheiman" : s.ToString();
        }

        // Your saved presets: up to this many, each remembered in their own
        // config entry (named and saved in the settings), shown by name in
        // the menu once saved.
        public static int MyPresetCount => 3;

        // Menu order: the built-in presets, your own ones, your own sliders.
        public static PresetStyle MySlot(int n) => PresetStyle.MyPreset1 + n;

        /// <summary>
        /// Depends on the three own slots being next to each other in PresetStyle, as are MySlot
        /// and MyPresetCount.
        /// </summary>
        public static bool IsMine(PresetStyle s) => s >= PresetStyle.MyPreset1 && s <= PresetStyle.MyPreset3;

        // One of your slots that holds saved values.
        public static bool MyPresetSaved(PresetStyle s) =>
            IsMine(s) && MyPresets != null && Values(s) != null;

        // Every preset slider, in the values' order.
        private static ConfigEntry<float>[] PresetEntries => new[]
        {
            PowerStanceDamage, ChargeDamage, JumpLightTwoHanded, JumpLightOneHanded, JumpHeavy,
            RunningHeavy, PowerStanceStamina, ChargeStamina, JumpLightTwoHandedStamina,
            JumpLightOneHandedStamina, JumpHeavyStamina, RunningHeavyStamina,
            PowerStanceSpeed, PowerStanceStagger, ChargeStagger, JumpLightTwoHandedStagger,
            JumpLightOneHandedStagger, JumpHeavyStagger, RunningHeavyStagger,
            TwoHandDamage, TwoHandStamina, TwoHandSpeed, TwoHandStagger
        };

        // A preset's slider values: the built-ins, or for your own the saved
        // entry's (which ApplyPreset and Matches share).
        private static float[] Values(PresetStyle s)
        {
            // Built-in presets return the shared arrays themselves, and callers only read them.
            if (PresetValues.TryGetValue(s, out float[] values)) return values;
            // Custom, and own slots before binding, have no values; null tells callers to do
            // nothing.
            if (!IsMine(s) || MyPresets == null) return null;
            // The slot's raw text. An empty slot gives "", which splits into a single part and so
            // fails the length check below.
            string saved = MyPresets[(int)s - (int)PresetStyle.MyPreset1].Value ?? "";
            string[] parts = saved.Split(',');
            // Accepts the current 23 parts or the older 19. Anything else, such as a string cut
            // short or an empty slot, counts as having no values.
            if (parts.Length != PresetEntries.Length &&
                parts.Length != OldPresetLength) return null; // older presets lacked some bonuses
            // Always sized for every slider, so a 19-part string fills positions 0 to 18 and
            // leaves the four two-handing values at 0.
            float[] parsed = new float[PresetEntries.Length];
            // One part that isn't an invariant-culture number makes the whole slot count as empty,
            // rather than applying part of it.
            for (int i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out parsed[i])) return null;
            // A new array on each call, so callers can't change the saved text through it.
            return parsed;
        }

        // Store the current slider values under a slot, and show it as chosen.
        public static void SaveMyPreset(int n)
        {
            // Slots out of range, and calls before binding, do nothing.
            if (MyPresets == null || n < 0 || n >= MyPresets.Length) return;
            // Values are written in PresetEntries order, which is the order Values reads them back
            // by position.
            ConfigEntry<float>[] entries = PresetEntries;
            string[] parts = new string[entries.Length];
            for (int i = 0; i < entries.Length; i++)
                parts[i] = entries[i].Value.ToString("0.##", CultureInfo.InvariantCulture);
            // Overwrites whatever the slot held. The slot's name entry is not touched here.
            MyPresets[n].Value = string.Join(",", parts);
            // With BalanceSync.Locked set, the values are stored but the menu keeps its current
            // pick.
            if (BalanceSync.Locked) return; // the server's preset shows by itself
            // Picking the slot fires PresetMenu's handler, which writes the saved values back into
            // the sliders. The flag keeps the sliders' own handlers from switching to Custom in
            // the meantime. Values rounded when saved come back rounded: a slider at 12.345 ends
            // at 12.35.
            _applying = true;
            try { PresetMenu.Value = MySlot(n); } finally { _applying = false; }
        }

        // "Save preset": with one of your own picked, new slider values are
        // saved under its name; otherwise the first empty slot; every slot
        // used (or your own sliders shown): pick one to save over, or delete one.
        public static string SaveNew()
        {
            // There is nothing to save into before BindPresetMenu has run; the empty result tells
            // the caller nothing happened.
            if (MyPresets == null) return "";
            // A picked own slot is saved over, whether or not it already holds values.
            int slot = PresetMenu != null && IsMine(PresetMenu.Value)
                ? (int)PresetMenu.Value - (int)PresetStyle.MyPreset1 : -1;
            // Otherwise the first slot without readable values is taken, and the loop stops once
            // one is found. For example, with slot 1 used and slots 2 and 3 empty, slot index 1
            // ("My preset 2") is chosen.
            for (int i = 0; slot < 0 && i < MyPresetCount; i++)
                if (Values(MySlot(i)) == null) slot = i;
            // No own slot is picked and all three hold values, so nothing is written and the
            // message tells the player what to do.
            if (slot < 0) return $"All {MyPresetCount} of your presets are used: pick one in Preset values to save over it, or delete one.";
            // Reads the typed name even if the entry isn't bound, and trims spaces from both ends.
            string name = (NewPresetName != null ? NewPresetName.Value : "").Trim();
            // An empty name keeps the slot's earlier name, so saving over a named slot without
            // typing anything leaves its name as it was.
            if (name.Length > 0)
                MyPresetNames[slot].Value = name.Length > NameLength ? name.Substring(0, NameLength) : name;
            // Writes the values and, unless BalanceSync.Locked is set, picks the slot, which
            // pushes the values back into the sliders.
            SaveMyPreset(slot);
            // Clears the typed name so the next save starts blank.
            if (NewPresetName != null) NewPresetName.Value = "";
            // The name is read after it was set, so the message shows the new name or "My preset
            // n".
            return "Saved as " + PresetName(MySlot(slot));
        }

        // Remove the shown preset: a saved one goes and Recommended is picked;
        // anything else does nothing.
        public static string DeletePicked()
        {
            // Built-in presets and Custom can't be deleted; the empty result means nothing
            // changed.
            if (PresetMenu == null || !IsMine(PresetMenu.Value)) return "";
            PresetStyle shown = PresetMenu.Value;
            // Read before the name entry is cleared, so the message still shows the old name.
            string name = PresetName(shown);
            int slot = (int)shown - (int)PresetStyle.MyPreset1;
            // An empty string is how Values recognises an unused slot.
            MyPresets[slot].Value = "";
            MyPresetNames[slot].Value = "";
            // Changing the pick fires the menu's handler, which writes Recommended's values into
            // the sliders unless BalanceSync.Applying is set.
            PresetMenu.Value = PresetStyle.Recommended;
            return "Deleted " + name;
        }

        // What a saved preset's values do, in the sliders' own terms.
        public static string Summary(PresetStyle s)
        {
            // Works for every preset that has values, built-ins included. The positions follow
            // PresetEntries.
            float[] v = Values(s);
            // Null covers an unused or unreadable slot, and Custom.
            if (v == null) return "Empty: pick it, or press Save preset, to save the current slider values into it.";
            // Shows only positions 0 to 7, 14, 17, 19, 20 and 22. Numbers are rounded to whole
            // percents, so 12.35 shows as +12%.
            return $"Damage: power stance +{v[0]:0}%, charge +{v[1]:0}%, jumps +{v[2]:0}/+{v[3]:0}/+{v[4]:0}%, " +
                   $"running +{v[5]:0}%. Stamina: power stance +{v[6]:0}%, charge +{v[7]:0}%. " +
                   $"Two-handing: damage +{v[19]:0}%, stamina +{v[20]:0}%, stagger +{v[22]:0}%. " +
                   $"Stagger: charge +{v[14]:0}%, jumping heavy +{v[17]:0}%.";
        }

        /// <summary>
        /// True only when every slider is within 0.01 of the preset's value. It decides whether a
        /// slider change leaves the picked preset, and whether a pick needs applying at start.
        /// </summary>
        private static bool Matches(PresetStyle s)
        {
            float[] v = Values(s);
            // A preset without values, Custom or an empty slot, never matches.
            if (v == null) return false;
            var entries = PresetEntries;
            for (int i = 0; i < entries.Length; i++)
                if (Mathf.Abs(entries[i].Value - v[i]) > 0.01f) return false;
            return true;
        }

        /// <summary>
        /// Writes a preset's values into all 23 sliders. It is called by the menu's change handler
        /// and once at start in BindPresetMenu.
        /// </summary>
        private static void ApplyPreset(PresetStyle s)
        {
            float[] v = Values(s);
            if (v == null)
            {
                // Picking an empty own slot fills it with the current slider values instead of
                // changing the sliders.
                if (IsMine(s)) SaveMyPreset((int)s - (int)PresetStyle.MyPreset1); // empty: keep current
                // Custom ends up here too, so choosing it leaves the sliders untouched.
                return;
            }
            // Without the flag, the first slider written would no longer match the picked preset,
            // and its handler would switch the menu to Custom partway through.
            _applying = true;
            try
            {
                var entries = PresetEntries;
                // Writes by position. This is why PresetValues' columns, the saved strings,
                // Summary's positions and PresetEntries must keep one order.
                for (int i = 0; i < entries.Length; i++) entries[i].Value = v[i];
            }
            finally { _applying = false; }
        }

        // The preset menu and your saved presets.
        private static void BindPresetMenu(ConfigFile c)
        {
            // Name entries are bound before the value entries, so MyPresetNames is never null once
            // MyPresets is set.
            MyPresetNames = new ConfigEntry<string>[MyPresetCount];
            // Hidden from the configuration manager with Browsable false. The names are shown
            // through PresetName instead.
            for (int i = 0; i < MyPresetCount; i++)
                MyPresetNames[i] = c.Bind(MYPRESETS, $"My preset {i + 1} name", "",
                    new ConfigDescription($"The name of your saved preset {i + 1} (empty: My preset {i + 1}).",
                        null, new ConfigurationManagerAttributes { Browsable = false }));
            // Hidden. SaveNew reads it, trimmed, and empties it after each save.
            NewPresetName = c.Bind(MYPRESETS, "New preset name", "",
                new ConfigDescription("Internal: the name typed for the next saved preset.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            // Each slot defaults to empty. A saved slot holds the comma-separated slider values
            // written by SaveMyPreset.
            MyPresets = new ConfigEntry<string>[MyPresetCount];
            for (int i = 0; i < MyPresetCount; i++)
                MyPresets[i] = c.Bind(MYPRESETS, $"My preset {i + 1} values", "",
                    new ConfigDescription($"Your saved preset {i + 1}: every preset slider's value, comma-separated (save it in the settings).",
                        null, new ConfigurationManagerAttributes { Browsable = false }));
            // Defaults to Recommended. It is bound after the slot entries, because the checks
            // below may read them through Matches and ApplyPreset.
            PresetMenu = c.Bind(COMBAT, "Preset values", PresetStyle.Recommended,
                "Souls Combat Only: which values the balance and stagger presets use. " +
                "Recommended (default), Rewarding, Punishing, PathOfValheiman (no extra damage on top of its " +
                "skill tree; picked once by itself when Path of Valheiman is installed), Original (the first " +
                "release's), My preset 1-3 (your own saved values) or Custom (your own slider values; moving " +
                "any slider picks it).");
            // Hidden count of the one-time changes already made to this file. Each step below runs
            // only while the count is lower, then raises it, so each step runs once per file.
            var revision = c.Bind(MYPRESETS, "Preset menu version", 0,
                new ConfigDescription("Internal: don't change.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            // Files from before the menu get Recommended when their sliders equal Original's or
            // Recommended's values (within 0.01). Otherwise they get Custom, which keeps hand-set
            // sliders as they are.
            if (revision.Value < 1)
            {
                // Set before the handlers below are attached, so no values are pushed here.
                // Sliders still at Original's values are changed to Recommended's by the check
                // after the Path of Valheiman step.
                PresetMenu.Value = Matches(PresetStyle.Original) || Matches(PresetStyle.Recommended)
                    ? PresetStyle.Recommended : PresetStyle.Custom;
                revision.Value = 1;
            }
            if (revision.Value < 2) // the presets enable these now
            {
                // Overwrites a saved off a single time; after revision 2, the player's choice for
                // both toggles is kept.
                BalancePreset.Value = true;
                StaggerPreset.Value = true;
                revision.Value = 2;
            }
            // Hidden flag: true while the menu holds PathOfValheiman because this code picked it
            // rather than the player.
            var pathSet = c.Bind(MYPRESETS, "Preset menu set for Path of Valheiman", false,
                new ConfigDescription("Internal: don't change.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            // Looks for the plugin by its BepInEx GUID among the loaded plugins.
            bool pathOfValheiman = Chainloader.PluginInfos.ContainsKey("treextr.pathofvalheiman");
            // With the plugin loaded, a Recommended pick is switched to PathOfValheiman at each
            // start. Any other pick is left alone.
            if (pathOfValheiman && PresetMenu.Value == PresetStyle.Recommended)
            {
                PresetMenu.Value = PresetStyle.PathOfValheiman;
                pathSet.Value = true;
            }
            else if (!pathOfValheiman && pathSet.Value && PresetMenu.Value == PresetStyle.PathOfValheiman)
            {
                // The plugin is gone and this code had picked PathOfValheiman, so the menu goes
                // back to Recommended. A PathOfValheiman picked while the flag is false stays.
                PresetMenu.Value = PresetStyle.Recommended;
                // The flag is also cleared by the next branch whenever a start finds the menu on
                // anything other than PathOfValheiman.
                pathSet.Value = false;
            }
            else if (PresetMenu.Value != PresetStyle.PathOfValheiman) pathSet.Value = false;
            // Brings the sliders into line with the pick once at start, before the handlers exist,
            // for example after the changes above or a hand-edited file. Custom keeps whatever the
            // file holds.
            if (PresetMenu.Value != PresetStyle.Custom && !Matches(PresetMenu.Value)) ApplyPreset(PresetMenu.Value);
            // Every later pick, by the player or by this class, pushes its values into the
            // sliders. While BalanceSync.Applying is set, the menu changes without touching them.
            PresetMenu.SettingChanged += (_, _) => { if (!BalanceSync.Applying) ApplyPreset(PresetMenu.Value); };
            // Each slider's handler switches the menu to Custom when the player moves it away from
            // the picked preset's values.
            foreach (var entry in PresetEntries)
                entry.SettingChanged += (_, _) =>
                {
                    // Setting Custom re-enters the menu's handler, which finds no values for
                    // Custom and leaves the sliders where the player moved them. A write that
                    // still matches within 0.01 keeps the pick.
                    if (!_applying && !BalanceSync.Applying && PresetMenu.Value != PresetStyle.Custom &&
                        !Matches(PresetMenu.Value)) PresetMenu.Value = PresetStyle.Custom;
                };
            RequireCombatOnly = c.Bind(COMBAT, "Require Souls Combat Only", false,
                "Server: players must run Souls Combat Only. A player joining with it off gets it switched on for their next game " +
                "start, and a message to restart.");
        }

        // Only a weapon type's movesets are offered for it.
        private static string[] TypeClasses(string key)
        {
            // Bare hands take their choices from the Knuckles list, kept to Fist and the
            // hand-to-hand arts.
            if (key == "BareHands") // Fist first, then the hand-to-hand arts
            {
                var list = WeaponMovesets.Options("Knuckles", null)
                    .Where(c => WeaponMovesets.ErType(c) == "Fist" ||
                                WeaponMovesets.ErType(c) == "Hand-to-Hand Art").ToList();
                // Remove followed by Insert puts Fist first, and also adds it if the Knuckles list
                // lacked it.
                list.Remove("Fist");
                list.Insert(0, "Fist");
                return list.ToArray();
            }
            // Any other key asks WeaponMovesets for that type's list. In Bind, the result becomes
            // the entry's AcceptableValueList.
            string[] types = WeaponMovesets.Options(key, null);
            return types.Length > 0 ? types : ErClasses; // an unknown type: all of them
        }

        // Every moveset: the original ones, then the ported ones.
        public static string[] ErClasses =>
            erClasses ??= ErClassesOriginal.Concat(IxleVik.ErPort.ErMovesetsMore.Weapons.Select(m => m.Item1)).ToArray();

        /// <summary>
        /// The leading numbers give the sections a fixed order when listed by name. Keys that moved
        /// between sections are carried over through the old-section list of the Bind helper.
        /// </summary>
        public const string GENERAL = "1 - General";
        public const string CONTROLS = "2 - Controls";
        public const string KEYBOARD = "3 - Keyboard & Mouse";
        public const string GAMEPAD = "4 - Gamepad";
        public const string MOVESETS = "5 - Movesets";
        public const string COMBAT = "6 - Combat (server)";
        public const string STAMINA = "7 - Stamina & Movement (server)";
        public const string VISUALS = "8 - Visuals";
        public const string SOUND = "9 - Sound";
        public const string DEBUG = "Debug";

        /// <summary>
        /// Keyed by the action token from Actions, for example Keyboard["Dodge"]; filled in by
        /// Bind.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<string>> Keyboard = new();
        /// <summary>
        /// Same keys as Keyboard, holding the gamepad bindings. An empty value means no button.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<string>> Gamepad = new();
        /// <summary>
        /// Five rows of 23 values each, in PresetEntries order. Own slots and Custom are absent,
        /// which is how Values tells them apart. Moving a column here without also changing
        /// PresetEntries, Summary and the saved strings would put every value into the wrong
        /// slider.
        /// </summary>
        private static readonly Dictionary<PresetStyle, float[]> PresetValues = new()
        {
            // damage: power stance, charge, jumps 2h/1h/heavy, running
            // heavy; stamina: power stance, charge; jumps 2h/1h/heavy,
            // running; power stance speed; stagger;
            // two-handing damage, stamina, speed, stagger
            { PresetStyle.Recommended, new[] { 0f, 20f, 10f, 5f, 10f, 0f, 15f, 25f, 0f, 0f, 0f, 0f, 0f, 0f, 30f, 15f, 5f, 25f, 10f, 10f, 5f, 0f, 10f } },
            { PresetStyle.Rewarding, new[] { 5f, 30f, 15f, 10f, 20f, 10f, 10f, 15f, 0f, 0f, 0f, 0f, 0f, 5f, 40f, 20f, 10f, 35f, 15f, 15f, 0f, 0f, 15f } },
            { PresetStyle.Punishing, new[] { 0f, 15f, 5f, 0f, 5f, 0f, 25f, 40f, 10f, 5f, 15f, 10f, 0f, 0f, 25f, 10f, 0f, 20f, 5f, 5f, 15f, 0f, 5f } },
            { PresetStyle.PathOfValheiman, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 15f, 20f, 5f, 0f, 10f, 5f, 0f, 0f, 20f, 10f, 0f, 15f, 5f, 0f, 5f, 0f, 10f } },
            { PresetStyle.Original, new[] { 15f, 20f, 10f, 5f, 10f, 5f, 10f, 20f, 0f, 0f, 0f, 0f, 0f, 15f, 20f, 10f, 5f, 10f, 5f, 0f, 0f, 0f, 0f } }
        };
        /// <summary>
        /// Keyed by weapon type key from Movesets, for example Moveset["Spears"]. Its values are
        /// menu names, which ClassFor turns into data names through Shown.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<string>> Moveset = new();
        // Token, Keyboard and Gamepad defaults, and the summary shown in the row.
        private static readonly string[][] Actions = new[]
        {
            new[] { "Dodge", "Valheim:Run", "<Gamepad>/buttonEast", "Roll or backstep (and, with SeparateSprint off, hold to sprint)." },
            new[] { "Sprint", "<Keyboard>/leftShift", "<Gamepad>/leftStickPress", "Hold to sprint. Only used when SeparateSprint is on." },
            new[] { "Jump", "Valheim:Jump", "<Gamepad>/buttonSouth", "Jump." },
            new[] { "LightAttack", "Valheim:Attack", "<Gamepad>/rightShoulder", "Light attack." },
            new[] { "HeavyAttack", "Valheim:SecondaryAttack", "<Gamepad>/rightTrigger", "Heavy attack; hold to charge." },
            new[] { "Guard", "Valheim:Block", "<Gamepad>/leftShoulder", "Guard, or the left-hand attack." },
            new[] { "Crouch", "Valheim:Crouch", "<Gamepad>/leftStickPress", "Crouch (toggle)." },
            new[] { "Walk", "Valheim:ToggleWalk", "", "Walk (toggle)." },
            new[] { "LockOn", "<Keyboard>/capsLock", "<Gamepad>/rightStickPress", "Lock on; with nothing to lock onto, recenter the camera (unless NoLockOnRecentre)." },
            new[] { "TwoHandModifier", "Valheim:Use", "Valheim:JoyUse",
                    "Hold, then attack (right) or guard (left) to two-hand; held while equipping, the item goes to the left hand. " +
                    "On a gamepad it counts for equipping once held a moment, so the Use tap that equips in the inventory goes to the right hand." },
        };

        /// <summary>
        /// Cache for ErClasses, built the first time it is read.
        /// </summary>
        private static string[] erClasses;
        /// <summary>
        /// Raised by each moveset entry's first change handler, which is subscribed before the
        /// WeaponMovesets.Set handler, so the count goes up before Set runs.
        /// </summary>
        public static int MovesetVersion; // bumped when a moveset setting changes
        /// <summary>
        /// Menu names. A few go by another name in Shown, and Renamed maps older saved names onto
        /// them.
        /// </summary>
        private static readonly string[] ErClassesOriginal =
        {
            "Dagger", "Erdsteel Dagger", "Smithscript Dagger", "Longsword", "Warhawk's Talon", "Carian Knight's Sword",
            "Milady", "Claymore", "Knight's Greatsword", "Colossal Sword", "Rapier", "Heavy Thrusting Sword",
            "Great Épée", "Curved Sword", "Shamshir", "Curved Greatsword", "Zamor Curved Sword", "Uchigatana",
            "Serpentbone Blade", "Meteoric Ore Blade", "Great Katana", "Rakshasa's Great Katana",
            "Twinblade", "Godskin Peeler", "Battle Axe", "Hand Axe", "Warped Axe", "Smithscript Axe", "Greataxe",
            "Crescent Moon Axe", "Club", "Morning Star", "Stone Club", "Flail", "Great Hammer", "Smithscript Hammer",
            "Colossal Weapon", "Short Spear", "Smithscript Spear", "Cross-Naginata", "Great Spear",
            "Halberd", "Banished Knight's Halberd", "Guardian's Swordspear",
            "Reaper", "Whip", "Fist", "Dryleaf Arts", "Dane's Footwork", "Claw", "Raptor Talons", "Beast Claw", "Torch"
        };
        // Each weapon type: its key, its default moveset and its description.
        private static readonly string[][] Movesets =
        {
            new[] { "BareHands", "Fist", "Nothing in the hands. Fist: Elden Ring's fists (the Caestus's moveset). " +
                    "Dryleaf Arts, Dane's Footwork: the hand-to-hand arts, punching and kicking (held in both hands, as knuckles are; Dane's Footwork kicks more)." },
            new[] { "OneHandedSwords", "Longsword", "Valheim's one-handed swords. Longsword: Elden Ring's straight swords. " +
                    "Shamshir: its curved sword's style (sweeping slashes). Warhawk's Talon, Carian Knight's Sword: straight swords of their own styles." },
            new[] { "TwoHandedSwords", "Claymore", "Valheim's two-handed swords (the Krom...). Claymore: Elden Ring's greatsword (style 125). " +
                    "Knight's Greatsword: that family and the Inseparable Sword (style 128). Milady: a light greatsword. Zamor Curved Sword: a curved greatsword of its own style." },
            new[] { "Knives", "Dagger", "Valheim's knives, Skoll and Hati included (a pair plays the class's power stance). " +
                    "Smithscript Dagger: every attack throws the knife, which reforms in the hand." },
            new[] { "OneHandedClubs", "Morning Star", "Valheim's one-handed clubs and maces. Morning Star: the hammer category's own heavies. Club: the earlier moveset (the Mace's style). Stone Club: its own style." },
            new[] { "TwoHandedClubs", "Great Hammer", "Valheim's sledges (Colossal Weapon by default in Souls Combat Only). Smithscript Hammer: its heavies spin and throw the sledge, which slams (its area blow) where it lands and reforms in the hand." },
            new[] { "OneHandedAxes", "Hand Axe", "Valheim's one-handed axes, and the dual axes (as a power stance). Hand Axe: its style (a170). Battle Axe: the earlier moveset (the axe category's own). Warped Axe: its own style. Smithscript Axe: its heavies throw the axe, which reforms in the hand." },
            new[] { "TwoHandedAxes", "Greataxe", "Valheim's battleaxes." },
            new[] { "Polearms", "Halberd", "Valheim's atgeirs. Halberd: the category's own moveset. Banished Knight's Halberd: its style (a210, swung like a great spear). Guardian's Swordspear: its own style." },
            new[] { "Spears", "Smithscript Spear", "Valheim's spears. Smithscript Spear: its heavy attacks throw the spear, which reforms in the hand (with ThrowSpears it flies off for good); any other class swings it. Cross-Naginata: a spear of its own style." },
            new[] { "Knuckles", "Claw", "Valheim's knuckles and claws, held two-handed. Claw: the claw category's moveset (the Hookclaws'). Raptor Talons: its style (a227). Beast Claw: Shadow of the Erdtree's beast claws. Fist: the earlier moveset (the Caestus)." }
        };
        // Other names some movesets go by.
        private static readonly Dictionary<string, string> Shown = new()
        {
            { "Knight's Greatsword", "Inseparable Sword" },
            { "Colossal Sword", "Greatsword" },
            { "Great Épée", "Great Epee" }
        };
        public static bool ArmsOutOfTorso = true;
        // Renamed movesets keep answering to their old names in saved settings.
        private static readonly Dictionary<string, string> Renamed = new()
        {
            { "InseparableSword", "Knight's Greatsword" }, { "Inseparable Sword", "Knight's Greatsword" },
            { "Greatsword", "Colossal Sword" }
        };

        /// <summary>
        /// Turns a menu name into the name it goes by in Shown; for example, "Knight's Greatsword"
        /// becomes "Inseparable Sword". Null, and names without an entry, are returned unchanged.
        /// </summary>
        public static string DataName(string menu) => menu != null && Shown.TryGetValue(menu, out string d) ? d : menu;

        // The moveset set for a weapon type, or null for an unknown type.
        public static string ClassFor(string key) =>
            Moveset.TryGetValue(key, out var e) ? (Shown.TryGetValue(e.Value, out string d) ? d : e.Value) : null;

        // A setting moved to a new section: the old one's value carries over.
        private static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T value,
            ConfigDescription description, params string[] was)
        {
            // Each old section is checked for an orphan with the same key, and a match is moved to
            // the new section, so ConfigFile.Bind reads the value saved before the move. If
            // several old sections hold one, the last one listed wins, replacing any orphan
            // already under the new section.
            foreach (string old in was)
            {
                if (_orphans != null && _orphans.TryGetValue(new ConfigDefinition(old, key), out string v))
                {
                    _orphans[new ConfigDefinition(section, key)] = v;
                    // The old key is removed, so the value is no longer kept under its former
                    // section.
                    _orphans.Remove(new ConfigDefinition(old, key));
                }
            }
            // With no old sections given, this is a plain ConfigFile.Bind.
            return c.Bind(section, key, value, description);
        }

        /// <summary>
        /// Overload for a plain text description, with no range, order or tags.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T value, string description,
            params string[] was) => Bind(c, section, key, value, new ConfigDescription(description), was);

        /// <summary>
        /// Binding order matters in several places: orphans must be moved before their entry is
        /// bound, and BindPresetMenu must come after every slider.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Reads the ConfigFile's OrphanedEntries property through Harmony's Traverse, to reach
            // values saved under keys that nothing has bound yet.
            _orphans = Traverse.Create(c).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            // Drops values of keys that nothing binds any more, so they are not carried on.
            foreach (var old in new[] { new ConfigDefinition("Balance", "KnockdownShare"),
                                       new ConfigDefinition("Balance", "GuardBlowAt"), new ConfigDefinition(CONTROLS, "Auto-Target") })
                _orphans?.Remove(old);
            Enabled = Bind(c, GENERAL, "Enabled", true,
                "Master switch. Off, Valheim's own combat is untouched.", "General");
            ToggleKey = Bind(c, GENERAL, "ToggleKey", new KeyboardShortcut(),
                "Optional key that flips Enabled. Unbound by default.", "General");
            // Each Ordered call takes the current value, then lowers it by one, so control
            // settings are ordered by call: SeparateSprint 100, DodgeTrigger 99, EmptyHandGuard 98
            // and so on.
            int o = 100; // orders count down, with every description
            SeparateSprint = Bind(c, CONTROLS, "SeparateSprint", false,
                Ordered("Off: one button, tap to dodge and hold to sprint (Elden Ring). On: Dodge only dodges and Sprint sprints."),
                "Input - Behaviour");
            Dodge = Bind(c, CONTROLS, "DodgeTrigger", DodgeTrigger.Release,
                Ordered("Release (Elden Ring): the dodge comes out when the button is let go. Press: as soon as it goes down. With " +
                   "SeparateSprint on, the dodge always comes out on press. With SeparateSprint off, Press leaves no way to sprint on " +
                   "that button."), "Input - Behaviour");
            EmptyHandGuard = Bind(c, CONTROLS, "EmptyHandGuard", true,
                Ordered("On (default): with nothing in the left hand, the guard button guards with the right-hand weapon, held in both " +
                   "hands. Off (Elden Ring): it throws a left punch instead."), "Input - Behaviour");
            // Hidden count in "Z - Internal". At 0 it forces EmptyHandGuard on once; after that it
            // stays at 1, so a later off is kept.
            var revision = c.Bind("Z - Internal", "EmptyHandGuard revision", 0,
                new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (revision.Value < 1)
            {
                EmptyHandGuard.Value = true;
                revision.Value = 1;
            }
            ValheimEmptyHanded = Bind(c, CONTROLS, "ValheimEmptyHanded", false,
                Ordered("On: with nothing in either hand, Valheim's own movement, jumping, physics and animations take over (as with a " +
                   "tool or a bow). Off: bare hands are Elden Ring's fists (the BareHands moveset)."));
            GuardTowardCamera = Bind(c, CONTROLS, "GuardTowardCamera", false,
                Ordered("Off (Elden Ring): guarding unlocked, the player turns the way it moves. On (Valheim-like): while guarding it " +
                   "faces the crosshair (the camera's way) and moves sideways and back as when locked on. Also for EmptyHandGuard's guard."));
            // Degrees, 0 to 30; 0 turns the free aim off.
            FreeAimVertical = Bind(c, CONTROLS, "FreeAimVertical", 10,
                Ordered("Unlocked, attacks aim up or down the way the camera looks, as in Elden Ring, by up to this many degrees either way " +
                   "(the swing's reach and the upper body tilt about the hips). 0 = off.", new AcceptableValueRange<int>(0, 30)));
            InstantJump = Bind(c, CONTROLS, "InstantJump", true,
                Ordered("Off (Elden Ring): a jump crouches before it leaves the ground. On (Valheim-like): it leaves the ground at once."));
            // 10 to 60 meters. By its description a lock breaks at half as far again, which is 45
            // m for the default 30.
            LockOnRange = Bind(c, CONTROLS, "LockOnRange", 30,
                Ordered("How far away (meters) an enemy can be locked on to; a lock breaks at half as far again. Elden Ring's sandbox used 15.",
                    new AcceptableValueRange<int>(10, 60)));
            NoLockOnRecentre = Bind(c, CONTROLS, "NoLockOnRecentre", true,
                Ordered("On: the lock-on button does nothing when there is nothing to lock onto. Off (Elden Ring): it recenters the camera behind the player."));
            CameraAutoRotation = Bind(c, CONTROLS, "CameraAutoRotation", true,
                Ordered("On (Elden Ring): with a gamepad and no lock-on, the camera gently turns to follow the way the player moves (not while the right stick " +
                   "turns it, nor for 3 seconds after). Off: the camera turns only by the right stick."));
            LockSwitchFlick = Bind(c, CONTROLS, "LockOnSwitchFlick", 90,
                Ordered("Locked on, flick the mouse this far (pixels, within about a fifth of a second) left or right to switch to the next target that way; " +
                   "the right stick switches when pushed most of the way over. Higher: a bigger flick.", new AcceptableValueRange<int>(10, 400)), "Input - Behaviour");
            // Runs at every start, not once, so any saved 45 becomes 90, including one set after
            // the default changed.
            if (LockSwitchFlick.Value == 45) LockSwitchFlick.Value = 90; // the old 45 flicked too easily
            AutoLockOn = Bind(c, CONTROLS, "ToggleAutoLock-On", true,
                Ordered("Set auto lock-on to new target when former target dies: the lock moves to the next nearest enemy within 10 m, as Elden Ring's Auto " +
                   "Lock-On. None that close, or off: the lock ends with the target."));
            AutoTarget = Bind(c,CONTROLS, "UnlockedAimAssist", false,
                Ordered("Automatically target an enemy when attacking with no lock, as Elden Ring's Auto Target: an attack turns toward the nearest enemy within 6 m " +
                   "in the direction pushed (or faced), as far as the attack can turn, without locking on."));
            LeftJoystickInventory = Bind(c, CONTROLS, "LeftJoystickInventory", true,
                Ordered("Gamepad, inventory open. Off (Valheim): the left stick and the D-pad move the selection and the player stands still. " +
                   "On: the left stick walks and only the D-pad moves the selection."));
            DodgeInInventory = Bind(c, CONTROLS, "DodgeInInventory", true,
                Ordered("Gamepad, inventory open. Off (Valheim): B closes the inventory. On: B dodges and sprints as usual (with " +
                   "LeftJoystickInventory, in the stick's direction) and only Y closes the inventory. B still closes the dialogs opened from it (split, skills...)."));
            // Each action gets a keyboard entry and a gamepad entry under its token, both carried
            // over from their older "Input - ..." sections.
            foreach (var a in Actions)
            {
                // InputDrawer.For(false) and For(true) are passed as the description's tags,
                // telling the keyboard and gamepad entries apart.
                Keyboard[a[0]] = Bind(c, KEYBOARD, a[0], a[1],
                    new ConfigDescription($"{a[3]} Set, then press the key or mouse button. 'Valheim:Name' follows Valheim's own binding for that button; otherwise an input path such as <Keyboard>/capsLock.",
                        null, InputDrawer.For(false)),
                    "Input - Keyboard & Mouse");
                Gamepad[a[0]] = Bind(c, GAMEPAD, a[0], a[2],
                    new ConfigDescription($"{a[3]} Set, then press the gamepad button; 'Valheim:Name' follows Valheim's own binding (JoyUse: its Use button); or an input path such as <Gamepad>/buttonEast, empty for none.",
                        null, InputDrawer.For(true)),
                    "Input - Gamepad");
            }
            // Only that exact old default is replaced; any other saved button stays.
            if (Gamepad["TwoHandModifier"].Value == "<Gamepad>/buttonNorth") // Y was the default until v0.37.0b
                Gamepad["TwoHandModifier"].Value = "Valheim:JoyUse";
            // The order counts down from the number of types, 11 here, so BareHands gets 11 and
            // Knuckles gets 1, which lists them in array order.
            int first = Movesets.Length;
            foreach (var m in Movesets)
            {
                // Renamed values are rewritten where they still sit, before binding, so the
                // acceptable-value list sees the new name; for example, a saved "Greatsword"
                // becomes "Colossal Sword".
                foreach (string was in new[] { "Weapons", MOVESETS }) // migrated from "Weapons" in v0.35.0b
                {
                    var old = new ConfigDefinition(was, m[0]);
                    // Values not found in Renamed are left as saved.
                    if (_orphans != null && _orphans.TryGetValue(old, out var v) && Renamed.TryGetValue(v, out string n))
                        _orphans[old] = n;
                }
                // The old "Weapons" section is moved over by the helper after the rename above.
                // The value must be one of TypeClasses' choices for that type.
                var entry = Bind(c, MOVESETS, m[0], m[1],
                    new ConfigDescription(m[2] + " Only this type's movesets are offered.", new AcceptableValueList<string>(TypeClasses(m[0])),
                        new ConfigurationManagerAttributes { Order = first-- }), "Weapons");
                entry.SettingChanged += (_, _) => MovesetVersion++;
                Moveset[m[0]] = entry;
            }

            // Runs after every moveset entry is bound and before their Set handlers are attached.
            WeaponMovesets.Bind(c);
            foreach (var e in Moveset)
            {
                string key = e.Key;
                // Copied into locals so each handler keeps its own key and entry. The name passed
                // to WeaponMovesets.Set is "@" followed by the type key, for example "@Spears".
                var setting = e.Value;
                // Adjusting a weapon type's moveset switches each weapon of that type to it.
                setting.SettingChanged += (_, _) => WeaponMovesets.Set("@" + key, setting.Value);
            }

            ThrowSpears = Bind(c, MOVESETS, "ThrowSpears", false,
                "Off (Elden Ring's Smithscript Spear): the spear heavy throws a spear and the one in your hand stays. " +
                "On (Valheim): the spear itself flies, leaves your inventory and lands where it hits, to be picked up.", "Weapons");
            // A second countdown, used only by CombatOrdered: DamageScale 100, GuardBlowPercent
            // 99, HitStop 98 and so on down to ValheimIframes 91. The preset sliders and toggles
            // get no order.
            int section = 100; // combat orders count down from here
            DamageScale = Bind(c, COMBAT, "DamageScale", 1f,
                CombatOrdered("Multiplies the damage of every Eldenheim swing (1 = the weapon's own damage on a first light attack)."), "Balance");
            // Orphans of these old keys are dropped; no entry here binds either key.
            foreach (var orphan in new[] { "PowerStanceDamage", "ChargeBonus" })
                _orphans?.Remove(new ConfigDefinition(COMBAT, orphan));
            // Bound directly, with no order and no carry-over from old sections.
            BalancePreset = c.Bind(COMBAT, "BalancePreset", true, // on by default, in every mode
                "The balance preset (on by default, in every mode while the Elden Ring combat runs): the damage bonuses and stamina costs below apply.");
            // BalanceSlider binds in COMBAT with the given default and range. Unlike the Bind
            // helper, it moves no old values over.
            PowerStanceDamage = BalanceSlider("Preset power stance damage", 0, 0, 50, "extra damage in power stance (a weapon in each hand, or a paired weapon), percent.");
            PowerStanceStamina = BalanceSlider("Preset power stance stamina", 15, 0, 50, "extra stamina cost of attacks in power stance (a weapon in each hand), percent.");
            PowerStanceSpeed = BalanceSlider("PowerStanceSpeed", 0, -30, 30, "attack speed change in power stance (a weapon in each hand), percent (negative = slower).");
            ChargeDamage = BalanceSlider("Preset charged attack damage", 20, 0, 100, "extra damage of a fully charged heavy over an uncharged one, percent; a partial hold gives part of it.");
            ChargeStamina = BalanceSlider("Preset charged attack stamina", 25, 0, 100, "extra stamina cost of a fully charged heavy, percent; a partial hold costs part of it.");
            JumpLightTwoHanded = BalanceSlider("Preset jumping light: two-handed", 10, 0, 50, "extra damage of light jump attacks with two-handed weapons, percent.");
            JumpLightOneHanded = BalanceSlider("Preset jumping light: one-handed", 5, 0, 50, "extra damage of light jump attacks with one-handed weapons (power stance too), percent.");
            JumpHeavy = BalanceSlider("Preset jumping heavy", 10, 0, 50, "extra damage of heavy jump attacks, percent.");
            RunningHeavy = BalanceSlider("Preset running heavy", 0, 0, 50, "extra damage of running heavy attacks, percent.");
            StaggerPreset = c.Bind(COMBAT, "StaggerPreset", true, // on by default, in every mode
                "The stagger preset (on by default, in every mode while the Elden Ring combat runs): the stagger bonuses below apply (how much a hit fills the enemy's stagger bar).");
            // StaggerSlider always uses the 0 to 100 range; only the key, default and text vary.
            PowerStanceStagger = StaggerSlider("Stagger preset power stance", 0, "extra stagger in power stance (a weapon in each hand, or a paired weapon), percent.");
            ChargeStagger = StaggerSlider("Stagger preset charged attack", 30, "extra stagger of a fully charged heavy over an uncharged one, percent; a partial hold gives part of it.");
            JumpLightTwoHandedStagger = StaggerSlider("Stagger preset jumping light: two-handed", 15, "extra stagger of light jump attacks with two-handed weapons, percent.");
            JumpLightOneHandedStagger = StaggerSlider("Stagger preset jumping light: one-handed", 5, "extra stagger of light jump attacks with one-handed weapons (power stance too), percent.");
            JumpHeavyStagger = StaggerSlider("Stagger preset jumping heavy", 25, "extra stagger of heavy jump attacks, percent.");
            RunningHeavyStagger = StaggerSlider("Stagger preset running heavy", 10, "extra stagger of running heavy attacks, percent.");
            JumpLightTwoHandedStamina = BalanceSlider("Preset jumping light stamina: two-handed", 0, 0, 100, "extra stamina cost of light jump attacks with two-handed weapons, percent.");
            JumpLightOneHandedStamina = BalanceSlider("Preset jumping light stamina: one-handed", 0, 0, 100, "extra stamina cost of light jump attacks with one-handed weapons (power stance too), percent.");
            JumpHeavyStamina = BalanceSlider("Preset jumping heavy stamina", 0, 0, 100, "extra stamina cost of heavy jump attacks, percent.");
            RunningHeavyStamina = BalanceSlider("Preset running heavy stamina", 0, 0, 100, "extra stamina cost of running heavy attacks, percent.");
            TwoHandDamage = BalanceSlider("Preset two-handing damage", 10, 0, 50, "extra damage while two-handing (one weapon held in both hands; not a paired weapon or bare fists), percent.");
            TwoHandStamina = BalanceSlider("Preset two-handing stamina", 5, 0, 50, "extra stamina cost of attacks while two-handing (one weapon held in both hands; not a paired weapon or bare fists), percent.");
            TwoHandSpeed = BalanceSlider("Preset two-handing speed", 0, -30, 30, "attack speed change while two-handing (one weapon held in both hands; not a paired weapon or bare fists), percent (negative = slower).");
            TwoHandStagger = StaggerSlider("Stagger preset two-handing", 10, "extra stagger while two-handing (one weapon held in both hands; not a paired weapon or bare fists), percent.");
            // Runs only after all 23 sliders and both preset toggles are bound, because its
            // start-up steps read and write them.
            BindPresetMenu(c);
            // 0 to 100, carried over from "Balance".
            GuardBlowPercent = Bind(c, COMBAT, "GuardBlowPercent", 85,
                CombatOrdered("A blocked blow that alone fills at least this percent of Valheim's block meter, without filling it, throws " +
                   "the player back in Elden Ring's back roll. A full meter is a guard break instead, so 100 = never.",
                    new AcceptableValueRange<int>(0, 100)), "Balance");
            HitStop = Bind(c, COMBAT, "HitStop", false,
                CombatOrdered("Elden Ring's hit-stop: the attacker's swing and the target freeze for a moment when a hit lands. Off: swings carry straight through."), "Visuals");
            // 0 to 100 percent of maximum health, after armor.
            KnockdownPercent = Bind(c, COMBAT, "KnockdownPercent", 50,
                CombatOrdered("A single hit taking at least this percent of maximum health (after armor) knocks the player down, as Elden Ring's " +
                   "knockdown; smaller hits don't stagger.", new AcceptableValueRange<int>(0, 100)), "Balance");
            RemoveBlockForce = Bind(c, COMBAT, "RemoveBlockForce", true,
                CombatOrdered("On (Elden Ring): blocking a melee blow doesn't push the attacker back. Off (Valheim): the guarding item's Block Force shoves it away."));
            WeaponKnockbackScale = Bind(c, COMBAT, "WeaponKnockbackScale", 0.35f,
                CombatOrdered("Light hits (light attacks and strings, rolling, backstep and crouch attacks): how far they push what they strike, times " +
                   "Valheim's weapon knockback (its Attack Force). 1 = Valheim's, 0 = no push. Elden Ring: low, the enemy stays in reach.",
                    new AcceptableValueRange<float>(0f, 2f)));
            WeaponKnockbackHeavyScale = Bind(c, COMBAT, "WeaponKnockbackHeavyScale", 0.85f,
                CombatOrdered("Big hits (heavy and charged attacks, running and jumping attacks, guard counters): how far they push, times Valheim's " +
                   "weapon knockback. 1 = Valheim's, 0 = no push.", new AcceptableValueRange<float>(0f, 2f)));
            // Typed values are kept to two decimals, as the sliders step.
            foreach (var entry in new[] { WeaponKnockbackScale, WeaponKnockbackHeavyScale })
                entry.SettingChanged += (_, _) =>
                {
                    // Setting the rounded value fires this handler again, which then finds nothing
                    // to change; a typed 0.347 becomes 0.35.
                    float rounded = (float)Math.Round(entry.Value, 2);
                    if (entry.Value != rounded) entry.Value = rounded;
                };
            // Hidden count in "Z - Internal". At 0, a light knockback still at 1 (within float
            // tolerance) is lowered to 0.35; any other saved value stays.
            var knockbackRevision = c.Bind("Z - Internal", "WeaponKnockback revision", 0,
                new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (knockbackRevision.Value < 1)
            {
                if (Mathf.Approximately(WeaponKnockbackScale.Value, 1f)) // the untouched default: lighter hits push less
                    WeaponKnockbackScale.Value = 0.35f;
                knockbackRevision.Value = 1;
            }
            // Written to the file under "StaggerScale", though the field is PoiseScale.
            PoiseScale = Bind(c, COMBAT, "StaggerScale", 1f, CombatOrdered("Multiplies how much each swing staggers."), "Balance");
            ValheimTreeChops = Bind(c, COMBAT, "ValheimTreeChops", true,
                CombatOrdered("On: attacking with an axe while a tree, log or stump is right in front of you plays Valheim's own chop swing; " +
                   "the Elden Ring moveset comes back once the swing is over."));
            ValheimIframes = Bind(c, COMBAT, "ValheimIframes", false,
                CombatOrdered("Off (Elden Ring): rolls are invincible for frames 0-13 at 30 per second (0.43 s; 0-12 when heavily loaded), the backstep for " +
                   "0-7 (0.23 s). On (Valheim): every roll and backstep is invincible from its start for as long as Valheim's own dodge is (up to " +
                   "its dodge clip's DodgeMortal event, read from the game; the log line \"Valheim's dodge\" gives it)."));
            // STAMINA entries carry over from "Balance" like the combat ones, but get no order.
            NegativeStamina = Bind(c, STAMINA, "NegativeStamina", true,
                "On (Elden Ring): any attack can start while there is stamina left, whatever it costs. One that runs the bar dry leaves it empty " +
                "(flashing red) until that attack is over, so no chain goes on and the next press is a first attack; then it refills as usual. " +
                "Off (Valheim): an attack needs its whole cost.", "Balance");
            // 25 to 400 percent, bound with a range but no order.
            StaminaRegenRate = Bind(c, STAMINA, "StaminaRegenRate", 100,
                new ConfigDescription("Stamina regeneration, in percent: Valheim's own world setting (setkey staminaregenrate), applied while Eldenheim is enabled. 100 = vanilla.", new AcceptableValueRange<int>(25, 400)), "Balance");
            SneakStamina = Bind(c, STAMINA, "SneakStamina", true,
                "On: sneaking (crouched and moving) drains stamina as in Valheim. Off (Elden Ring): crouching is free. Sneak skill is raised either way.", "Balance");
            GearPenalties = Bind(c, STAMINA, "GearPenalties", false,
                "Valheim's movement penalties from gear (heavy armor, tower shields, big weapons): on, walking and running pay the " +
                "items' movement modifier, sprinting 1.5 times it, and running and jumping cost more stamina, as in Valheim. Off: gear " +
                "never slows the player or adds to those costs; its bonuses (Fenris armor) still count.", "Balance");
            LockOnDot = Bind(c, VISUALS, "LockOnDot", true, "A dot on the locked-on target, as in Elden Ring.", "Visuals");
            SwingTrails = Bind(c, VISUALS, "SwingTrails", true, "The weapon's white swing trail over each hit's active frames.", "Visuals");
            BowAnimations = Bind(c, VISUALS, "BowAnimations", true, "Bows draw, aim and shoot with Elden Ring's bow animations (upper body; walking, aiming and the shot stay Valheim's).");
            // Slider percent from the old 0-1 fraction.
            if (_orphans != null && _orphans.TryGetValue(new ConfigDefinition(VISUALS, "SprintLean"), out string oldLean) &&
                float.TryParse(oldLean, NumberStyles.Float, CultureInfo.InvariantCulture, out float lean))
            {
                // The old fraction is moved to the new key as a whole percent before that key is
                // bound; 0.65 becomes "65". Math.Round rounds halves to even, so 0.125 gives 12.
                // An unreadable old value is left where it was, and the new entry starts at 65.
                _orphans.Remove(new ConfigDefinition(VISUALS, "SprintLean"));
                _orphans[new ConfigDefinition(VISUALS, "SprintLeanPercent")] = ((int)Math.Round(lean * 100f)).ToString();
            }
            // 0 to 100 percent, with 65 as the default.
            SprintLean = Bind(c, VISUALS, "SprintLeanPercent", 65, new ConfigDescription(
                "How much of Elden Ring's forward lean the sprint keeps, in percent (Valheim's character already stoops; 100 = all of it).",
                new AcceptableValueRange<int>(0, 100)), "Visuals");
            GuardCounterSound = Bind(c, SOUND, "GuardCounterSound", true,
                "The guard counter's own Elden Ring sound, on top of Valheim's swing (needs the sandbox's baked sounds; see README).", "Sound");
            foreach (var old in new[] { "GuardCounterVolume", "GuardBreakVolume", "ParryVolume" })
                { _orphans?.Remove(new ConfigDefinition(SOUND, old)); _orphans?.Remove(new ConfigDefinition("Sound", old)); }
            // Older volume keys without the Percent suffix were removed just above, in both SOUND
            // and the old "Sound" section, so these start from their defaults.
            GuardCounterVolume = Bind(c, SOUND, "GuardCounterVolumePercent", 30, new ConfigDescription(
                "Its level, in percent of the game's own mix.", new AcceptableValueRange<int>(0, 100)));
            GuardBreakVolume = Bind(c, SOUND, "GuardBreakVolumePercent", 40, new ConfigDescription(
                "Elden Ring's guard-break sound when the block meter fills, at this level (percent of the game's own mix), on top of Valheim's " +
                "block sound (Valheim has none of its own). Needs the sandbox's baked sounds (see README). 0 = off.",
                new AcceptableValueRange<int>(0, 100)));
            // Runs at each start: a pair saved at exactly 40 and 30 is swapped to 30 and 40, and
            // any other pair is kept.
            if (GuardCounterVolume.Value == 40 && GuardBreakVolume.Value == 30)
            {
                GuardCounterVolume.Value = 30; // the counter was the quieter of the two: swap them
                GuardBreakVolume.Value = 40;
            }
            ParrySound = Bind(c, SOUND, "ParrySound", true,
                "On: a parry (Valheim's perfect block) rings with Elden Ring's parry sound instead of Valheim's; its flash stays. Off: " +
                "Valheim's. Needs the sandbox's baked sounds (see README).");
            // 0 to 100, with 40 as the default.
            ParryVolume = Bind(c, SOUND, "ParryVolumePercent", 40, new ConfigDescription(
                "Its level, in percent of the game's own mix.", new AcceptableValueRange<int>(0, 100)));
            IframeDebug = Bind(c, DEBUG, "IframeDebug", false,
                "Shows invincibility: a pale blue capsule round the player while hits pass through, and at the top of the screen " +
                "the current action's frame and its i-frame window (Elden Ring's or, with ValheimIframes, Valheim's).");
            HitboxDebug = Bind(c, DEBUG, "HitboxDebug", false,
                "Draws the weapons' hit capsules: each held item's always (green, red while a hit window is open) and Elden Ring's " +
                "own blade path during a window (yellow). A hit lands where either touches.");
            CombatLog = Bind(c, DEBUG, "CombatLog", false,
                "On-screen list of recent stamina use and damage dealt, with totals. Switching it off clears it.");
            EventLog = Bind(c, DEBUG, "EventLog", false,
                "Writes every swing, hit, stamina use and reaction to the BepInEx log and results.log. Each line is a disk write, so leave it off when playing.");

            // a control setting, ordered from the top of its section down
            ConfigDescription Ordered(string text, AcceptableValueBase range = null) =>
                new(text, range, new ConfigurationManagerAttributes { Order = o-- });

            // a combat setting, ordered from the top of Combat down
            ConfigDescription CombatOrdered(string text, AcceptableValueBase range = null) =>
                new(text, range, new ConfigurationManagerAttributes { Order = section-- });

            // a balance-preset slider
            ConfigEntry<float> BalanceSlider(string key, float def, float min, float max, string text) =>
                c.Bind(COMBAT, key, def,
                    new ConfigDescription("Souls Combat Only balance preset: " + text,
                        new AcceptableValueRange<float>(min, max)));

            // a stagger-preset slider
            ConfigEntry<float> StaggerSlider(string key, float def, string text) =>
                c.Bind(COMBAT, key, def,
                    new ConfigDescription("Souls Combat Only stagger preset: " + text,
                        new AcceptableValueRange<float>(0f, 100f)));
        }
    }
}
