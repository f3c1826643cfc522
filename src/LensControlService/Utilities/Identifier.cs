/*
 * Returns the first lenght characters of a new GUID in base64; a GUID encodes to 24 characters, so
 * a larger lenght throws.
 */
using System;

namespace LensControlService.Utilities
{
    public static class Identifier
    {
        public static string New(int lenght = 8)
        {
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, lenght);
        }
    }
}
