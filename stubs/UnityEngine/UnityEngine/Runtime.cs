// Stand-in for the Unity engine (namespace UnityEngine): Input, Screen, Application, Cursor and Debug.
// They hold the state the host sets (HostLoop.Press/SetKey/SetMouse); Debug prints to the console.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The keys and mouse buttons (the keyboard's usual keys; there is no key-repeat or text input here).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
    }

    /// <summary>The legacy input manager: what the host holds down, and what changed this frame.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_Prev = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Held.Contains(key) && !s_Prev.Contains(key);
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
    }

    /// <summary>The screen's size in pixels (a fixed 1920x1080 window; nothing is drawn).</summary>
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Application
    {
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        /// <summary>Asks the host to end (HostLoop.QuitRequested).</summary>
        public static void Quit() { HostLoop.QuitRequested = true; }
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>The log: messages go to standard output, warnings and errors to standard error.</summary>
    public static class Debug
    {
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
    }

    /// <summary>The machine's graphics abilities as the stand-in reports them (no GPU here).</summary>
    public static class SystemInfo
    {
        public static int supportedRenderTargetCount => 8;
        public static bool supportsGeometryShaders => false;
    }
}
