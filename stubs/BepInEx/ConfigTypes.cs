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
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other is not null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static readonly ConfigDescription Empty = new ConfigDescription("");

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null || maxValue == null || minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must be lower than or equal to maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (MinValue.CompareTo(v) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(v) < 0)
            {
                return MaxValue;
            }
            return v;
        }

        public override bool IsValid(object value) => value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // No modifiers without a main key; None, the main key itself and repeats are dropped.
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        public override string ToString() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text) => TryParse(text, out KeyboardShortcut s) ? s : Empty;

        internal static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            shortcut = Empty;
            if (text == null)
            {
                return false;
            }
            if (text.Trim().Length == 0)
            {
                return true;
            }
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                if (!ConfigValueConverter.TryParseEnum(part, typeof(KeyCode), out object key))
                {
                    return false;
                }
                keys.Add((KeyCode)key);
            }
            shortcut = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            return true;
        }

        public bool Equals(KeyboardShortcut other)
        {
            KeyCode[] mine = Modifiers.ToArray();
            KeyCode[] theirs = other.Modifiers.ToArray();
            return MainKey == other.MainKey && mine.Length == theirs.Length && mine.All(theirs.Contains);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            int hash = (int)MainKey * 397;
            foreach (KeyCode m in Modifiers)
            {
                hash ^= 1 << ((int)m % 31);
            }
            return hash;
        }

        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }

    // Turns setting values into the text stored in a .cfg file and back.
    public static class ConfigValueConverter
    {
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum
            || type == typeof(Color) || type == typeof(KeyboardShortcut) || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type));

        public static string ToText(object value, Type type)
        {
            if (value == null)
            {
                return "";
            }
            switch (value)
            {
                case string s: return s;
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case Color c: return ColorUtility.ToHtmlStringRGBA(c);
                case KeyboardShortcut k: return k.ToString();
                case Enum e: return e.ToString();
                case IConvertible conv: return conv.ToString(CultureInfo.InvariantCulture);
                default: throw new ArgumentException("Unsupported setting type " + type);
            }
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
            {
                return false;
            }
            if (type == typeof(string))
            {
                value = text;
                return true;
            }
            text = text.Trim();
            if (type == typeof(bool))
            {
                bool ok = bool.TryParse(text, out bool b);
                value = b;
                return ok;
            }
            if (type == typeof(int))
            {
                bool ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i);
                value = i;
                return ok;
            }
            if (type == typeof(float))
            {
                bool ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
                value = f;
                return ok;
            }
            if (type.IsEnum)
            {
                return TryParseEnum(text, type, out value);
            }
            if (type == typeof(Color))
            {
                bool ok = ColorUtility.TryParseHtmlString("#" + text.TrimStart('#'), out Color c);
                value = c;
                return ok;
            }
            if (type == typeof(KeyboardShortcut))
            {
                bool ok = KeyboardShortcut.TryParse(text, out KeyboardShortcut k);
                value = k;
                return ok;
            }
            if (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type))
            {
                try
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
                {
                    return false;
                }
            }
            return false;
        }

        // Names only, case-insensitive; numbers and undefined values are refused (except on [Flags] enums).
        internal static bool TryParseEnum(string text, Type type, out object value)
        {
            value = null;
            text = text?.Trim();
            if (string.IsNullOrEmpty(text) || char.IsDigit(text[0]) || text[0] == '-' || text[0] == '+')
            {
                return false;
            }
            if (!Enum.TryParse(type, text, true, out value))
            {
                return false;
            }
            return type.IsDefined(typeof(FlagsAttribute), false) || Enum.IsDefined(type, value);
        }
    }
}
