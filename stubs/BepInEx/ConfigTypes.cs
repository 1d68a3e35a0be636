// Stand-in for BepInEx's configuration value types: definitions, descriptions, value ranges, KeyboardShortcut and value text conversion.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// BepInEx rejects sections and keys holding characters such as '=', '[', ']' or line
        /// breaks; this stub takes any text.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty text here, where BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when minValue is not below maxValue; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>"R + LeftShift": the main key, then its modifiers; text that does not parse gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key)) return Empty;
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut o && MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        public override int GetHashCode() => (int)MainKey;
    }

    // Turns setting values into the text stored in a .cfg file and back.
    public static class ConfigValueConverter
    {
        public static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            Color c => ColorUtility.ToHtmlStringRGBA(c),
            _ => value?.ToString() ?? ""
        };

        public static bool TryParse(string text, Type type, out object value)
        {
            text = text.Trim();
            bool ok = true;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool)) { ok = bool.TryParse(text, out bool b); value = b; }
            else if (type == typeof(int)) { ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i); value = i; }
            else if (type == typeof(float)) { ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f); value = f; }
            else if (type.IsEnum) ok = Enum.TryParse(type, text, true, out value) && Enum.IsDefined(type, value);
            else if (type == typeof(Color)) { ok = ColorUtility.TryParseHtmlString("#" + text, out Color c); value = c; }
            else value = KeyboardShortcut.Deserialize(text);
            return ok;
        }
    }
}
