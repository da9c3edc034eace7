// Stand-in for UnityEngine.ColorUtility, a type of the Unity engine: colours to and from HTML strings.
using System.Globalization;

namespace UnityEngine
{
    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        // Reads "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a plain colour name.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(1f, 1f, 1f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                string hex = htmlString.ToLowerInvariant() switch
                {
                    "red" => "#FF0000", "cyan" => "#00FFFF", "blue" => "#0000FF", "darkblue" => "#0000A0",
                    "lightblue" => "#ADD8E6", "purple" => "#800080", "yellow" => "#FFFF00", "lime" => "#00FF00",
                    "fuchsia" => "#FF00FF", "magenta" => "#FF00FF", "white" => "#FFFFFF", "silver" => "#C0C0C0",
                    "grey" => "#808080", "gray" => "#808080", "black" => "#000000", "orange" => "#FFA500",
                    "brown" => "#A52A2A", "maroon" => "#800000", "green" => "#008000", "olive" => "#808000",
                    "navy" => "#000080", "teal" => "#008080", "aqua" => "#00FFFF",
                    _ => null,
                };
                return hex != null && TryParseHtmlString(hex, out color);
            }
            string digits = htmlString.Substring(1);
            if (digits.Length == 3 || digits.Length == 4)
            {
                var wide = new System.Text.StringBuilder();
                foreach (char ch in digits) wide.Append(ch).Append(ch);
                digits = wide.ToString();
            }
            if (digits.Length != 6 && digits.Length != 8) return false;
            if (!uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value)) return false;
            if (digits.Length == 6) value = (value << 8) | 0xFF;
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }
    }
}
