// Stand-in for BepInEx's KeyboardShortcut: a main key with modifier keys, checked against the
// engine's key state, written in the config file as "LeftControl + Z" (modifiers first).
using System;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        // Down this frame with every modifier held.
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld(); }

        bool ModifiersHeld() { return Modifiers.All(Input.GetKey); }

        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "Not set";
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()).ToArray());
        }

        // The file form; an unreadable text gives Empty.
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var keys = text.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
            }
            catch (ArgumentException) { return Empty; }
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        }

        public override int GetHashCode() { return (int)MainKey ^ Modifiers.Length; }
    }
}
