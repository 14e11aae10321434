// Stand-in for Unity's Input System package (namespaces UnityEngine.InputSystem and .Controls).
// Plain: devices and controls hold the values the host sets (HostLoop.SetKey/SetMouse/SetControl);
// "pressed this frame" compares a button with its value at the end of the previous frame. Paths follow the
// package's form: "<Keyboard>/space", "<Gamepad>/buttonSouth", "/Mouse/leftButton".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A named input on a device, inside a tree of controls.</summary>
    public class InputControl
    {
        private static readonly List<InputControl> s_All = new List<InputControl>();
        internal readonly List<InputControl> m_Children = new List<InputControl>();

        protected InputControl() { }

        internal void Setup(string controlName, InputControl parentControl, bool isSynthetic = false)
        {
            name = controlName;
            parent = parentControl;
            synthetic = isSynthetic;
            parentControl?.m_Children.Add(this);
            lock (s_All) s_All.Add(this);
        }

        public string name { get; private set; }
        public InputControl parent { get; private set; }
        public InputDevice device { get { InputControl c = this; while (c.parent != null) c = c.parent; return c as InputDevice; } }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        /// <summary>True for a control made from others (a stick's up/down/left/right buttons).</summary>
        public bool synthetic { get; private set; }

        /// <summary>A descendant by a relative path ("buttonSouth", "leftStick/x"); matching ignores case.</summary>
        public InputControl TryGetChildControl(string childPath)
        {
            InputControl c = this;
            // Only plain child names are matched here. The package's path syntax, such as
            // wildcards, is not supported.
            foreach (string part in childPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                c = c.m_Children.FirstOrDefault(k => string.Equals(k.name, part, StringComparison.OrdinalIgnoreCase));
                if (c == null) return null;
            }
            return c;
        }

        internal virtual void Latch() { }

        /// <summary>Ends a frame: every button remembers its value for next frame's "pressed this frame".</summary>
        internal static void EndFrame()
        {
            lock (s_All) foreach (InputControl c in s_All) c.Latch();
        }

        public override string ToString() => GetType().Name + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    /// <summary>A whole device: the root of its controls.</summary>
    public class InputDevice : InputControl
    {
        /// <summary>Whether the device is plugged in.</summary>
        public bool added { get; internal set; } = true;
        /// <summary>Every control of the device, depth first.</summary>
        public IReadOnlyList<InputControl> allControls => Walk(this).ToList();
        private static IEnumerable<InputControl> Walk(InputControl c)
        {
            foreach (InputControl k in c.m_Children)
            {
                yield return k;
                foreach (InputControl d in Walk(k)) yield return d;
            }
        }

        internal T Add<T>(string controlName, InputControl under = null, bool isSynthetic = false) where T : InputControl, new()
        {
            var c = new T();
            c.Setup(controlName, under ?? this, isSynthetic);
            if (c is Vector2Control v) v.Build();
            return c;
        }

        internal static IEnumerable<InputDevice> Devices()
        {
            if (Keyboard.current != null) yield return Keyboard.current;
            if (Mouse.current != null) yield return Mouse.current;
            foreach (Gamepad g in Gamepad.all) yield return g;
        }
    }

    /// <summary>The keyboard: one key control for each keyboard KeyCode, named as the package names keys ("a", "space", "leftShift").</summary>
    public class Keyboard : InputDevice
    {
        private static readonly Dictionary<KeyCode, KeyControl> s_ByCode = new Dictionary<KeyCode, KeyControl>();
        private readonly List<KeyControl> m_Keys = new List<KeyControl>();

        public static Keyboard current { get; } = Make();

        private static Keyboard Make()
        {
            var kb = new Keyboard();
            kb.Setup("Keyboard", null);
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                if (k == KeyCode.None || k >= KeyCode.Mouse0 || s_ByCode.ContainsKey(k)) continue;
                KeyControl key = kb.Add<KeyControl>(KeyName(k));
                key.keyCode = k;
                kb.m_Keys.Add(key);
                s_ByCode[k] = key;
            }
            return kb;
        }

        private static string KeyName(KeyCode k)
        {
            string n = k.ToString();
            if (n.StartsWith("Alpha")) return "digit" + n.Substring(5);
            if (n.StartsWith("Keypad")) return "numpad" + n.Substring(6);
            switch (k)
            {
                case KeyCode.Return: return "enter";
                case KeyCode.LeftControl: return "leftCtrl";
                case KeyCode.RightControl: return "rightCtrl";
                case KeyCode.BackQuote: return "backquote";
            }
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        internal static KeyControl ForKeyCode(KeyCode k) => s_ByCode.TryGetValue(k, out KeyControl c) ? c : null;

        public IReadOnlyList<KeyControl> allKeys => m_Keys;
        public KeyControl escapeKey => s_ByCode[KeyCode.Escape];
    }

    /// <summary>The mouse: position, motion, scroll and five buttons.</summary>
    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = Make();

        private static Mouse Make()
        {
            var m = new Mouse();
            m.Setup("Mouse", null);
            m.position = m.Add<Vector2Control>("position");
            m.delta = m.Add<Vector2Control>("delta");
            m.scroll = m.Add<Vector2Control>("scroll");
            m.leftButton = m.Add<ButtonControl>("leftButton");
            m.rightButton = m.Add<ButtonControl>("rightButton");
            m.middleButton = m.Add<ButtonControl>("middleButton");
            m.forwardButton = m.Add<ButtonControl>("forwardButton");
            m.backButton = m.Add<ButtonControl>("backButton");
            return m;
        }

        /// <summary>The button a legacy KeyCode (Mouse0..Mouse4) stands for.</summary>
        internal static ButtonControl ForKeyCode(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Mouse0: return current.leftButton;
                case KeyCode.Mouse1: return current.rightButton;
                case KeyCode.Mouse2: return current.middleButton;
                case KeyCode.Mouse3: return current.backButton;
                case KeyCode.Mouse4: return current.forwardButton;
                default: return null;
            }
        }

        public Vector2Control position { get; private set; }
        public Vector2Control delta { get; private set; }
        public Vector2Control scroll { get; private set; }
        public ButtonControl leftButton { get; private set; }
        public ButtonControl rightButton { get; private set; }
        public ButtonControl middleButton { get; private set; }
        public ButtonControl forwardButton { get; private set; }
        public ButtonControl backButton { get; private set; }
    }

    /// <summary>A gamepad. None is plugged in until the host connects one (HostLoop.ConnectGamepad).</summary>
    public class Gamepad : InputDevice
    {
        private static readonly List<Gamepad> s_All = new List<Gamepad>();
        public static Gamepad current { get; private set; }
        public static IReadOnlyList<Gamepad> all => s_All;

        internal static Gamepad Connect()
        {
            var g = new Gamepad();
            g.Setup(s_All.Count == 0 ? "Gamepad" : "Gamepad" + s_All.Count, null);
            g.leftStick = g.Add<StickControl>("leftStick");
            g.rightStick = g.Add<StickControl>("rightStick");
            g.dpad = g.Add<DpadControl>("dpad");
            g.buttonSouth = g.Add<ButtonControl>("buttonSouth");
            g.buttonEast = g.Add<ButtonControl>("buttonEast");
            g.buttonWest = g.Add<ButtonControl>("buttonWest");
            g.buttonNorth = g.Add<ButtonControl>("buttonNorth");
            g.leftShoulder = g.Add<ButtonControl>("leftShoulder");
            g.rightShoulder = g.Add<ButtonControl>("rightShoulder");
            g.leftTrigger = g.Add<ButtonControl>("leftTrigger");
            g.rightTrigger = g.Add<ButtonControl>("rightTrigger");
            g.startButton = g.Add<ButtonControl>("start");
            g.selectButton = g.Add<ButtonControl>("select");
            g.leftStickButton = g.Add<ButtonControl>("leftStickPress");
            g.rightStickButton = g.Add<ButtonControl>("rightStickPress");
            s_All.Add(g);
            // Only connecting a gamepad makes it current here. In the package, the most recently
            // used gamepad also becomes current.
            current = g;
            return g;
        }

        public StickControl leftStick { get; private set; }
        public StickControl rightStick { get; private set; }
        public DpadControl dpad { get; private set; }
        public ButtonControl buttonSouth { get; private set; }
        public ButtonControl buttonEast { get; private set; }
        public ButtonControl buttonWest { get; private set; }
        public ButtonControl buttonNorth { get; private set; }
        public ButtonControl leftShoulder { get; private set; }
        public ButtonControl rightShoulder { get; private set; }
        public ButtonControl leftTrigger { get; private set; }
        public ButtonControl rightTrigger { get; private set; }
        public ButtonControl startButton { get; private set; }
        public ButtonControl selectButton { get; private set; }
        public ButtonControl leftStickButton { get; private set; }
        public ButtonControl rightStickButton { get; private set; }
    }

    public static class InputSystem
    {
        /// <summary>
        /// The control at a path: "&lt;Layout&gt;/control" picks the first device of that kind (Keyboard, Mouse, Gamepad),
        /// "/DeviceName/control" the device by name. Null when nothing matches.
        /// </summary>
        public static InputControl FindControl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string rest;
            InputDevice dev;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                if (close < 0) return null;
                string layout = path.Substring(1, close - 1);
                rest = path.Substring(close + 1);
                dev = InputDevice.Devices().FirstOrDefault(d => d.GetType().Name.Equals(layout, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                string trimmed = path.TrimStart('/');
                int slash = trimmed.IndexOf('/');
                string devName = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                rest = slash < 0 ? "" : trimmed.Substring(slash);
                dev = InputDevice.Devices().FirstOrDefault(d => d.name.Equals(devName, StringComparison.OrdinalIgnoreCase));
            }
            if (dev == null) return null;
            return rest.Trim('/').Length == 0 ? dev : dev.TryGetChildControl(rest);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A single float value.</summary>
    public class AxisControl : InputControl<float>
    {
        internal float m_Value;
        public override float ReadValue() => m_Value;
    }

    /// <summary>A button: pressed at 0.5 and above; "this frame" compares with the value at the end of the last frame.</summary>
    public class ButtonControl : AxisControl
    {
        private float m_Last;
        public bool isPressed => m_Value >= 0.5f;
        public bool wasPressedThisFrame => isPressed && m_Last < 0.5f;
        public bool wasReleasedThisFrame => !isPressed && m_Last >= 0.5f;
        internal override void Latch() { m_Last = m_Value; }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyCode keyCode;
    }

    /// <summary>Two axes, x and y.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; private set; }
        public AxisControl y { get; private set; }

        internal virtual void Build()
        {
            x = new AxisControl(); x.Setup("x", this);
            y = new AxisControl(); y.Setup("y", this);
        }

        internal void Set(Vector2 v) { x.m_Value = v.x; y.m_Value = v.y; }
        /// <summary>
        /// Gives back the stored values unchanged. In the package, ReadValue applies the control's
        /// processors, so a gamepad stick's value passes through a dead zone.
        /// </summary>
        public override Vector2 ReadValue() => new Vector2(x.m_Value, y.m_Value);
    }

    /// <summary>Two axes with up/down/left/right buttons, marked synthetic as a stick's are.</summary>
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        internal override void Build()
        {
            base.Build();
            // These buttons hold only what the host sets and are not worked out from x and y. In
            // the package, a stick's up, down, left and right follow its value.
            up = new ButtonControl(); up.Setup("up", this, true);
            down = new ButtonControl(); down.Setup("down", this, true);
            left = new ButtonControl(); left.Setup("left", this, true);
            right = new ButtonControl(); right.Setup("right", this, true);
        }
    }

    /// <summary>A d-pad: its four buttons are real buttons, and its value is made from them.</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        internal override void Build()
        {
            base.Build();
            up = new ButtonControl(); up.Setup("up", this);
            down = new ButtonControl(); down.Setup("down", this);
            left = new ButtonControl(); left.Setup("left", this);
            right = new ButtonControl(); right.Setup("right", this);
        }

        public override Vector2 ReadValue() => new Vector2(right.m_Value - left.m_Value, up.m_Value - down.m_Value);
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>A control path an action is bound to, and the path that overrides it.</summary>
    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    /// <summary>A named action with its bindings; the stand-in keeps them and does not read devices through it.</summary>
    public class InputAction
    {
        private readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) m_Bindings.Add(new InputBinding { path = binding });
        }
        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => m_Bindings;
        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            InputBinding b = m_Bindings[bindingIndex];
            b.overridePath = path;
            m_Bindings[bindingIndex] = b;
        }
    }
}
