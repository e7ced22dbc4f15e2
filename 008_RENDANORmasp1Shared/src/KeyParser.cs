using System.Globalization;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Reads values from text of the form "key=value; key=value". Keys are case-sensitive; a
    /// missing key or a value that does not parse returns false.
    /// </summary>
    public static class KeyParser
    {
        /// <summary>
        /// A missing key gives an empty string, so callers may split the result.
        /// </summary>
        public static bool ToString(string data, string key, out string value)
        {
            value = string.Empty;
            foreach (var pair in (data ?? string.Empty).Split(';'))
            {
                var index = pair.IndexOf('=');
                if (index < 0 || pair.Substring(0, index).Trim() != key)
                    continue;
                value = pair.Substring(index + 1).Trim();
                return true;
            }
            return false;
        }

        public static bool ToInt(string data, string key, out int value)
        {
            value = 0;
            return ToString(data, key, out string text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool ToDecimal(string data, string key, out decimal value)
        {
            value = 0;
            return ToString(data, key, out string text) && decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Accepts True/False in any case, and 1/0.
        /// </summary>
        public static bool ToBool(string data, string key, out bool value)
        {
            value = false;
            if (!ToString(data, key, out string text))
                return false;
            if (text == "1" || text == "0")
            {
                value = text == "1";
                return true;
            }
            return bool.TryParse(text, out value);
        }
    }
}
