// Stand-in for BepInEx's value conversion: how each type of setting is written to and read from the .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>Converts setting values to their text in the file and back, for the types the plug-ins bind.</summary>
    internal static class ValueText
    {
        private static readonly Dictionary<Type, (Func<object, string> Write, Func<string, object> Read)> Converters = new()
        {
            [typeof(string)] = (v => Escape((string)v), s => Unescape(s)),
            [typeof(bool)] = (v => (bool)v ? "true" : "false", s => bool.Parse(s)),
            [typeof(int)] = (v => ((int)v).ToString(CultureInfo.InvariantCulture), s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(long)] = (v => ((long)v).ToString(CultureInfo.InvariantCulture), s => long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(float)] = (v => ((float)v).ToString(CultureInfo.InvariantCulture), s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(double)] = (v => ((double)v).ToString(CultureInfo.InvariantCulture), s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(Vector2)] = (v => Floats(((Vector2)v).x, ((Vector2)v).y), s => { float[] f = Floats(s, 2); return new Vector2(f[0], f[1]); }),
            [typeof(Vector3)] = (v => Floats(((Vector3)v).x, ((Vector3)v).y, ((Vector3)v).z), s => { float[] f = Floats(s, 3); return new Vector3(f[0], f[1], f[2]); }),
            [typeof(KeyboardShortcut)] = (v => ((KeyboardShortcut)v).Serialize(), s => KeyboardShortcut.Deserialize(s)),
        };

        public static bool CanConvert(Type type) => type.IsEnum || Converters.ContainsKey(type);

        public static string Write(object value, Type type)
        {
            if (type.IsEnum) return value.ToString();
            return Converters[type].Write(value);
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            try
            {
                value = type.IsEnum ? Enum.Parse(type, text, true) : Converters[type].Read(text);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                value = null;
                return false;
            }
        }

        // Vectors are written as {"x":1,"y":2,"z":3}, and read back by their numbers in that order.
        private static string Floats(params float[] values) =>
            "{" + string.Join(",", values.Select((f, i) => $"\"{"xyz"[i]}\":{f.ToString(CultureInfo.InvariantCulture)}")) + "}";

        private static float[] Floats(string text, int count)
        {
            float[] values = text.Split(new[] { '{', '}', ',', ':', '"', ' ', 'x', 'y', 'z' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => float.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            if (values.Length != count) throw new FormatException($"{count} numbers expected in {text}");
            return values;
        }

        // Strings are kept on one line: backslash, new lines and tabs are escaped.
        private static string Escape(string s) =>
            s == null ? "" : s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return sb.ToString();
        }
    }
}
