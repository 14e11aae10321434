/*
 * Keeps one gamepad button per in-world action in BepInEx config entries, keeps them consistent,
 * and pushes them into the game and its settings UI. Init binds an entry per Def plus the preset,
 * sprint mode, hold time, camera speed and pause-diagram entries, then calls Sync and
 * PublishNames. Every button change goes through Changed, which swaps clashing actions, recomputes
 * the preset with Matching and syncs again. The static busy flag stops writes made by Changed and
 * ApplyPreset from re-entering those handlers. A Harmony prefix and postfix around
 * PlayerController.LateUpdate scale the gamepad sensitivity for that call only, and Page builds
 * the settings page, including a measured copy of the menu's controller picture on a generated
 * panel.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace IxleVik
{
    // Which controller button each Elden Ring action uses, and the settings under Mods > Controller layout: a
    // preset that sets them all, a button per action, the sprint mode, the hold time and the stick speed.
    public static class PadLayout
    {
        /// <summary>
        /// Custom is never applied as a preset; Matching yields it when the buttons match neither
        /// EldenRing nor LeftHanded.
        /// </summary>
        public enum Preset { EldenRing, LeftHanded, Custom }

        public enum SprintKind { Click, Hold }
        /// <summary>
        /// Each Act is a key in buttons and was, and its ToString name is what PublishNames hands
        /// to RhPad.SetAction.
        /// </summary>
        public enum Act
        {
            LightAttack, HeavyAttack, Guard, Dodge, LockOn, Power,
            Jump, Crouch, Sprint, Interact, UseItem, NextItem, Secondary, NextWeapon, Radial, Menu, Map
        }

        /// <summary>
        /// One row of Defs: the action, its config key, its description, the page heading it is
        /// grouped under, and Er, its button in the EldenRing preset and the config default.
        /// </summary>
        private class Def
        {
            public Act A; public string Key; public string Title; public string Desc; public string Group;
            public RhPad.Button Er;
        }

        // Key is the BepInEx config entry's name below.
        static readonly Def[] Defs = new Def[]
        {
            new Def{A=Act.LightAttack, Key="Light attack", Group="Combat", Er=RhPad.Button.RightShoulder,
                Desc="Light attack (the left-hand attack with a weapon in each hand is on Guard)."},
            new Def{A=Act.HeavyAttack, Key="Heavy attack", Group="Combat", Er=RhPad.Button.RightTrigger,
                Desc="Heavy attack; hold to charge."},
            new Def{A=Act.Guard, Key="Guard", Group="Combat", Er=RhPad.Button.LeftShoulder,
                Desc="Guard, or the left-hand attack. Also held for the combos: + Interact does what Shift + E does, + D-pad gives Path of Valheiman's extras."},
            new Def{A=Act.Dodge, Key="Dodge", Group="Combat", Er=RhPad.Button.East,
                Desc="Roll or backstep."},
            new Def{A=Act.LockOn, Key="Lock on", Group="Combat", Er=RhPad.Button.RightStickClick,
                Desc="Lock on to the enemy you face; flick the right stick to switch target."},
            new Def{A=Act.Power, Key="Forsaken Power", Group="Combat", Er=RhPad.Button.LeftTrigger,
                Desc="Use your Forsaken Power."},

            new Def{A=Act.Jump, Key="Jump", Group="Movement", Er=RhPad.Button.South, Desc="Jump."},
            new Def{A=Act.Crouch, Key="Crouch", Group="Movement", Er=RhPad.Button.LeftStickClick,
                Desc="Crouch (toggle). May share its button with Sprint: standing still it crouches."},
            new Def{A=Act.Sprint, Key="Sprint", Group="Movement", Er=RhPad.Button.LeftStickClick,
                Desc="Sprint (see Sprint mode below: a click or a hold). May share its button with Crouch: moving, it sprints."},

            new Def{A=Act.Interact, Key="Interact", Group="Items and weapons", Er=RhPad.Button.North,
                Desc="Pick up, open, rest. Also held for two-handing: + Light attack / + Guard."},
            new Def{A=Act.UseItem, Key="Use item", Group="Items and weapons", Er=RhPad.Button.West,
                Desc="Use the middle item of your item carousel (Path of Valheiman: hold to reload a crossbow)."},
            new Def{A=Act.NextItem, Key="Next item", Group="Items and weapons", Er=RhPad.Button.DpadDown,
                Desc="Roll the item carousel to the next item."},
            new Def{A=Act.Secondary, Key="Secondary weapon", Group="Items and weapons", Er=RhPad.Button.DpadLeft,
                Desc="Draw or stow your Secondary weapon."},
            new Def{A=Act.NextWeapon, Key="Next weapon", Group="Items and weapons", Er=RhPad.Button.DpadRight,
                Desc="Tap: swap to the next weapon in your bag. Hold: put your weapons away (sheathe)."},
            new Def{A=Act.Radial, Key="Radial menu", Group="Items and weapons", Er=RhPad.Button.DpadUp,
                Desc="Tap: Valheim's radial menu (hotbar, items, emotes). Hold: the tools on your hotbar, to pick one."},

            new Def{A=Act.Menu, Key="Inventory", Group="Screens", Er=RhPad.Button.Start,
                Desc="Tap: the inventory. Hold: the pause menu."},
            new Def{A=Act.Map, Key="Map", Group="Screens", Er=RhPad.Button.Select,
                Desc="Tap: the map. Hold: Valheim's grey actions (with Inventory: chat, Use item: hide the HUD, Crouch: auto-pickup, D-pad Left / Right: minimap zoom, right stick: camera zoom)."},
        };

        // ---- state -------------------------------------------------------------------------------

        public static ConfigEntry<Preset> PresetChoice;
        /// <summary>
        /// These entries stay null until Init runs, which is why CamPrefix, Changed and
        /// PauseDiagram check them for null.
        /// </summary>
        public static ConfigEntry<SprintKind> Sprint;
        public static ConfigEntry<float> HoldTime;
        public static ConfigEntry<float> CameraSpeed;
        public static ConfigEntry<bool> DiagramOnPause;

        /// <summary>
        /// Filled by Init; an empty dictionary means the entries are not bound yet, which
        /// KeepEngine checks.
        /// </summary>
        static readonly Dictionary<Act, ConfigEntry<RhPad.Button>> buttons = new Dictionary<Act, ConfigEntry<RhPad.Button>>();
        /// <summary>
        /// The last accepted button per action. SettingChanged carries no old value, so Changed
        /// reads the previous button from here to give it to the action it displaces.
        /// </summary>
        static readonly Dictionary<Act, RhPad.Button> was = new Dictionary<Act, RhPad.Button>();   // for "change another action moves the other"
        /// <summary>
        /// Set while Changed or ApplyPreset writes entries; the SettingChanged handlers fire
        /// synchronously on those writes and must then do nothing.
        /// </summary>
        static bool busy;   // re-entrancy guard while Changed / ApplyPreset sets other entries

        // Bumped whenever the layout changes.
        public static int Version { get; private set; }

        /// <summary>
        /// Before Init binds the entries, the Def's default button is returned.
        /// </summary>
        public static RhPad.Button Get(Act a) { return buttons.TryGetValue(a, out ConfigEntry<RhPad.Button> v) ? v.Value : Find(a).Er; }

        /// <summary>
        /// A linear scan over Defs; every Act has a Def, so the fallback to the first row only
        /// serves values outside the enum.
        /// </summary>
        static Def Find(Act a) { foreach (Def d in Defs) if (d.A == a) return d; return Defs[0]; }

        // The Input System control path of one button.
        public static string Path(RhPad.Button b)
        {
            // Maps a button to its Unity Input System control path; buttons not listed get the
            // default branch.
            switch (b)
            {
                case RhPad.Button.South: return "<Gamepad>/buttonSouth";
                case RhPad.Button.East: return "<Gamepad>/buttonEast";
                case RhPad.Button.West: return "<Gamepad>/buttonWest";
                case RhPad.Button.North: return "<Gamepad>/buttonNorth";
                case RhPad.Button.LeftShoulder: return "<Gamepad>/leftShoulder";
                case RhPad.Button.RightShoulder: return "<Gamepad>/rightShoulder";
                case RhPad.Button.LeftTrigger: return "<Gamepad>/leftTrigger";
                case RhPad.Button.RightTrigger: return "<Gamepad>/rightTrigger";
                case RhPad.Button.LeftStickClick: return "<Gamepad>/leftStickPress";
                case RhPad.Button.RightStickClick: return "<Gamepad>/rightStickPress";
                case RhPad.Button.Start: return "<Gamepad>/start";
                case RhPad.Button.Select: return "<Gamepad>/select";
                case RhPad.Button.DpadUp: return "<Gamepad>/dpad/up";
                case RhPad.Button.DpadDown: return "<Gamepad>/dpad/down";
                case RhPad.Button.DpadLeft: return "<Gamepad>/dpad/left";
                case RhPad.Button.DpadRight: return "<Gamepad>/dpad/right";
                default: return "";
            }
        }
        public static string Path(Act a) { return Path(Get(a)); }

        // ---- setup -------------------------------------------------------------------------------

        public static void Init(ConfigFile c)
        {
            // The section shared by every entry bound here.
            const string SECTION = "Controller layout";
            foreach (Def d in Defs)
            {
                // The default is the Def's Er button, so a fresh config file starts out as the
                // EldenRing preset.
                ConfigEntry<RhPad.Button> e = c.Bind(SECTION, d.Key, d.Er, d.Desc + " Only the Elden Ring controller"
                    + " layout uses it; menus keep their own buttons.");
                buttons[d.A] = e;
                // Seeded with the loaded value so the first change already has a valid old button
                // to swap to.
                was[d.A] = e.Value;
                Act act = d.A;
                // Each entry's handler passes its own action to Changed.
                e.SettingChanged += (_, __) => Changed(act);
            }

            PresetChoice = c.Bind(SECTION, "Layout preset", Preset.EldenRing, "Elden Ring (default) or Left-handed"
                + " (attacks on the left bumper and trigger, guard on the right). Changing a button makes it Custom.");
            // Skipped while busy, so Changed setting the preset to Custom or to a matching preset
            // does not re-apply it; picking Custom leaves the buttons as they are.
            PresetChoice.SettingChanged += (_, __) => { if (!busy && PresetChoice.Value != Preset.Custom) ApplyPreset(PresetChoice.Value); };

            Sprint = c.Bind(SECTION, "Sprint mode", SprintKind.Click, "Click: press the Sprint button while moving and"
                + " you sprint until you let go of the stick. Hold: sprint while you hold it.");

            // The range here, 0.2 to 1.2 seconds, is the same one the page's slider uses.
            HoldTime = c.Bind(SECTION, "Hold time", 0.5f, new ConfigDescription("Seconds a button is held for its hold"
                + " action: Inventory held opens the pause menu, Use item held reloads a crossbow (Path of Valheiman);"
                + " a Map press shorter than this opens the map.", new AcceptableValueRange<float>(0.2f, 1.2f)));
            CameraSpeed = c.Bind(SECTION, "Camera sensitivity", 1f, new ConfigDescription("How fast the right stick turns"
                + " the camera, on top of Valheim's own controller sensitivity (1 = Valheim's).",
                new AcceptableValueRange<float>(0.25f, 3f)));

            DiagramOnPause = c.Bind(SECTION, "Controller diagram on the pause menu", false,
                "Off: Valheim's controller picture shows on this page only (it covered Path of Valheiman's pause menu)."
                + " On: also under the pause menu, as in Valheim.");

            // Runs only after every entry is bound, so Sync and PublishNames see the whole layout.
            Sync();
            PublishNames();
            // Rebuilds the page when the controller kind changes, but only once the page has been
            // made at least once.
            try { RhPad.KindChanged += () => { if (pageMade) Page(); }; }
            catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PadLayout.cs", 110, "Init"); }   // the page is rebuilt once the kind changes

            // Stick speed: remembered and multiplied in LateUpdate's prefix, put back in its postfix.
            try
            {
                // Patches PlayerController.LateUpdate with CamPrefix and CamPostfix; a failure
                // only logs a warning and leaves camera speed unscaled.
                new Harmony("welnelix.ixlevik.padlayout").Patch(
                    AccessTools.Method(typeof(PlayerController), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(PadLayout), "CamPrefix"),
                    postfix: new HarmonyMethod(typeof(PadLayout), "CamPostfix"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Camera sensitivity: " + e.Message); }
        }

        // ---- logic -------------------------------------------------------------------------------

        static void Changed(Act a)
        {
            // A call made by the writes below returns here at once, so the swap logic runs once
            // per user change.
            if (busy) return;
            busy = true;
            try
            {
                // Example: Jump moves from South to East. Dodge holds East and does not share, so
                // Dodge goes to South and a message says so. Example with a partner: Crouch moves
                // from LeftStickClick to East; Dodge goes to LeftStickClick, and Sprint, still on
                // LeftStickClick and shareable with Crouch, follows Crouch to East.
                RhPad.Button now = buttons[a].Value, old = was[a];
                // A swap, not a clash: whatever used the button now uses this one's old place.
                foreach (KeyValuePair<Act, ConfigEntry<RhPad.Button>> o in buttons)
                    if (o.Key != a && o.Value.Value == now && !Shareable(a, o.Key))
                    {
                        // This write fires Changed for the moved action, which returns because
                        // busy is set, so its was entry is updated here by hand.
                        o.Value.Value = old;
                        was[o.Key] = old;
                        Message(Find(o.Key).Key + " moved to " + RhPad.Name(old));
                        // A partner still sharing the old button follows this one, so the moved action is alone there.
                        foreach (KeyValuePair<Act, ConfigEntry<RhPad.Button>> s in buttons)
                            if (s.Key != a && s.Key != o.Key && s.Value.Value == old && Shareable(a, s.Key))
                            { s.Value.Value = now; was[s.Key] = now; Message(Find(s.Key).Key + " moved to " + RhPad.Name(now)); }
                    }
                // Recorded only after the swaps, which needed the old value.
                was[a] = now;
                // Compared after every move is done; setting the preset fires its handler, which
                // sees busy and applies nothing.
                if (PresetChoice != null && PresetChoice.Value != Matching()) PresetChoice.Value = Matching();
            }
            finally { busy = false; }
            // Sync and PublishNames run after busy is cleared and once per user change, not for
            // each swapped entry.
            Sync();
            PublishNames();
        }

        // Crouch and Sprint may share their button: standing still it crouches, moving it sprints.
        static bool Shareable(Act a, Act b) { return (a == Act.Crouch && b == Act.Sprint) || (a == Act.Sprint && b == Act.Crouch); }

        // A preset's own button for one action; Custom choosing the same as a preset matches it.
        static RhPad.Button Of(Preset p, Def d)
        {
            // LeftHanded mirrors four actions between the shoulders and triggers; every other
            // action keeps its Er button.
            if (p == Preset.LeftHanded)
            {
                if (d.A == Act.LightAttack) return RhPad.Button.LeftShoulder;
                if (d.A == Act.HeavyAttack) return RhPad.Button.LeftTrigger;
                if (d.A == Act.Guard) return RhPad.Button.RightShoulder;
                if (d.A == Act.Power) return RhPad.Button.RightTrigger;
            }
            return d.Er;
        }

        /// <summary>
        /// Checks EldenRing before LeftHanded; the two differ on four actions, so at most one of
        /// them can match a layout.
        /// </summary>
        static Preset Matching()
        {
            foreach (Preset p in new[] { Preset.EldenRing, Preset.LeftHanded })
            {
                bool same = true;
                foreach (Def d in Defs)
                    if (buttons[d.A].Value != Of(p, d)) { same = false; break; }
                if (same) return p;
            }
            return Preset.Custom;
        }

        /// <summary>
        /// busy stops each entry's Changed from swapping while the preset is written, since midway
        /// through the loop two actions can briefly hold the same button.
        /// </summary>
        static void ApplyPreset(Preset p)
        {
            busy = true;
            try
            {
                // was is kept in step so a later Changed swaps from the preset's buttons.
                foreach (Def d in Defs) { buttons[d.A].Value = Of(p, d); was[d.A] = buttons[d.A].Value; }
            }
            finally { busy = false; }
            Sync();
            PublishNames();
        }

        // ---- making the buttons carry ---------------------------------------------------------------

        // Version on every change; keep the engine's look-up table in step.
        static void Sync()
        {
            // Readers can compare Version with a cached value to tell whether the layout changed
            // since they last looked.
            Version++;
            KeepEngine();
            ErPad.Refresh();
        }

        // Writes the chosen paths into the engine's gamepad settings.
        public static void KeepEngine()
        {
            // Called from Sync and also public; before Init there is nothing to write.
            if (buttons.Count == 0) return;   // not bound yet
            try
            {
                // Only eight actions are written into this settings dictionary; the others have no
                // key here. A null dictionary or a missing key is skipped.
                Dictionary<string, ConfigEntry<string>> b = CaldeNia.Settings.Gamepad;
                void Set(string key, Act a)
                {
                    // Written only when the path differs, so an unchanged layout causes no config
                    // write.
                    if (b != null && b.TryGetValue(key, out ConfigEntry<string> e) && e.Value != Path(a)) e.Value = Path(a);
                }
                Set("LightAttack", Act.LightAttack); Set("HeavyAttack", Act.HeavyAttack); Set("Guard", Act.Guard);
                Set("Dodge", Act.Dodge); Set("Jump", Act.Jump);
                Set("Crouch", Act.Crouch); Set("Sprint", Act.Sprint); Set("LockOn", Act.LockOn);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Controller layout: " + e.Message); }
        }

        // Each Act's button to Runeheim Core, so another plugin's key can follow it.
        static void PublishNames()
        {
            try
            {
                // Falls back to the Def's default when the action is not bound.
                foreach (Def d in Defs)
                    RhPad.SetAction(d.A.ToString(), buttons.TryGetValue(d.A, out ConfigEntry<RhPad.Button> e) ? e.Value : d.Er);
            }
            catch (Exception e) { Plugin.Log.LogInfo("Controller action names need Runeheim Core 1.3.5: " + e.GetType().Name); }
        }

        static void Message(string text)
        {
            // MessageHud.instance is null until the HUD exists, and the null-conditional call then
            // shows nothing.
            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text); }
            catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PadLayout.cs", 199, "Message"); }
        }

        // ---- camera sensitivity -----------------------------------------------------------------

        static float savedSens;
        /// <summary>
        /// Saves the game's sensitivity and multiplies it only while ErPad.On and CameraSpeed is
        /// bound. Example: sensitivity 2 and CameraSpeed 1.5 give 3 during LateUpdate.
        /// </summary>
        static void CamPrefix() { savedSens = PlayerController.m_gamepadSens; if (ErPad.On && CameraSpeed != null) PlayerController.m_gamepadSens = savedSens * CameraSpeed.Value; }
        /// <summary>
        /// Restores the saved value, so the multiplier never compounds from one frame to the next.
        /// </summary>
        static void CamPostfix() { PlayerController.m_gamepadSens = savedSens; }

        // ---- the Controller layout page: the diagram, a button per action, the rest ---------------

        // A copy of Valheim's controller picture from the menu, with its [settings_] labels stripped; returns the height it takes.
        static float Diagram(RectTransform box, float width)
        {
            // Without the menu or its gamepad root there is nothing to copy and the diagram takes
            // no height.
            GameObject root = Menu.instance != null ? Menu.instance.m_gamepadRoot : null;
            RectTransform rr = root != null ? root.transform as RectTransform : null;
            if (root == null || rr == null) return 0f;

            // Refresh the picture's labels for the connected controller first.
            try
            {
                Valheim.SettingsGui.GamepadMapController map = Menu.instance.m_gamepadMapController;
                // Asks the menu's map controller to show the active layout for the connected
                // gamepad type and glyphs before the copy is taken, so the copy carries current
                // labels.
                if (map != null) map.Show(ZInput.GetActiveLayout(), Valheim.SettingsGui.GamepadMapController.GetType(ZInput.ConnectedGamepadType, ZInput.CurrentGlyph, Settings.IsSteamRunningOnSteamDeck()));
            }
            catch (Exception e) { Plugin.Log.LogInfo("Controller diagram: " + e.Message); }

            // The copy is parented to the page's box and forced active even if the menu's own
            // picture is hidden.
            GameObject copy = UnityEngine.Object.Instantiate(root, box);
            copy.name = "rs_controller_diagram";
            copy.SetActive(true);

            // The copy is display only: no graphic in it takes clicks.
            foreach (Graphic g in copy.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;

            // Valheim's copy stays hidden till its own animation shows it; here its CanvasGroup alpha goes to 1.
            foreach (CanvasGroup w in copy.GetComponentsInChildren<CanvasGroup>(true)) { w.alpha = 1f; w.blocksRaycasts = false; }

            // Labels: the [settings_...] parts dropped, the rest joined again.
            foreach (TMP_Text v in copy.GetComponentsInChildren<TMP_Text>(true))
            {
                // Example: a label "A / [settings_x] / B" becomes "A / B"; labels without that
                // marker are left alone.
                if (v.text == null || !v.text.Contains("[settings_")) continue;
                List<string> keep = new List<string>();
                foreach (string p in v.text.Split('/')) if (!p.Contains("[settings_") && p.Trim().Length > 0) keep.Add(p.Trim());
                v.text = string.Join(" / ", keep);
            }

            // Pivot in the middle and anchored at the box's top centre, sized like the menu's
            // original, before anything is measured.
            RectTransform holder = (RectTransform)copy.transform;   // the picture, anchored at the top centre of the box
            holder.pivot = new Vector2(0.5f, 0.5f);
            holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 1f);
            holder.sizeDelta = rr.rect.size;
            holder.localScale = Vector3.one;
            holder.anchoredPosition = Vector2.zero;
            // Forces a layout pass so rects, scales and text bounds are current for the measuring
            // below.
            Canvas.ForceUpdateCanvases();

            // Bounds of what is visible, in the box's space.
            float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
            // The first active image named Controller, or whose sprite name mentions gamepad or
            // controller, is taken as the drawing.
            Image drawing = null;
            foreach (Image i in copy.GetComponentsInChildren<Image>(false))
                if (i.name == "Controller" || (i.sprite != null && (i.sprite.name.IndexOf("gamepad", StringComparison.OrdinalIgnoreCase) >= 0
                    || i.sprite.name.IndexOf("controller", StringComparison.OrdinalIgnoreCase) >= 0))) { drawing = i; break; }
            // The controller drawing itself, found by name, limits how big the other images may be.
            float drawW = 0f, drawH = 0f;
            // The ratio of lossy scales turns the drawing's rect size into the holder's scale, so
            // it compares with the other images measured the same way.
            if (drawing != null) { float s = drawing.rectTransform.lossyScale.x / Mathf.Max(0.0001f, holder.lossyScale.x); drawW = drawing.rectTransform.rect.width * s; drawH = drawing.rectTransform.rect.height * s; }
            // Only active graphics are measured; empty text and anything smaller than one unit or
            // nearly transparent is skipped.
            foreach (Graphic g in copy.GetComponentsInChildren<Graphic>(false))
            {
                TMP_Text t = g as TMP_Text;
                if (t != null && string.IsNullOrEmpty(t.text)) continue;
                RectTransform r = g.rectTransform;
                if (r.rect.width < 1f || r.rect.height < 1f || g.color.a < 0.05f || g.canvasRenderer.GetAlpha() < 0.05f) continue;
                float s = r.lossyScale.x / Mathf.Max(0.0001f, holder.lossyScale.x);
                if (g is Image im && im != drawing)
                {
                    string n = im.sprite != null ? im.sprite.name.ToLowerInvariant() : "";
                    // Example: with a drawing 400 wide, an image 700 wide exceeds 1.5 times that
                    // and is disabled, not measured.
                    if ((drawing != null && (r.rect.width * s > drawW * 1.5f || r.rect.height * s > drawH * 1.5f)) || n.Contains("fade") || n.Contains("shadow") || n.Contains("vignette") || n.Contains("gradient")) { g.enabled = false; continue; }   // oversized backgrounds, fades and shadows: hidden and not measured
                }
                Rect q = r.rect;
                // For text, its rendered bounds are measured when they have width, so wide text
                // boxes do not stretch the bounds.
                if (t != null) { Bounds b = t.textBounds; if (b.size.x > 1f) q = new Rect(b.min, b.size); }   // the text's own extent, not its rect
                foreach (Vector3 c in new[] { new Vector3(q.xMin, q.yMin), new Vector3(q.xMax, q.yMax) })
                {
                    // Two opposite corners are taken through world space into the box's space and
                    // widen the running bounds.
                    Vector2 o = box.InverseTransformPoint(r.TransformPoint(c));
                    left = Mathf.Min(left, o.x); right = Mathf.Max(right, o.x);
                    bottom = Mathf.Min(bottom, o.y); top = Mathf.Max(top, o.y);
                }
            }
            // If nothing was measured, the copy is removed and the diagram takes no height.
            if (right <= left || top <= bottom) { UnityEngine.Object.Destroy(copy); return 0f; }

            const float MARGIN = 8f;
            // Example: width 600 and a measured width of 740 give (600 - 8) / 740, which is 0.8;
            // the result is kept between 0.5 and 1.2.
            float fit = Mathf.Clamp((width - MARGIN) / (right - left), 0.5f, 1.2f);
            Plugin.Log.LogInfo(string.Format("Controller diagram: drawn {0:0}x{1:0}, scaled {2:0.00} into {3:0}", right - left, top - bottom, fit, width));
            // The holder's position before scaling, which the measured bounds are relative to.
            Vector2 o0 = holder.localPosition;
            holder.localScale = new Vector3(fit, fit, 1f);
            float topInsert = box.rect.yMax - 4f, cx = box.rect.center.x;
            const float PILL_W = 14f;   // the well gets PILL_W of padding on every side, so its corners stay inside the box and round
            // Scaling happens around the holder's centre pivot, so a point at offset d from o0
            // ends at the new position plus d times fit. This places the measured centre on the
            // box's centre line and the measured top PILL_W below the inset top.
            holder.localPosition = new Vector3(cx - ((left + right) * 0.5f - o0.x) * fit, topInsert - PILL_W - (top - o0.y) * fit, 0f);
            // The panel is the scaled bounds plus PILL_W of padding on each side.
            float pillW = (right - left) * fit + PILL_W * 2f, pillH = (top - bottom) * fit + PILL_W * 2f;

            // A rounded dark panel behind the diagram.
            GameObject well = new GameObject("rs_diagram_well", typeof(RectTransform), typeof(Image));
            RectTransform pill = (RectTransform)well.transform;
            pill.SetParent(box, false);
            pill.SetAsFirstSibling();                   // behind the copy
            pill.pivot = new Vector2(0.5f, 1f);
            pill.anchorMin = pill.anchorMax = new Vector2(0.5f, 1f);
            pill.sizeDelta = new Vector2(pillW, pillH);
            // The 4 units down match topInsert's 4, so the panel's top lines up with the diagram's
            // padding.
            pill.anchoredPosition = new Vector2(0f, -4f);
            Image img = well.GetComponent<Image>();
            img.raycastTarget = false;
            // The box's scale is floored at 0.5 so small scales still give a usable texture.
            float scale = Mathf.Max(0.5f, box.lossyScale.x);
            img.sprite = Well(Mathf.RoundToInt(pillW * scale), Mathf.RoundToInt(pillH * scale), 10f * scale);   // texture pixels = the panel's final UI pixels, so the rounded corners and fades stay crisp
            // The height reported to the page covers the panel plus the margin.
            return pillH + MARGIN;
        }

        // A rounded dark panel, more transparent-dark towards its edges, with a thin brown rim along its bottom row.
        static Sprite Well(int w, int h, float radius)
        {
            // Both sides are kept between 8 and 4096 pixels.
            w = Mathf.Clamp(w, 8, 4096); h = Mathf.Clamp(h, 8, 4096);   // keeps the texture size sane
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "rs_diagram_well" };
            Color32[] px = new Color32[w * h];
            // Example: radius 10 gives an edge fade 22 pixels wide; small radii still fade over at
            // least 12.
            float edge = Mathf.Max(12f, radius * 2.2f);   // the side fade, as broad as the corners are deep
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = x + 0.5f, dy = y + 0.5f;
                    // ax and ay are how far the pixel centre lies past an inner rectangle inset by
                    // radius on each side, and zero inside it.
                    float ax = Mathf.Max(radius - dx, Mathf.Max(dx - (w - radius), 0f));
                    float ay = Mathf.Max(radius - dy, Mathf.Max(dy - (h - radius), 0f));
                    // Example with radius 10: the corner pixel at 0.5, 0.5 gives ax = ay = 9.5, a
                    // distance of about 13.4 and round about 3.4, so it is transparent; a middle
                    // pixel gives round = -10 and full coverage.
                    float round = Mathf.Sqrt(ax * ax + ay * ay) - radius;   // inside 0, outside positive
                    float shape = Mathf.Clamp01(0.5f - round);   // one pixel of antialiasing
                    if (shape <= 0f) { px[y * w + x] = new Color32(0, 0, 0, 0); continue; }
                    float toEdge = Mathf.Min(Mathf.Min(dx, w - dx), Mathf.Min(dy, h - dy));
                    // t01 is 0 at least edge pixels from the nearest side and rises to 1 at the
                    // side itself.
                    float t01 = 1f - Mathf.Clamp01(toEdge / edge);
                    // Texture rows count up from the bottom, so dy above half the height is the
                    // upper half, where the fade is 1.4 times as long.
                    if (dy > h * 0.5f) t01 = Mathf.Max(t01, 1f - Mathf.Clamp01((h - dy) / (edge * 1.4f)));   // a longer fade towards the top
                    float v = Mathf.Lerp(0.03f, 0f, t01);          // black towards the edges
                    // Alpha runs from 0.55 in the middle to 0.85 at the edges, times the corner
                    // coverage.
                    float a = Mathf.Lerp(0.55f, 0.85f, t01) * shape;
                    Color c = new Color(v, v, v * 1.1f, a);        // the blue keeps the theme's cool cast
                    // The two bottom rows, outside the corner zones, are replaced by the rim
                    // colour.
                    if (dy < 2f && dx > radius && dx < w - radius) c = new Color(0.55f, 0.45f, 0.3f, 0.35f * shape);   // a brown rim along the bottom edge
                    px[y * w + x] = c;
                }
            t.SetPixels32(px);
            // No mipmaps, and the pixel copy is released, so the texture can no longer be read
            // back from script.
            t.Apply(false, true);
            // Centre pivot at 100 pixels per unit, with the texture's full size as the sprite
            // rect.
            return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }

        // Shows or hides Valheim's controller picture on the pause menu, as DiagramOnPause says.
        static CanvasGroup pauseGroup;   // the gamepad root's group, found once
        public static void PauseDiagram()
        {
            GameObject root = Menu.instance != null ? Menu.instance.m_gamepadRoot : null;
            if (root == null) return;
            // The cached group is looked up again when the menu's gamepad root is a different
            // object; a CanvasGroup is added if the root has none.
            if (pauseGroup == null || pauseGroup.gameObject != root)
            {
                pauseGroup = root.GetComponent<CanvasGroup>();
                if (pauseGroup == null) pauseGroup = root.AddComponent<CanvasGroup>();
            }
            float want = DiagramOnPause != null && DiagramOnPause.Value ? 1f : 0f;
            // Alpha and raycast blocking are written only when the wanted state differs from the
            // current one.
            if (pauseGroup.alpha != want) { pauseGroup.alpha = want; pauseGroup.blocksRaycasts = want > 0f; }   // no clicks while hidden
        }
        // The page: presets, the diagram, one row per action, then the rest.
        static bool pageMade;
        public static void Page()
        {
            // Set first so a controller kind change from Init's handler rebuilds this page.
            pageMade = true;
            RhSettings.Page p = RhSettings.AddPage("rs_controller", "Controller layout", "Mods", 101);

            p.Section("Layout");
            p.Info("Only actions out in the world change here. Menus, the inventory, the build menu and the radial menu keep their own buttons"
                + " (A selects, B goes back, X uses, LB / RB switch tabs), whatever you pick.");
            // Whether the Elden Ring layout is used at all; off is Valheim's own controller layout.
            if (ErPad.Layout != null) p.Toggle(ErPad.Layout, "Elden Ring controller layout",
                "On: the buttons below. Off: Valheim's own controller layout (the equipment slots and Path of Valheiman's"
                + " controller extras need it on).", null, false);
            // The condition passed to the rows that only matter with the layout on; a missing
            // Layout entry counts as on.
            System.Func<bool> erOn = () => ErPad.Layout == null || ErPad.Layout.Value;
            // The equipment slots in the bottom left need the Elden Ring layout.
            if (EquipHud.On != null) p.Toggle(EquipHud.On, "Equipment HUD", "Elden Ring's equipment slots in the bottom left: your item carousel (the item Use item uses, the previous and next ones faded above and below; Next item rolls it)"
                + " with your right hand (Primary weapon) and left hand (Secondary weapon) beside it.", erOn, true);
            // The label function turns each Preset value into its shown name, and anything not
            // LeftHanded or EldenRing shows as Custom.
            p.Choice(PresetChoice, "Layout preset", "Elden Ring: Elden Ring's own buttons. Left-handed: attacks on the"
                + " left bumper and trigger, guard on the right. Picking one sets every button below; changing a button makes it Custom.",
                v => v == Preset.LeftHanded ? "Left-handed" : (v == Preset.EldenRing ? "Elden Ring" : "Custom"), null, erOn);
            // Diagram is handed to the page as the builder of this row, receiving the row's box
            // and width.
            p.Custom("Controller diagram", Diagram);
            p.Toggle(DiagramOnPause, "Diagram on the pause menu", "Also show this controller picture under the pause menu, as Valheim does. Off by default: it covered Path of Valheiman's pause menu.",
                null, false);

            p.Section("Buttons");
            p.Info("Picking a button another action uses swaps the two. Crouch and Sprint may share one.");
            // A heading is added whenever the group changes, which relies on Defs listing each
            // group's rows together.
            string group = null;
            foreach (Def d in Defs)
            {
                if (d.Group != group) { group = d.Group; p.Heading(group); }
                // Each row edits the same entry Init bound, so a pick here runs Changed and its
                // swaps.
                p.Choice(buttons[d.A], d.Key, d.Desc, v => RhPad.Name(v), null, erOn);
            }

            p.Section("Feel");
            p.Choice(Sprint, "Sprint mode", "Click: press Sprint while moving and you keep sprinting until you let go of"
                + " the stick. Hold: sprint while you hold it.", v => v.ToString(), null, erOn);
            // The slider's range matches the 0.2 to 1.2 seconds the config entry accepts.
            p.Slider(HoldTime, "Hold time", "How long a button is held for its hold action: Inventory held opens the pause"
                + " menu; Use item held reloads a crossbow. A shorter Map press opens the map.",
                0.2f, 1.2f, v => string.Format("{0:0.0#} s", v), erOn, false, false);
            // The 0.25 to 3 range matches the config entry's acceptable range.
            p.Slider(CameraSpeed, "Camera sensitivity", "How fast the right stick turns the camera, on top of Valheim's"
                + " own controller sensitivity. 1 = Valheim's.", 0.25f, 3f, v => string.Format("{0:0.00}×", v), erOn, false, false);
        }
    }
}
