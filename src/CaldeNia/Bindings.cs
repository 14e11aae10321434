using System.Collections.Generic;
using System.Linq;
using CaldeNia.Sim;
using IxleVik;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace CaldeNia
{
    // Reads the combat and movement binds, Valheim ones and input system paths,
    // for keyboard and gamepad, and gathers them into the input for the next
    // sim step, keeping presses and releases until that step takes them.
    public class Bindings
    {
        // The actions with a keyboard and a gamepad bind.
        private static readonly string[] Actions = {
            "Dodge", "Sprint", "Jump", "LightAttack", "HeavyAttack", "Guard", "Crouch", "Walk", "LockOn", "TwoHandModifier"
        };

        // Overrides for an action's state, used in place of its binds.
        public static readonly Dictionary<string, bool> Forced = new Dictionary<string, bool>();

        public static Vector2? ForcedStick;

        // An instance for reading binds from the static helpers.
        private static readonly Bindings Probe = new Bindings();

        private Sim.Input _pending;

        // Whether the two-hand modifier is held.
        public static bool ModifierHeld()
        {
            if (Forced.TryGetValue("TwoHandModifier", out bool f)) return f;
            // Keyboard: the key right now. Gamepad: held past the tap window, so a
            // plain trigger tap is never the modifier.
            if (Probe.Read(Settings.Keyboard["TwoHandModifier"].Value)) return true;
            // Updated by TrackModifier below.
            return _padModifierSince >= 0 && Time.unscaledTime - _padModifierSince >= 0.15f;
        }

        // Whether the light attack is held.
        public static bool LightHeld()
        {
            if (Forced.TryGetValue("LightAttack", out bool f)) return f;
            return Probe.Read(Settings.Keyboard["LightAttack"].Value)
                || Probe.Read(Settings.Gamepad["LightAttack"].Value);
        }

        public static void TrackModifier()
        {
            // Keeps the time of the first held read and resets to -1 on release; it must run every
            // frame for ModifierHeld's timing to hold.
            _padModifierSince = Probe.Read(Settings.Gamepad["TwoHandModifier"].Value)
                ? (_padModifierSince < 0 ? Time.unscaledTime : _padModifierSince)
                : -1f;
        }

        // Whether an action is down now (keyboard or gamepad). A bind marked as
        // held over is ignored until it's released, so a button held through a
        // menu doesn't act the moment the menu closes.
        private bool Down(string action)
        {
            if (Forced.TryGetValue(action, out bool f)) return f;
            if (_radial) return false;
            // In the pad inventory only dodge and sprint are read, and only when
            // the setting allows it.
            if (_padInventory && (!Settings.DodgeInInventory.Value || (action != "Dodge" && action != "Sprint"))) return false;
            // A held-over key is cleared on release, and a key that is down and not held over wins
            // before the pad is read.
            if (!Read(Settings.Keyboard[action].Value)) _heldOver.Remove(action);
            else if (!_heldOver.Contains(action)) return true;

            bool pad = Read(Settings.Gamepad[action].Value);
            // A blocked pad bind stays ignored until a read sees it released.
            if (!pad) _blocked.Remove(action);
            return pad && !_blocked.Contains(action);
        }

        // The controls found for binding paths.
        private readonly Dictionary<string, InputControl> _controls = new Dictionary<string, InputControl>();

        // Whether a bind is pressed: a Valheim ZInput button ("Valheim:..."), a
        // gamepad path ("<Gamepad>/...") or any other input system path.
        private bool Read(string binding)
        {
            if (string.IsNullOrEmpty(binding)) return false;
            if (binding.StartsWith("Valheim:"))
                return ZInput.GetButton(binding.Substring("Valheim:".Length));
            if (binding.StartsWith("<Gamepad>/") && Gamepad.current != null)
                return Gamepad.current.TryGetChildControl(binding.Substring("<Gamepad>/".Length)) is ButtonControl g && g.isPressed;
            // Cached per binding and revalidated, so the per-frame path isn't a
            // path parse on every read.
            if (!_controls.TryGetValue(binding, out InputControl c) || c == null || !c.device.added)
                _controls[binding] = c = InputSystem.FindControl(binding);
            return c is ButtonControl b && b.isPressed;
        }

        private readonly HashSet<string> _blocked = new HashSet<string>();
        private readonly HashSet<string> _heldOver = new HashSet<string>();

        // Ignores every action whose bind is held now until it's released,
        // except the actions named in `keep`.
        public void IgnoreHeld(params string[] keep)
        {
            foreach (string a in Actions)
            {
                if (keep.Contains(a)) continue;
                if (Read(Settings.Keyboard[a].Value)) _heldOver.Add(a);
                if (Read(Settings.Gamepad[a].Value)) _blocked.Add(a);
            }
        }

        // Each action's level at the last read, for its edges.
        private readonly Dictionary<string, bool> _was = new Dictionary<string, bool>();

        private static void Feed(ref Button b, bool down, bool pressed, bool released)
        {
            // Held follows the latest read, while presses and releases pile up across gathers
            // until Take clears them.
            b.Held = down;
            b.Pressed |= pressed;
            b.Released |= released;
        }

        private bool Edge(string action, out bool pressed, out bool released)
        {
            bool now = Down(action);
            // An action with no earlier read counts as released.
            _was.TryGetValue(action, out bool before);
            _was[action] = now;
            pressed = now && !before;
            released = !now && before;
            return now;
        }

        private bool _walk;
        private bool _hadInput;
        private bool _hadMenu;
        private bool _hadPadInventory;
        private bool _padInventory;
        private bool _sprintHeld;
        private bool _padSprint;
        private bool _padSprintWas;

        // Whether a radial menu is up; ignored while anything is forced.
        private bool _radial;

        // Gathers all actions' input for the next step. `takeInput` off drops the held
        // levels; `menuOpen` (and `radial`) stops the attacks, the guard and the dodge;
        // `padInventory` leaves only dodge and sprint, when allowed.
        public void Gather(bool takeInput, bool menuOpen, float camYawUnityDeg, bool padInventory = false, bool radial = false)
        {
            // Anything forced turns off the radial block, so forced actions still go through.
            _radial = radial && Forced.Count == 0;
            menuOpen |= radial;

            // Runs when input returns, a menu closes, or the pad inventory opens or closes.
            if (takeInput && (!_hadInput || ((_hadMenu && !menuOpen) || padInventory != _hadPadInventory)))
            {
                _padInventory = false;
                // Gamepad binds already held when input comes back, a menu closes or
                // the pad inventory opens or closes are ignored until released.
                foreach (string a in Actions)
                    if (Read(Settings.Gamepad[a].Value)) _blocked.Add(a);
            }

            _hadInput = takeInput;
            _hadMenu = menuOpen;
            _hadPadInventory = padInventory;
            _padInventory = padInventory;

            if (!takeInput)
            {
                // Every action counts as released, so the first read after input returns gives a
                // press for any bind still down and not blocked; pending presses wait for Take.
                foreach (string action in new List<string>(_was.Keys)) _was[action] = false;
                _pending.Mv = default;
                _padSprint = false;
                _padSprintWas = false;
                _pending.Dodge.Held = _pending.Jump.Held = _pending.Light.Held = _pending.Heavy.Held
                    = _pending.Guard.Held = false;
                return;
            }

            // A forced stick wins over everything; in the pad inventory the stick reads zero
            // unless the setting allows it.
            Vector2 mv = ForcedStick ?? (padInventory && !Settings.LeftJoystickInventory.Value ? Vector2.zero : ReadStick());
            _pending.Mv = new Vec2(mv.x, mv.y);
            _pending.CamYaw = Space.YawToSim(camYawUnityDeg);

            bool tha = Edge("TwoHandModifier", out _, out _);
            bool db = Edge("Dodge", out bool dbPress, out bool dbRel);
            bool sprintPad = false;

            // With a separate sprint or a dodge on press, the dodge is a press and
            // release at once and the held level is the sprint's. Over a menu (not
            // the pad inventory) the dodge isn't read.
            if (menuOpen && !padInventory && Forced.Count == 0) dbPress = dbRel = db = false;
            bool separate = Settings.SeparateSprint.Value;
            bool press = Settings.Dodge.Value == DodgeTrigger.Press || separate;
            if (press || separate)
            {
                // Sprint's edge is only tracked when sprint is separate, by short-circuit.
                bool spKey = separate && Edge("Sprint", out _, out _) && (!menuOpen || padInventory || Forced.Count != 0);
                // The inventory leaves the pad's sprint to its own menus, like the dodge, until the player
                // opts the shared button back in.
                bool spPad = separate && !_radial && (!_padInventory || Settings.DodgeInInventory.Value)
                    && Read(Settings.Gamepad["Sprint"].Value) && !_blocked.Contains("Sprint");
                // Only the pad button's rising edge counts.
                sprintPad = spPad && !_padSprintWas;
                _padSprintWas = spPad;

                float stick = mv.magnitude;
                // Click toggles: a pad press with the stick pushed starts the sprint,
                // which runs until the stick is let go.
                if ((PadLayout.Sprint == null || PadLayout.Sprint.Value == PadLayout.SprintKind.Click) && sprintPad && stick > 0.3f)
                    if (!menuOpen || padInventory) _padSprint = true;
                if (stick < 0.2f || !separate) _padSprint = false;
                spKey = spKey || _padSprint;

                // In press mode the dodge fires on the press edge, otherwise on the release, as a
                // press and a release in the same step.
                if (press ? dbPress : dbRel) { _pending.Dodge.Pressed = _pending.Dodge.Released = true; }
                // Sprint starts and ends go out as a press or release on the dodge button, whose
                // held level tracks the sprint.
                if (spKey != _sprintHeld)
                {
                    if (spKey) _pending.Dodge.Pressed = true; else _pending.Dodge.Released = true;
                    _sprintHeld = spKey;
                }
                _pending.Dodge.Held = _sprintHeld;
            }
            else
            {
                // Hold mode passes the dodge bind through unchanged.
                _pending.Dodge.Held = db;
                _pending.Dodge.Pressed |= dbPress;
                _pending.Dodge.Released |= dbRel;
            }

            bool ju = Edge("Jump", out bool ja, out bool jr);
            Feed(ref _pending.Jump, ju, ja, jr);

            bool l = Edge("LightAttack", out bool lp, out bool lr);
            bool h = Edge("HeavyAttack", out bool hp, out bool hr);
            bool g = Edge("Guard", out bool gp, out bool gr);

            // Over a menu these buttons don't start attacks, a guard or the two-hand
            // modifier; releases still go through.
            if (menuOpen && Forced.Count == 0) { l = h = g = lp = hp = gp = false; tha = false; }

            // With the modifier held, the light attack and guard presses go to the
            // two-hand toggles instead.
            if (tha) { _pending.TwoHandRight |= lp; _pending.TwoHandLeft |= gp;
                lp = gp = l = g = false; }
            Feed(ref _pending.Light, l, lp, lr);
            Feed(ref _pending.Heavy, h, hp, hr);
            Feed(ref _pending.Guard, g, gp, gr);

            Edge("Crouch", out bool cr, out _);
            // When crouch and sprint share a pad button, a sprint press with the stick
            // pushed doesn't crouch.
            if (sprintPad && mv.magnitude > 0.3f && Settings.Gamepad["Crouch"].Value == Settings.Gamepad["Sprint"].Value) cr = false;
            // A one-shot flag OR'd until Take clears it.
            _pending.Crouch |= cr && !menuOpen;
            // Walk toggles on press so a hold reads as one press, not a string of them.
            Edge("Walk", out bool wk, out _);
            if (wk) _walk = !_walk;
            _pending.Walk = _walk;

            // Lock-on answers to the press.
            Edge("LockOn", out bool loDown, out _);
            _pending.Lock |= loDown;
        }

        // Keyboard WASD, same signs as PlayerController's ReadMoveInput(). The
        // pad's left stick, when deflected further, takes over.
        private static Vector2 ReadStick()
        {
            float x = 0f, y = 0f;
            if (ZInput.GetButton("Forward")) y += 1f;
            if (ZInput.GetButton("Backward")) y -= 1f;
            if (ZInput.GetButton("Right")) x += 1f;
            if (ZInput.GetButton("Left")) x -= 1f;
            var v = new Vector2(x, y);
            // W+D gives (1, 1), magnitude 1.41, scaled to about (0.71, 0.71).
            if (v.sqrMagnitude > 1f) v.Normalize();

            UnityEngine.InputSystem.Gamepad gp = Gamepad.current;
            // The stick replaces the keys only if it is pushed further: a held W (1) beats a stick
            // at 0.6.
            if (gp != null) { Vector2 stick = gp.leftStick.ReadValue(); if (stick.sqrMagnitude > v.sqrMagnitude) v = stick; }
            return v;
        }

        // The input for the next step; its presses, releases and one-shot flags are
        // cleared for the one after, the held levels stay.
        public Sim.Input Take()
        {
            Sim.Input input = _pending;
            // Presses, releases and one-shots are cleared only here, so a press gathered between
            // steps is never lost.
            _pending.Dodge.Pressed = _pending.Dodge.Released = false;
            _pending.Jump.Pressed = _pending.Jump.Released = false;
            _pending.Light.Pressed = _pending.Light.Released = false;
            _pending.Heavy.Pressed = _pending.Heavy.Released = false;
            _pending.Guard.Pressed = _pending.Guard.Released = false;
            _pending.Crouch = _pending.Lock = _pending.TwoHandRight = _pending.TwoHandLeft = false;
            _pending.NextWeapon = _pending.NextLeft = false;
            return input;
        }

        // Since when the pad's modifier button has been held, for TrackModifier.
        private static float _padModifierSince = -1f;
    }
}
