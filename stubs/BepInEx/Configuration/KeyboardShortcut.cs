/* Stand-in for BepInEx's KeyboardShortcut: a main key with modifier keys, read from and written as text such as
   "H + LeftShift" (BepInEx's format: key names joined by " + "). */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
            : this(new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray()) { }

        private KeyboardShortcut(KeyCode[] keys)
        {
            if (keys.Any(k => k == KeyCode.None)) throw new ArgumentException("Cannot set KeyCode.None as a key", nameof(keys));
            _allKeys = keys;
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public string Serialize() => string.Join(" + ", (_allKeys ?? new KeyCode[0]).Select(k => k.ToString()));

        /// <summary>Reads key names separated by spaces, '+', ',', ';' or '|'; text that doesn't read gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts);
            }
            catch (SystemException e)
            {
                Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", "Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _allKeys.Select(k => k.ToString()));
    }
}
