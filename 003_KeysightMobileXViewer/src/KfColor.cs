using System;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// Colors of the GUI files, as 0xAARRGGBB.
    /// </summary>
    public static class KfColor
    {
        /// <summary>
        /// Reads "#RGB", "#ARGB", "#RRGGBB" (opaque), "#AARRGGBB" or a color name such as "red".
        /// </summary>
        public static bool TryParseColor(string value, out uint color)
        {
            color = 0;
            if (string.IsNullOrWhiteSpace(value))
                return false;
            value = value.Trim();
            if (value[0] != '#')
            {
                Color named = Color.FromName(value);
                if (!named.IsKnownColor)
                    return false;
                color = (uint)named.ToArgb();
                return true;
            }
            string hex = value.Substring(1);
            // Short forms double each digit: "#f80" is "#ff8800".
            if (hex.Length == 3 || hex.Length == 4)
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            if ((hex.Length != 6 && hex.Length != 8)
                || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out color))
            {
                color = 0;
                return false;
            }
            if (hex.Length == 6)
                color |= 0xFF000000;
            return true;
        }
    }
}
