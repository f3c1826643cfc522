/*
 * Reflection helpers that link enum members to the text of their DescriptionAttribute. One reads a
 * member's description; the other finds a member by description or name, matching
 * case-insensitively.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace DisplayManagerCore.Utils
{
    public static class EnumExtensions
    {
        public static bool TryGetDescription<TEnum>(this TEnum value, out string description) where TEnum : Enum
        {
            description = string.Empty;
            // GetField uses the member name from ToString. An undefined value such as (TEnum)99
            // gives "99", and combined flags give a comma-joined name; neither finds a field, so
            // the method returns false.
            var field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                return false;
            }

            var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length == 0)
            {
                return false;
            }

            description = attributes[0].Description;
            return true;
        }

        public static TEnum GetEnumFromDescription<TEnum>(string description, TEnum defaultValue = default(TEnum)) where TEnum : struct, Enum
        {
            // Members are scanned in declaration order and the first match wins. A member with a
            // Description matches only by that text, never by its name; a member without one
            // matches by name. Null or unmatched input returns defaultValue.
            foreach (var field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute attr)
                {
                    if (attr.Description.Equals(description, StringComparison.OrdinalIgnoreCase))
                    {
                        return (TEnum)field.GetValue(null);
                    }
                }
                else if (field.Name.Equals(description, StringComparison.OrdinalIgnoreCase))
                {
                    return (TEnum)field.GetValue(null);
                }
            }

            return defaultValue;
        }
    }
}
