// Stands in for BepInEx's type converters: the text form of each setting type in the .cfg file.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    internal static class ConfigText
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static string ToText(object value, Type type)
        {
            if (type == typeof(bool))
                return (bool)value ? "true" : "false";
            if (type == typeof(int))
                return ((int)value).ToString(Invariant);
            if (type == typeof(float))
                return ((float)value).ToString("R", Invariant);
            if (type == typeof(Color))
            {
                var c = (Color)value;
                return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
            }
            // string, enums by name, KeyboardShortcut
            return value == null ? "" : value.ToString();
        }

        /// <summary>The value of a text form; throws FormatException (or OverflowException) when it does not parse.</summary>
        public static object FromText(string text, Type type)
        {
            if (type == typeof(string))
                return text ?? "";
            text = (text ?? "").Trim();
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type == typeof(int))
                return int.Parse(text, NumberStyles.Integer, Invariant);
            if (type == typeof(float))
                return float.Parse(text, NumberStyles.Float, Invariant);
            if (type.IsEnum)
                return ParseEnum(type, text);
            if (type == typeof(KeyboardShortcut))
                return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color))
                return ParseColor(text);
            throw new ArgumentException("Settings of type " + type + " are not supported.");
        }

        /// <summary>An enum value by its name, ignoring case; numbers and undefined names throw.</summary>
        public static object ParseEnum(Type type, string text)
        {
            text = text.Trim();
            // Only names match here; BepInEx reads enums with Enum.Parse ignoring case, which also
            // accepts numbers.
            foreach (string name in Enum.GetNames(type))
            {
                if (string.Equals(name, text, StringComparison.OrdinalIgnoreCase))
                    return Enum.Parse(type, name);
            }
            throw new FormatException("'" + text + "' is not a value of " + type.Name + ".");
        }

        private static string Hex(float channel) =>
            ((int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f, MidpointRounding.AwayFromZero)).ToString("X2");

        /// <summary>RRGGBBAA or RRGGBB (alpha 1), with or without '#'.</summary>
        private static Color ParseColor(string text)
        {
            string hex = text.StartsWith("#") ? text.Substring(1) : text;
            if ((hex.Length != 6 && hex.Length != 8) || !hex.All(char.IsAsciiHexDigit))
                throw new FormatException("'" + text + "' is not a color as RRGGBBAA.");
            uint bits = uint.Parse(hex, NumberStyles.HexNumber, Invariant);
            if (hex.Length == 6)
                bits = (bits << 8) | 0xFF;
            return new Color((bits >> 24) / 255f, ((bits >> 16) & 0xFF) / 255f, ((bits >> 8) & 0xFF) / 255f,
                             (bits & 0xFF) / 255f);
        }
    }
}
