// Stand-in for the author's core library (RuneheimCore): its gamepad helper. It reads the buttons of the Unity
// stand-in's current gamepad, names them, fills button placeholders in texts, and takes B and the bumpers for the
// panels added to it while one is open.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace RuneheimCore
{
    public static class RhPad
    {
        /// <summary>The pad's buttons by position; the short names are the same buttons.</summary>
        public enum Button
        {
            South, East, West, North, LeftShoulder, RightShoulder, LeftTrigger, RightTrigger, LeftStickClick, RightStickClick,
            Start, Select, DpadUp, DpadDown, DpadLeft, DpadRight,
            A = South, Y = North, LStick = LeftStickClick, Confirm = South
        }

        // Each button's control on the gamepad and its name, by the button's value.
        static readonly string[] paths =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger",
            "leftStickPress", "rightStickPress", "start", "select", "dpad/up", "dpad/down", "dpad/left", "dpad/right"
        };
        static readonly string[] names = { "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "LS", "RS", "Menu", "View", "D-pad up", "D-pad down", "D-pad left", "D-pad right" };

        static Gamepad kindPad;
        static int kindVersion;
        static float drivingAt = float.MinValue;
        static Func<string> worldHints;
        static readonly Dictionary<string, Button> actions = new Dictionary<string, Button>();
        static readonly List<Panel> panels = new List<Panel>();

        class Panel { public RectTransform Root; public Func<bool> Open; public Action Back; public Action<int> Tab; }

        /// <summary>Raised when the pad in use changes, so texts naming its buttons are made again.</summary>
        public static event Action KindChanged { add { Runner.Ensure(); kindChanged += value; } remove { kindChanged -= value; } }
        static Action kindChanged;
        /// <summary>Goes up by one each time the pad in use changes.</summary>
        public static int KindVersion { get { CheckKind(); return kindVersion; } }
        /// <summary>Another mod's tool picker, or null.</summary>
        public static Action ToolPicker;

        /// <summary>Whether the player plays with the pad now.</summary>
        public static bool Using => ZInput.IsGamepadActive();

        /// <summary>Whether the pad drives one of the added panels now.</summary>
        public static bool Driving => Using && panels.Exists(p => p.Open());

        /// <summary>Driving, or it stopped less than a quarter second ago (the closing press is not the game's).</summary>
        public static bool DrivingOrJustClosed => Driving || Time.unscaledTime - drivingAt < 0.25f;

        public static bool Held(Button b) => Control(b)?.isPressed == true;
        public static bool Down(Button b) => Control(b)?.wasPressedThisFrame == true;
        public static bool Up(Button b) => Control(b)?.wasReleasedThisFrame == true;

        static ButtonControl Control(Button b) => Gamepad.current?.TryGetChildControl(paths[(int)b]) as ButtonControl;

        public static string Name(Button b) => names[(int)b];

        /// <summary>The text with {A}-style button names, {@Action} for a button set by SetAction, filled in.</summary>
        public static string Say(string text) => text == null ? null : Regex.Replace(text, @"\{(@?)([A-Za-z][\w -]*)\}", m =>
        {
            string key = m.Groups[2].Value;
            if (m.Groups[1].Value == "@") return actions.TryGetValue(key, out Button a) ? Name(a) : m.Value;
            int i = Array.IndexOf(names, key);
            if (i >= 0) return names[i];
            return Enum.TryParse(key, out Button b) ? Name(b) : m.Value;
        });

        /// <summary>Which button an action is on now, for {@Action} in texts.</summary>
        public static void SetAction(string action, Button b) => actions[action] = b;

        public static void SetWorldHints(Func<string> hints) => worldHints = hints;

        /// <summary>The hint line shown in the world while the pad is used, or null.</summary>
        public static string WorldHint => Using && worldHints != null ? Say(worldHints()) : null;

        /// <summary>Pad support for a panel: while open says it shows, B calls back and the bumpers call tab with -1 and +1.</summary>
        public static void Add(RectTransform root, Func<bool> open, Action back, Action<int> tab)
        {
            Runner.Ensure();
            panels.Add(new Panel { Root = root, Open = open, Back = back, Tab = tab });
        }

        /// <summary>Counts a change of the pad in use and tells the pages that name its buttons.</summary>
        static void CheckKind()
        {
            Runner.Ensure();
            if (Gamepad.current == kindPad) return;
            kindPad = Gamepad.current;
            kindVersion++;
            kindChanged?.Invoke();
        }

        /// <summary>Runs each frame from the Runner: notes a new pad and takes B and the bumpers for an open panel.</summary>
        internal static void Tick()
        {
            CheckKind();
            panels.RemoveAll(p => p.Root == null);
            if (!Using) return;
            Panel open = panels.Find(p => p.Open());
            if (open == null) return;
            drivingAt = Time.unscaledTime;
            if (Down(Button.East)) open.Back?.Invoke();
            if (Down(Button.LeftShoulder)) open.Tab?.Invoke(-1);
            if (Down(Button.RightShoulder)) open.Tab?.Invoke(1);
        }
    }
}
