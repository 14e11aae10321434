/*
 * While the Elden Ring layout is wanted, a Harmony postfix on ZInput's gamepad layout loader
 * overrides the first binding of a fixed set of Valheim actions with paths from PadLayout and
 * rebuilds the controller diagram's presentation table to match. The Runner component checks once
 * a second whether the layout or item mode has drifted from what was applied and, if so, re-runs
 * the loader through Refresh. Every frame, Runner also reads buttons directly for taps and holds
 * that bindings cannot express: map, inventory and pause menu, radial and tool picker, item use,
 * next weapon and guardian power. The shared state is applied and appliedMode, written only by the
 * postfix path and read by the prompts, the Y prefix and Runner. Init must run once, with a host
 * GameObject for the components.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxleVik
{
    // The Elden Ring controller layout: while the Elden Ring combat holds
    // the pad, Valheim's gamepad actions move to Elden Ring's buttons —
    // flasks on the item button, D-pad to switch items and weapons, Start
    // for the inventory, View for the map — and the controller diagram and
    // the prompts in the world show the new jobs. Off, Valheim keeps its
    // own layout.
    public static class ErPad
    {
        /// <summary>
        /// Read through Wanted; a change to it immediately re-runs Valheim's layout load through
        /// Refresh.
        /// </summary>
        public static ConfigEntry<bool> Layout;
        /// <summary>
        /// Set to true just before the centre-screen message in Buttons, so the message appears
        /// once per config file rather than once per session.
        /// </summary>
        static ConfigEntry<bool> shownHint;

        /// <summary>
        /// Valheim's private layout loader; it is both the patch target for LayoutPostfix and what
        /// Refresh invokes. If it is not found, Refresh's null-conditional call does nothing.
        /// </summary>
        static readonly MethodInfo UpdateLayout =
            AccessTools.Method(typeof(ZInput), "UpdateGamepadInputLayout");

        // The buttons by name, and what Valheim shows for them in the
        // controller diagram.
        static readonly FieldInfo ButtonsF = AccessTools.Field(typeof(ZInput), "m_buttons");
        /// <summary>
        /// Read as a non-generic IDictionary in Diagram, because its key and value types are not
        /// named here.
        /// </summary>
        static readonly FieldInfo PresentationF =
            AccessTools.Field(typeof(ZInput), "m_presentationButtons");
        // Diagram entries shown as alternate buttons.
        static readonly HashSet<string> Alt = new HashSet<string>
        {
            "JoyChat", "JoyToggleHUD", "JoyCamZoomIn", "JoyCamZoomOut",
            "JoyMiniMapZoomIn", "JoyMiniMapZoomOut", "JoyAutoPickup"
        };

        public static bool EitrChosen;

        // The buttons by their face, so the rest of this file does not
        // carry the strings around.
        const string A = "<Gamepad>/buttonSouth";
        const string B = "<Gamepad>/buttonEast";
        const string X = "<Gamepad>/buttonWest";
        const string Y = "<Gamepad>/buttonNorth";
        const string LB = "<Gamepad>/leftShoulder";
        const string RB = "<Gamepad>/rightShoulder";
        const string LT = "<Gamepad>/leftTrigger";
        const string RT = "<Gamepad>/rightTrigger";
        const string L3 = "<Gamepad>/leftStickPress";
        const string R3 = "<Gamepad>/rightStickPress";
        const string Start = "<Gamepad>/start";
        /// <summary>
        /// View is the Input System's "select" control.
        /// </summary>
        const string View = "<Gamepad>/select";
        const string Up = "<Gamepad>/dpad/up";
        const string Down = "<Gamepad>/dpad/down";
        const string Left = "<Gamepad>/dpad/left";
        const string Right = "<Gamepad>/dpad/right";

        /// <summary>
        /// True only after Apply has finished overriding bindings. Every LayoutPostfix resets it to
        /// false first, so a failed or unwanted apply leaves it false.
        /// </summary>
        static bool applied;
        static bool appliedItems;
        /// <summary>
        /// Written at the end of Apply; Runner compares Items against it to detect a mode change
        /// that needs a re-apply.
        /// </summary>
        static ItemMode appliedMode; // applied while items meant this

        /// <summary>
        /// Chosen by Items. It selects which item entries the diagram adds and how Runner treats
        /// the item button: tap-only use for Flasks and Hotbar, and tap or hold with Guard extras
        /// for PovItems.
        /// </summary>
        public enum ItemMode
        {
            Flasks,
            PovItems,
            Hotbar
        }

        /// <summary>
        /// All three parts must hold; before Init binds Layout this is false.
        /// </summary>
        public static bool Wanted { get {
            return Layout != null && Layout.Value
                && EldenheimCompat.Active;
        } }
        /// <summary>
        /// Reports what the last layout load achieved. It can lag behind Wanted for up to a second,
        /// until Runner's next check calls Refresh.
        /// </summary>
        public static bool On { get { return applied; } }

        // What the item button does: flasks with the Elden Ring flasks,
        // otherwise Path of Valheiman's items if present, else the hotbar.
        public static ItemMode Items { get {
            // Example: with CombatOnly.Active true, flasks are never the mode even if
            // Flask.Enabled is true; PovPad.Available then picks PovItems over Hotbar.
            if (CombatOnly.Active || !Flask.Enabled)
            {
                return PovPad.Available ? ItemMode.PovItems : ItemMode.Hotbar;
            }
            return ItemMode.Flasks;
        } }

        // The prompts the world shows for the pad.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void WorldHints()
        {
            // Inlining is turned off for this method, so any failure to reach RuneheimCore's types
            // happens at its call inside Init's try. The delegate is evaluated by RhPad whenever
            // it wants a prompt, and it returns null to show nothing while the layout is not
            // applied or there is no local player.
            RuneheimCore.RhPad.SetWorldHints(delegate
            {
                if (!On)
                {
                    return null;
                }
                Player p = Player.m_localPlayer;
                if (p == null)
                {
                    return null;
                }
                // In build placement, the prompt lists the placement buttons by their ZInput names
                // with {#...} tokens; otherwise combat actions are listed with {@...} tokens.
                if (p.InPlaceMode())
                {
                    return "{#JoyPlace} Place     {#JoyRemove} Remove     "
                        + "{#JoyBuildMenu} Build menu     {#JoyRotate} Rotate     "
                        + "{#JoyAltPlace} Free place     {#JoyNextSnap} Snap";
                }
                // Items is read on every call, so the word switches between "Flask" and "Use item"
                // as soon as the mode changes, even before a re-apply.
                string item = Items == ItemMode.Flasks ? "Flask" : "Use item";
                return "{@LightAttack} Attack     {@HeavyAttack} Heavy     "
                    + "{@Guard} Guard     {@Dodge} Dodge     "
                    + "{@LockOn} Lock on     {@Interact} Interact     "
                    + "{@UseItem} " + item + "     "
                    + "{@NextItem} Next item     {@NextWeapon} Next weapon";
            });
        }

        public static void Init(ConfigFile c, GameObject host)
        {
            try
            {
                // A failure here is only swallowed, so the config entries, patches and components
                // below are still set up.
                WorldHints();
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
            Layout = c.Bind("Controller", "Elden Ring controller layout", true,
                "With a controller and the Elden Ring combat: Elden Ring's "
                + "buttons, whichever Valheim controller layout is picked "
                + "(Valheim's swap triggers / face buttons options don't "
                + "change it). Y interacts, X uses your item (flask), D-pad switches "
                + "item and weapons, Start opens the inventory, View the map. "
                + "Valheim's controller diagram (Settings > Controls) and the "
                + "Compendium show every button. Off: Valheim's own layout.");
            // Browsable false keeps this flag out of configuration manager listings.
            shownHint = c.Bind("Controller", "Layout hint shown", false,
                new ConfigDescription("Internal: the one-time hint about "
                + "the controller layout was shown.", null,
                new ConfigurationManagerAttributes { Browsable = false }));
            // The layout is not applied here directly: Refresh reloads Valheim's layout, and the
            // postfix then applies or leaves off according to Wanted.
            Layout.SettingChanged += delegate { Refresh(); };

            // This can return without adding anything if Localization is not ready yet; Runner
            // retries once a second until it succeeds.
            AddWords();

            // New layouts load through UpdateGamepadInputLayout: the
            // rebinding runs after it.
            try
            {
                var h = new Harmony("welnelix.ixlevik.pad");
                h.Patch(UpdateLayout, postfix:
                    new HarmonyMethod(typeof(ErPad), "LayoutPostfix"));
                // This patch is optional: if InventoryGui.Update is not found, only the Y handling
                // is skipped.
                MethodInfo igUpdate = AccessTools.Method(typeof(InventoryGui), "Update");
                if (igUpdate != null)
                {
                    h.Patch(igUpdate,
                        prefix: new HarmonyMethod(typeof(ErPad), "InventoryYPrefix"));
                }
            }
            catch (Exception e)
            {
                // A patch failure is logged, and execution continues so PadLayout, PovPad and the
                // components are still set up.
                Plugin.Log.LogWarning("Controller layout: " + e.Message);
            }
            PadLayout.Init(c);
            PovPad.Init();
            // Runner is attached to host, so its per-frame reading lasts as long as that object
            // does.
            host.AddComponent<Runner>();
            EquipHud.Init(c);
            host.AddComponent<EquipHud>();
            host.AddComponent<PovTreePad>();
        }

        // Y's press is cleared once per down event, ahead of the inventory's
        // own check, while the inventory is closed and no radial or piece
        // selection is up.
        static void InventoryYPrefix(InventoryGui __instance)
        {
            try
            {
                // While the inventory is visible, Y is left alone for the inventory's own use.
                if (!applied || __instance == null || InventoryGui.IsVisible() || !ZInput.IsGamepadActive())
                {
                    return;
                }
                if (Hud.IsPieceSelectionVisible() || Hud.InRadial())
                {
                    return;
                }
                if (ZInput.GetButtonDown("JoyButtonY"))
                {
                    ZInput.ResetButtonStatus("JoyButtonY");
                }
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
        }

        // The current layout is rebuilt into the new one after Valheim
        // loads its own.
        static void LayoutPostfix(ZInput __instance)
        {
            // Cleared before anything else, so when the layout is not wanted, On reports false and
            // Valheim's freshly loaded layout stays as it is.
            applied = false;
            if (!Wanted)
            {
                return;
            }
            try
            {
                // If Apply throws, applied stays false; Runner then sees Wanted differ from
                // applied and calls Refresh again on each one-second check.
                Apply(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Controller layout: " + e.Message);
            }
        }

        /// <summary>
        /// Shorthand for the Input System path that PadLayout assigns to an action; an empty result
        /// leaves the action unbound.
        /// </summary>
        static string P(PadLayout.Act a) { return PadLayout.Path(a); }

        static void Apply(ZInput z)
        {
            // If the button table cannot be read, Apply returns before setting applied, so the
            // layout counts as not applied.
            var buttons = ButtonsF?.GetValue(z)
                as Dictionary<string, ZInput.ButtonDef>;
            if (buttons == null)
            {
                return;
            }
            // Items is read once, so the diagram and appliedMode describe the same mode even if
            // Items changes while Apply runs.
            ItemMode mode = Items;

            // Valheim's actions and the button each gets in this layout
            // (empty: unbound).
            var map = new Dictionary<string, string>
            {
                { "JoyUse", P(PadLayout.Act.Interact) },    // interact
                { "JoyJump", P(PadLayout.Act.Jump) },       // jump
                { "JoyDodge", P(PadLayout.Act.Dodge) },      // roll
                { "JoyBlock", P(PadLayout.Act.Guard) },      // left hand
                { "JoyAttack", P(PadLayout.Act.LightAttack) }, // right-hand attack
                { "JoySecondaryAttack", P(PadLayout.Act.HeavyAttack) },
                { "JoyCrouch", P(PadLayout.Act.Crouch) },    // sneak
                { "JoyGP", "" },
                { "JoyRadial", "" },
                { "JoyInventory", "" },
                { "JoyMenu", "" },
                { "JoyMap", "" },
                { "JoySit", "" },
                { "JoyHide", "" },
                { "JoyRun", "" },

                { "JoyAltKeys", P(PadLayout.Act.Map) },
                { "JoyChat", P(PadLayout.Act.Menu) },
                { "JoyToggleHUD", P(PadLayout.Act.UseItem) },
                { "JoyCamZoomIn", "<Gamepad>/rightStick/up" },
                { "JoyCamZoomOut", "<Gamepad>/rightStick/down" },
                { "JoyMiniMapZoomIn", Right },
                { "JoyMiniMapZoomOut", Left },
                { "JoyAutoPickup", P(PadLayout.Act.Crouch) },

                { "JoyHotbarLeft", "" },
                { "JoyHotbarRight", "" },
                { "JoyHotbarUse", "" }
            };
            // Only binding index 0 of each action is overridden. An empty override path makes that
            // binding match no control, which is how the "" entries unbind buttons. Names missing
            // from ZInput's table, or actions with no bindings, are skipped. Several names can
            // share a path; for example, JoyCrouch and JoyAutoPickup both get the Crouch button.
            foreach (var kv in map)
            {
                ZInput.ButtonDef d;
                if (buttons.TryGetValue(kv.Key, out d) && d?.ButtonAction != null)
                {
                    if (d.ButtonAction.bindings.Count > 0)
                    {
                        d.ButtonAction.ApplyBindingOverride(0, kv.Value);
                    }
                }
            }
            try
            {
                // A diagram failure is only logged: the bindings are already overridden, and
                // applied is still set.
                Diagram(z, map, mode);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Controller diagram: " + e.Message);
            }
            applied = true;
            appliedMode = mode;
        }

        // The diagram reads ZInput's presentation table, not the bindings:
        // the active layout's entries for the mapped names (or of our own)
        // are dropped and replaced by entries for this map.
        static void Diagram(ZInput z, Dictionary<string, string> map,
            ItemMode items)
        {
            // Read the table's element types off the first entries it
            // holds, without naming the private types.
            IDictionary pres = PresentationF?.GetValue(z) as IDictionary;
            // The presentation table is handled through reflection, so if the field is missing the
            // diagram is left untouched.
            if (pres == null) return;
            Type keyT = null, valT = null;
            foreach (DictionaryEntry de in pres)
            {
                keyT = de.Key.GetType();
                valT = de.Value.GetType();
                break;
            }
            // An empty table gives no element types to copy, so the diagram is left as it is.
            if (keyT == null) return;
            BaseLayout layout = ZInput.GetActiveLayout();
            // These reflected properties expect the key type to expose Name and Layout. Entries
            // are built below by constructor argument order: key (name, layout) and value (name,
            // path, alt, true).
            PropertyInfo nameP = AccessTools.Property(keyT, "Name");
            PropertyInfo layoutP = AccessTools.Property(keyT, "Layout");
            PropertyInfo hintsP = AccessTools.Property(valT, "ShowHints");
            var drop = new List<object>();
            foreach (DictionaryEntry de in pres)
            {
                string name = (string)nameP.GetValue(de.Key);
                object lo = layoutP.GetValue(de.Key);
                // Only entries for the active layout, or of the AllLayouts kind, are candidates.
                // For example, ("JoyUse", active layout) is dropped, while ("JoyUse", another
                // layout) is kept.
                bool mine = Equals(lo, layout) ||
                    (lo != null && lo.GetType().Name == "AllLayouts");
                if (!mine)
                {
                    continue;
                }
                // JoyRh entries are dropped as well, so re-applying does not keep entries from an
                // item mode that is no longer current, such as JoyRhFlask after switching to
                // Hotbar.
                if (map.ContainsKey(name) || name.StartsWith("JoyRh"))
                {
                    drop.Add(de.Key);
                }
            }
            // Removal waits until after enumeration, because changing a dictionary during foreach
            // throws.
            foreach (object k in drop)
            {
                pres.Remove(k);
            }
            // Empty paths add nothing, so unbound actions disappear from the diagram. The Contains
            // check skips a key already present, for example an AllLayouts entry with the same
            // name that does not equal the new key.
            void Add(string name, string path, bool alt)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                object key = Activator.CreateInstance(keyT, name, layout);
                if (!pres.Contains(key))
                {
                    pres.Add(key, Activator.CreateInstance(valT,
                        name, path, alt, true));
                }
            }
            foreach (var kv in map)
            {
                Add(kv.Key, kv.Value, Alt.Contains(kv.Key));
            }
            // The entries of our own by name: descriptions look them up
            // in ZInput's table.
            Add("JoyRhLockOn", P(PadLayout.Act.LockOn), false);
            // The sprint entry shows the Sprint button only when sprint is separate; otherwise it
            // shows the Dodge button, which then does both.
            Add("JoyRhSprint", CaldeNia.Settings.SeparateSprint.Value
                ? P(PadLayout.Act.Sprint) : P(PadLayout.Act.Dodge), false);
            Add("JoyRhTwoHand", P(PadLayout.Act.Interact), false);
            Add("JoyRhSpecial", P(PadLayout.Act.Guard), false);
            Add("JoyRhPause", P(PadLayout.Act.Menu), false);
            Add("JoyRhMapAlt", P(PadLayout.Act.Map), false);
            Add("JoyRhPower", P(PadLayout.Act.Power), false);
            Add("JoyRhSecondary", P(PadLayout.Act.Secondary), false);
            Add("JoyRhNextWeapon", P(PadLayout.Act.NextWeapon), false);
            string use = P(PadLayout.Act.UseItem);
            string next = P(PadLayout.Act.NextItem);
            // Exactly one of the three item blocks matches the mode, so the diagram shows only
            // that mode's use and switch entries.
            if (items == ItemMode.Flasks)
            {
                Add("JoyRhFlask", use, false);
                Add("JoyRhFlaskSwitch", next, false);
            }
            if (items == ItemMode.PovItems)
            {
                Add("JoyRhPovItem", use, false);
                Add("JoyRhPovItemSwitch", next, false);
                Add("JoyRhPovExtras", P(PadLayout.Act.Guard), false);
            }
            if (items == ItemMode.Hotbar)
            {
                Add("JoyRhItem", use, false);
                Add("JoyRhItemSwitch", next, false);
            }
        }

        /// <summary>
        /// Registers the labels through Localization's AddWord, called by reflection. It is called
        /// both from Init and from Runner whenever the pad's glyph kind changes, which matters
        /// because some labels are built through RhPad.Say.
        /// </summary>
        static void AddWords()
        {
            // The words for our own diagram entries.
            var words = new Dictionary<string, string>
            {
                { "settings_rhlockon", "Lock on" },
                { "settings_rhsprint", "Sprint" },
                { "settings_rhtwohand", RuneheimCore.RhPad.Say("Two-hand (with {RB} / {LB})") },
                { "settings_rhspecial", RuneheimCore.RhPad.Say("With {Y}: special use") },
                { "settings_rhpause", "Inventory (hold: menu)" },
                { "settings_rhmapalt", "Map (hold: gray actions)" },
                { "settings_rhpower", "Forsaken Power" },
                { "settings_rhsecondary", "Secondary weapon" },
                { "settings_rhnextweapon", "Next weapon" },
                { "settings_rhflask", "Drink flask" },
                { "settings_rhflaskswitch", "Switch flask" },
                { "settings_rhpovitem", "Use item (hold: reload)" },
                { "settings_rhpovitemswitch", "Next item" },
                { "settings_rhitem", "Use potion" },
                { "settings_rhitemswitch", "Next potion" },
                { "settings_rhpovextras", RuneheimCore.RhPad.Say("With D-pad / {X}: Path of Valheiman") }
            };
            try
            {
                MethodInfo add = AccessTools.Method(typeof(Localization), "AddWord");
                // Nothing is added when there is no Localization instance or no AddWord method.
                if (Localization.instance == null || add == null) return;
                foreach (var kv in words)
                {
                    add.Invoke(Localization.instance, new object[] { kv.Key, kv.Value });
                }
                // The translations are cached; the cache empties so the
                // new words are what show.
                object cache = AccessTools.Field(typeof(Localization), "m_cache")
                    ?.GetValue(Localization.instance);
                // EvictAll is looked up by name on the cache's runtime type; if it is absent, the
                // cache is left as it is.
                cache?.GetType().GetMethod("EvictAll")?.Invoke(cache, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Controller diagram words: " + e.Message);
            }
        }

        /// <summary>
        /// Re-runs Valheim's own layout load with true, so LayoutPostfix decides on the current
        /// Wanted and mode. This does nothing before ZInput exists.
        /// </summary>
        public static void Refresh()
        {
            try
            {
                if (ZInput.instance != null)
                {
                    UpdateLayout?.Invoke(ZInput.instance, new object[] { true });
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Controller layout: " + e.Message);
            }
        }

        // Reads the buttons Valheim's bindings don't cover.
        sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Times use unscaledTime, so holds are measured in real time even while the game's
            /// time scale is zero.
            /// </summary>
            float checkAt, startAt, viewAt, xAt;
            /// <summary>
            /// Each xDown-style flag is true from a button's press to its release; each Fired flag
            /// records that the hold action already ran, so the release does nothing.
            /// </summary>
            bool menuFired, startDown, viewDown, viewUsed, xDown, xFired;
            bool wordsAdded;
            // The words go in once the game's localization is loaded, and
            // again when the pad's glyph kind changes.
            int wordsKind = -1;
            // Next weapon: tap cycles, hold sheathes.
            bool rDown, rFired;
            float rAt;
            // Radial button: tap opens the radial, hold the tool picker.
            bool uDown, uFired; float uAt;
            /// <summary>
            /// Player's private guardian power method; if it is not found, the null-conditional
            /// call skips it.
            /// </summary>
            static readonly MethodInfo GuardianPower =
                AccessTools.Method(typeof(Player), "StartGuardianPower");

            void Update()
            {
                if (Menu.IsVisible())
                {
                    PadLayout.PauseDiagram();
                }
                // The one-second gate keeps the words, engine and layout checks off the per-frame
                // path; button reading below still runs every frame.
                if (Time.unscaledTime >= checkAt)
                {
                    checkAt = Time.unscaledTime + 1f;
                    if (!wordsAdded || wordsKind != RuneheimCore.RhPad.KindVersion)
                    {
                        if (Localization.instance != null)
                        {
                            // redo means the words were added before and only the glyph kind
                            // changed, so an applied layout is reloaded to rebuild the diagram
                            // with the new labels.
                            bool redo = wordsAdded;
                            AddWords();
                            wordsAdded = true;
                            wordsKind = RuneheimCore.RhPad.KindVersion;
                            if (redo && applied)
                            {
                                Refresh();
                            }
                        }
                    }
                    PadLayout.KeepEngine();
                    // Re-applies when the wanted layout or the item mode changed.
                    bool want = Wanted;
                    // Example: Flask.Enabled turns false while the Flasks mode is applied, so
                    // Items becomes PovItems or Hotbar, differs from appliedMode, and Refresh
                    // rebuilds the bindings and diagram. A true applied with Wanted now false also
                    // triggers a reload, whose postfix leaves the layout off.
                    if (want != applied || (want && Items != appliedMode))
                    {
                        Refresh();
                    }
                }
                if (!applied || !RuneheimCore.RhPad.Using)
                {
                    // Losing the pad mid-hold must not fire the press on
                    // release.
                    startDown = viewDown = xDown = false;
                    PovPad.Release();
                    return;
                }
                Player p = Player.m_localPlayer;
                // Whenever RhPad.Driving is true and neither the inventory nor the pause menu is
                // open, the press states are cleared and nothing here reads buttons.
                if (p == null || (RuneheimCore.RhPad.Driving
                    && !InventoryGui.IsVisible() && !Menu.IsVisible()))
                {
                    startDown = viewDown = xDown = false;
                    PovPad.Release();
                    return;
                }
                // Unlike the branches above, text focus keeps the press states, so nothing is read
                // here until focus leaves.
                if ((Chat.instance != null && Chat.instance.HasFocus()) ||
                    Console.IsVisible() || TextInput.IsVisible())
                {
                    return;
                }
                // While the tree is up, it owns the buttons.
                if (PovTreePad.Open)
                {
                    startDown = viewDown = xDown = false;
                    return;
                }
                try
                {
                    Buttons(p);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Controller: " + e.Message);
                }
            }

            void Buttons(Player p)
            {
                // Shown once.
                if (!shownHint.Value && !p.IsDead() &&
                    Hud.instance != null)
                {
                    // The flag is saved before the message, so the message is not shown twice.
                    shownHint.Value = true;
                    p.Message(MessageHud.MessageType.Center,
                        "Elden Ring controller layout: every button is shown "
                        + "in Settings > Controls and in the Compendium "
                        + "(Keybinds)");
                }
                // The map button's tap toggles the map; a hold with another
                // button doesn't.
                RuneheimCore.RhPad.Button mapb = PadLayout.Get(PadLayout.Act.Map);
                RuneheimCore.RhPad.Button menub = PadLayout.Get(PadLayout.Act.Menu);
                // Falls back to 0.5 s when PadLayout has no hold setting. Example: the map button
                // goes down at t=10.0 and up at t=10.3; 0.3 < 0.5 and no other button was used, so
                // the map toggles.
                float hold =
                    PadLayout.HoldTime != null ? PadLayout.HoldTime.Value : 0.5f;
                bool yHeld = RuneheimCore.RhPad.Held(mapb);
                if (RuneheimCore.RhPad.Down(mapb)) { viewDown = true; viewAt = Time.unscaledTime; viewUsed = false; }
                // Pressing any other button while the map button is held marks the press as a
                // chord, so its release does not toggle the map.
                if (viewDown && yHeld && AnyOtherDown()) viewUsed = true;
                if (viewDown && RuneheimCore.RhPad.Up(mapb))
                {
                    viewDown = false;
                    if (!viewUsed && Time.unscaledTime - viewAt < hold &&
                        Minimap.instance != null && !Menu.IsVisible() && !InventoryGui.IsVisible())
                    {
                        Minimap.instance.SetMapMode(Minimap.IsOpen()
                            ? Minimap.MapMode.Small : Minimap.MapMode.Large);
                    }
                }

                // While the map button is held, the other buttons are its.
                if (yHeld)
                {
                    // This return also skips the menu button's tracking, so Start presses made
                    // during the chord are not seen.
                    return;
                }

                // Path of Valheiman's tree: the menu button with Guard held.
                if (RuneheimCore.RhPad.Down(menub)
                    && PovPad.Available
                    && RuneheimCore.RhPad.Held(PadLayout.Get(PadLayout.Act.Guard))
                    && !InventoryGui.IsVisible() && !Menu.IsVisible())
                {
                    // Returns before startDown is set, so releasing the menu button does not also
                    // toggle the inventory.
                    PovTreePad.Toggle();
                    return;
                }

                if (RuneheimCore.RhPad.Down(menub)) { startDown = true; startAt = Time.unscaledTime; menuFired = false; }
                // Start's hold opens the pause menu; the tap toggles the
                // inventory below.
                if (startDown && RuneheimCore.RhPad.Held(menub) && !menuFired
                    && Time.unscaledTime - startAt >= hold && !Menu.IsVisible()
                    && Menu.instance != null)
                {
                    // The inventory is hidden before the pause menu opens, so the two are never
                    // shown together from this hold.
                    if (InventoryGui.IsVisible())
                    {
                        InventoryGui.instance.Hide();
                    }
                    Menu.instance.Show();
                    // menuFired makes the coming release do nothing, and stops the hold from
                    // reopening the menu every frame.
                    menuFired = true;
                }
                if (startDown && RuneheimCore.RhPad.Up(menub))
                {
                    startDown = false;
                    if (!menuFired)
                    {
                        // Whatever is open closes, one per press: the pause
                        // menu, then the inventory; otherwise the inventory
                        // opens. Other windows keep their own close.
                        if (Menu.IsVisible())
                        {
                            Menu.instance.Hide();
                        }
                        else if (InventoryGui.IsVisible())
                        {
                            InventoryGui.instance.Hide();
                        }
                        else if (!Minimap.IsOpen() && !StoreGui.IsVisible() &&
                            !LevelScreen.IsOpen && !ClassScreen.IsOpen &&
                            InventoryGui.instance != null)
                        {
                            InventoryGui.instance.Show(null, 1);  // Tab
                        }
                    }
                }

                // Mass-plant: placing with Guard held.
                PovPad.MassPlant(Items == ItemMode.PovItems
                    && p.InPlaceMode()
                    && RuneheimCore.RhPad.Held(PadLayout.Get(PadLayout.Act.Guard)));

                // While any of these is open, the item and radial press states are cleared, so a
                // hold that began earlier does not fire later; the next-weapon state is not
                // touched here.
                if (Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() ||
                    StoreGui.IsVisible() || LevelScreen.IsOpen ||
                    ClassScreen.IsOpen || Hud.InRadial() || p.IsDead())
                {
                    xDown = false;
                    uDown = false;
                    return;
                }

                bool inPlace = p.InPlaceMode();
                bool guard = RuneheimCore.RhPad.Held(PadLayout.Get(PadLayout.Act.Guard));
                ItemMode items = Items;
                RuneheimCore.RhPad.Button useb = PadLayout.Get(PadLayout.Act.UseItem);
                RuneheimCore.RhPad.Button radb = PadLayout.Get(PadLayout.Act.Radial);

                // The radial button: a hold opens the tool picker, a tap
                // the radial.
                if (!guard && RuneheimCore.RhPad.Down(radb))
                {
                    uDown = true; uAt = Time.unscaledTime; uFired = false;
                }
                // uFired limits the hold to a single firing, and also turns the coming release
                // into a no-op.
                if (uDown && !uFired && RuneheimCore.RhPad.Held(radb) && Time.unscaledTime - uAt >= hold)
                {
                    uFired = true;
                    if (RuneheimCore.RhPad.ToolPicker != null)
                    {
                        RuneheimCore.RhPad.ToolPicker();
                    }
                    else
                    {
                        p.Message(MessageHud.MessageType.Center, "The tool picker needs Runeheim UI");
                    }
                }
                if (uDown && RuneheimCore.RhPad.Up(radb))
                {
                    uDown = false;
                    if (!uFired && Hud.instance != null)
                    {
                        try
                        {
                            Hud.instance.m_radialMenu.Open(
                                Hud.instance.m_config, null);
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogWarning("Radial menu: " + e.Message);
                        }
                    }
                }
                // In placement mode only the next-weapon button is handled; item use, item and
                // weapon switching, and the guardian power are skipped.
                if (inPlace)
                {
                    WeaponButton(p, hold);
                    return;
                }

                // When Guard is released, the D-pad and item button go back to normal item
                // handling on the next frame.
                if (items == ItemMode.PovItems && guard)
                {
                    // Guard held: the D-pad and the item button take
                    // Path of Valheiman's extras.
                    if (RuneheimCore.RhPad.Down(RuneheimCore.RhPad.Button.DpadUp))
                    {
                        PovPad.Press(PovPad.Action.Hugin);
                    }
                    if (RuneheimCore.RhPad.Down(RuneheimCore.RhPad.Button.DpadDown))
                    {
                        PovPad.Press(PovPad.Action.QuickStack);
                    }
                    if (RuneheimCore.RhPad.Down(RuneheimCore.RhPad.Button.DpadRight))
                    {
                        PovPad.Press(PovPad.Action.SortBag);
                    }
                    if (RuneheimCore.RhPad.Down(RuneheimCore.RhPad.Button.DpadLeft))
                    {
                        PovPad.CycleArrows(p);
                    }
                    if (RuneheimCore.RhPad.Down(useb))
                    {
                        PovPad.Press(PovPad.Action.QuickMark);
                    }
                    // Clearing xDown stops an item press that began before Guard was held from
                    // using the item or reloading on release.
                    xDown = false;
                    return;
                }
                else
                {
                    // X: flask sips, otherwise Valheim's item use.
                    if (items != ItemMode.PovItems
                        && RuneheimCore.RhPad.Down(useb))
                    {
                        QuickItems.Use(p);
                    }
                    if (items == ItemMode.PovItems)
                    {
                        // X's tap uses the item, its hold reloads.
                        if (RuneheimCore.RhPad.Down(useb))
                        {
                            xDown = true;
                            xAt = Time.unscaledTime;
                            xFired = false;
                        }
                        if (xDown && !xFired &&
                            RuneheimCore.RhPad.Held(useb) && Time.unscaledTime - xAt >= hold)
                        {
                            PovPad.Press(PovPad.Action.Reload);
                            xFired = true;
                        }
                        if (xDown && RuneheimCore.RhPad.Up(useb))
                        {
                            xDown = false;
                            if (!xFired)
                            {
                                QuickItems.Use(p);
                            }
                        }
                    }
                    // Item switching and the secondary weapon toggle act on the press, in every
                    // mode except when the Guard extras branch above returned.
                    if (RuneheimCore.RhPad.Down(PadLayout.Get(PadLayout.Act.NextItem)))
                    {
                        QuickItems.Next(p);
                    }
                    if (RuneheimCore.RhPad.Down(PadLayout.Get(PadLayout.Act.Secondary)))
                    {
                        WeaponSlots.Toggle(p);
                    }
                }
                WeaponButton(p, hold);

                // Guardian power: its own button.
                if (RuneheimCore.RhPad.Down(PadLayout.Get(PadLayout.Act.Power)))
                {
                    try
                    {
                        // Invoked with no arguments through reflection; a failure inside it is
                        // only logged.
                        GuardianPower?.Invoke(p, null);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Forsaken Power: " + e.Message);
                    }
                }
            }

            // The next weapon: the tap cycles the right hand, the hold
            // sheathes the hand items.
            void WeaponButton(Player p, float hold)
            {
                // The same tap/hold pattern as the other buttons, with its own flags: a hold fires
                // once, at the hold time, and the release then does nothing.
                RuneheimCore.RhPad.Button b = PadLayout.Get(PadLayout.Act.NextWeapon);
                if (RuneheimCore.RhPad.Down(b)) { rDown = true; rAt = Time.unscaledTime; rFired = false; }
                if (rDown && !rFired && RuneheimCore.RhPad.Held(b) && Time.unscaledTime - rAt >= hold)
                { rFired = true; p.HideHandItems(false, true); }
                if (rDown && RuneheimCore.RhPad.Up(b))
                {
                    rDown = false;
                    if (!rFired)
                    {
                        WeaponSlots.CycleRight(p);
                    }
                }
            }

            // Whether any button OTHER than the map one went down this
            // frame.
            static bool AnyOtherDown()
            {
                // Every value of the Button enum is checked, including the map button's current
                // choice from PadLayout, which is read again on each iteration.
                foreach (RuneheimCore.RhPad.Button d in
                    System.Enum.GetValues(typeof(RuneheimCore.RhPad.Button)))
                {
                    if (d != PadLayout.Get(PadLayout.Act.Map) && RuneheimCore.RhPad.Down(d))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
