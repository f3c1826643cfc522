/*
 * Translates between LanguageCode values and display names through one table keyed by numeric
 * code. Unknown codes fall back to the enum's own text, and unknown names fall back to
 * LanguageCode.Unknown.
 */
namespace LensControlService.Utilities.Device
{
    public static class LanguageCodeExtensions
    {
        /// <summary>
        /// Keys are the numeric values of LanguageCode, e.g. 1033 for English US; names need to
        /// stay unique because the reverse lookup takes the first entry that matches.
        /// </summary>
        private static readonly Dictionary<int, string> languageDictionary = new ()
        {
            { 1030, "Danish" },
            { 1031, "German" },
            { 1033, "English US" },
            { 1036, "French" },
            { 1040, "Italian" },
            { 1041, "Japanese" },
            { 1042, "Korean" },
            { 1044, "Norwegian" },
            { 1049, "Russian" },
            { 1053, "Swedish" },
            { 1054, "Thai" },
            { 1057, "Indonesian" },
            { 2052, "Mandarin" },
            { 2057, "English UK" },
            { 3076, "Cantonese" },
            { 1034, "Spanish" },
        };

        public static string ToLanguageString(this LanguageCode languageCode)
        {
            if (!languageDictionary.TryGetValue((int)languageCode, out var result))
            {
                // Codes missing from the table still produce text, from the enum's ToString.
                return languageCode.ToString();
            }

            return result;
        }

        public static LanguageCode ToLanguageCode(this string languageString)
        {
            // Name matching is exact and case-sensitive, so "german" gives Unknown.
            if (string.IsNullOrWhiteSpace(languageString) || !languageDictionary.ContainsValue(languageString))
            {
                return LanguageCode.Unknown;
            }

            var keyValuePair = languageDictionary.FirstOrDefault(x => x.Value == languageString);

            // Guards against a table code that has no matching enum member.
            if (!System.Enum.IsDefined(typeof(LanguageCode), keyValuePair.Key))
            {
                return LanguageCode.Unknown;
            }

            return (LanguageCode)keyValuePair.Key;
        }
    }
}
