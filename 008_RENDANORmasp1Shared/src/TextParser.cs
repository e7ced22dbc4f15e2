using System.Globalization;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Parses numbers typed by the user: decimal, or hex with a "0x" prefix.
    /// </summary>
    public static class TextParser
    {
        public static bool ToUint(string text, out uint value)
        {
            var trimmed = (text ?? string.Empty).Trim();
            if (trimmed.StartsWith("0x") || trimmed.StartsWith("0X"))
                return uint.TryParse(trimmed.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            return uint.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Accepts a point or a comma as the decimal separator.
        /// </summary>
        public static bool ToDouble(string text, out double value)
        {
            return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
