// Stand-in for the author's core library (RuneheimCore): its shared hotkeys, read from the Unity stand-in's Input.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RuneheimCore
{
    public static class RhKeys
    {
        static readonly HashSet<ConfigEntry<KeyboardShortcut>> keys = new HashSet<ConfigEntry<KeyboardShortcut>>();

        public static void Register(ConfigEntry<KeyboardShortcut> key) => keys.Add(key);

        /// <summary>True on the frame a registered shortcut's key goes down with its modifiers held: once per press.</summary>
        public static bool Fired(ConfigEntry<KeyboardShortcut> key)
        {
            if (key == null || !keys.Contains(key)) return false;
            KeyboardShortcut k = key.Value;
            return k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey) && k.Modifiers.All(Input.GetKey);
        }
    }
}
