// Stands in for BepInEx's KeyboardShortcut: a main key and the modifier keys held with it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        // The main key first, then the modifiers; null in default(KeyboardShortcut).
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            var keys = new List<KeyCode> { mainKey };
            if (mainKey != KeyCode.None && modifiers != null)
            {
                foreach (KeyCode modifier in modifiers)
                {
                    if (modifier != KeyCode.None && !keys.Contains(modifier))
                        keys.Add(modifier);
                }
            }
            _keys = keys.ToArray();
        }

        public KeyCode MainKey => _keys == null ? KeyCode.None : _keys[0];
        public IEnumerable<KeyCode> Modifiers => (_keys ?? new KeyCode[1]).Skip(1);

        /// <summary>"Alpha0 + LeftShift" back into a shortcut; throws on an unknown key name.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || text == "Not set")
                return Empty;
            // An unknown key name throws from here; BepInEx's Deserialize catches that, logs an
            // error and returns Empty.
            KeyCode[] keys = text.Split('+').Select(part => (KeyCode)ConfigText.ParseEnum(typeof(KeyCode), part)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _keys);

        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(MainKey);
            foreach (KeyCode modifier in Modifiers)
                hash.Add(modifier);
            return hash.ToHashCode();
        }
    }
}
