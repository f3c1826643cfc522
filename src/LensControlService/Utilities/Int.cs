/*
 * Converts ints to and from hexadecimal text, with optional zero padding and a 0x prefix.
 */
using System;
using System.Globalization;

namespace LensControlService.Utilities
{
    public static class Int
    {
        public static string ToHexString(int value, int padding = 0, bool includePrefix = false)
        {
            // Pads the digits only, then prepends the prefix: ToHexString(255, 4, true) gives
            // "0x00ff", and padding 0 leaves "ff" as it is.
            return (includePrefix ? "0x" : "") + $"{value:x}".PadLeft(padding, '0');
        }

        public static int? FromHexString(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Strips a 0x or 0X prefix; invalid text gives null, and "ffffffff" parses to -1.
            if (!int.TryParse(value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value,
                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int result))
            {
                return null;
            }

            return result;
        }
    }
}
