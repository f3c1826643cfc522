/*
 * Validates and decrements colon-separated MAC address strings. SubtractOneFromMacAddress first
 * calls IsValidMacAddress, then subtracts one from the address on a stack copy by working right to
 * left over the hex digits with borrowing, skipping colons.
 */
using System;

namespace LensControlService.Utilities
{
    public static class MacAddressHelpers
    {
        public static string SubtractOneFromMacAddress(ReadOnlySpan<char> macAddress)
        {
            if (!IsValidMacAddress(macAddress))
            {
                return string.Empty;
            }
            Span<char> mac = stackalloc char[macAddress.Length];
            macAddress.CopyTo(mac); // Copy the input span to a modifiable stack-allocated span

            // Starts at the last character: a '0' becomes 'f' and the borrow moves left, while any
            // other digit is decremented and the loop stops, e.g. "00:11:22:33:44:50" gives
            // "00:11:22:33:44:4f".
            int i = 16;
            for (; i >= 0; i--)
            {
                if (mac[i] == '0')
                {
                    mac[i] = 'f';
                    continue;
                }

                if (mac[i] == ':')
                {
                    continue;
                }

                if (mac[i] is >= 'a' and <= 'f' or >= 'A' and <= 'F')
                {
                    if (mac[i] == 'a' || mac[i] == 'A')
                    {
                        mac[i] = '9';
                    }
                    else
                    {
                        bool wasLower = char.IsLower(mac[i]);
                        mac[i]--;
                        // Keeps the letter's case, but a borrowed '0' always becomes lowercase
                        // 'f', even in an uppercase address.
                        mac[i] = wasLower ? char.ToLowerInvariant(mac[i]) : char.ToUpperInvariant(mac[i]);
                    }
                }
                else
                {
                    mac[i]--;
                }
                break;
            }
            // i is -1 only when every digit was '0', and that address has no predecessor, so an
            // empty string is returned.
            return i >= 0 ? new string(mac) : string.Empty;
        }

        public static bool IsValidMacAddress(ReadOnlySpan<char> macAddress)
        {
            // Check length
            if (macAddress.Length != 17)
            {
                return false;
            }

            // Check for valid characters and structure
            for (int i = 0; i < 17; i += 3)
            {
                // Steps through the six two-digit groups starting at 0, 3, ..., 15; a colon is
                // required after each group but the last, at positions 2, 5, 8, 11 and 14.
                if (i < 15 && macAddress[i + 2] != ':')
                {
                    return false;
                }

                if (!IsHexDigit(macAddress[i]) || !IsHexDigit(macAddress[i + 1]))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsHexDigit(char c)
        {
            return c is >= '0' and <= '9' || c is >= 'a' and <= 'f' || c is >= 'A' and <= 'F';
        }
    }
}
