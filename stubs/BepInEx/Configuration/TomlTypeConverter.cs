// Stand-in for BepInEx.Configuration.TomlTypeConverter: turns setting values into .cfg text and back.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? string.Empty);
            }
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value?.ToString() ?? string.Empty;
        }

        public static object ConvertToValue(string text, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(text);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, text, true);
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            // Any type without its own case goes through Convert.ChangeType here, and through
            // ToString on the way out. BepInEx converts only registered types and throws
            // InvalidOperationException for others.
            return Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
        }

        // One setting is one line, so line breaks and backslashes are escaped.
        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            var result = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
