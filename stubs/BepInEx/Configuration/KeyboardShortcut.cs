// Stand-in for BepInEx.Configuration.KeyboardShortcut: a main key with optional modifier keys, read from the Unity stand-in's Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A key and the modifier keys that must be held with it. Written in the file as "Key + Modifier + ...".</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _modifiers;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != mainKey).Distinct().OrderBy(k => k).ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        private bool IsSet => MainKey != KeyCode.None;

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => IsSet && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>The text written in the file; an empty shortcut is "Not set".</summary>
        public string Serialize() => IsSet ? string.Join(" + ", new[] { MainKey }.Concat(Modifiers)) : "Not set";

        /// <summary>Reads "Key + Modifier + ..."; a text that names no key gives <see cref="Empty"/>.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = str.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }

        public override string ToString() => IsSet ? string.Join(" + ", Modifiers.Concat(new[] { MainKey })) : "Not set";

        public bool Equals(KeyboardShortcut other) => MainKey.Equals(other.MainKey) && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate(MainKey.GetHashCode(), (h, k) => h * 31 + k.GetHashCode());
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
