/*
 * Provides null-aware equality helpers, a substring that falls back to the whole input, and
 * VersionsHelper. VersionsHelper orders version strings in a way close to semantic versioning:
 * build metadata after '+' is dropped, numeric parts are compared with missing parts counted as
 * zero, and a prerelease tag after '-' ranks below the same release. It also strips leading 'v'
 * characters and checks that a version uses only a limited character set.
 */
using System.Text.RegularExpressions;

namespace LensControlService.Utilities {

    public static class Utilities {
        /// <summary>
        /// Returns the input unchanged when it is blank or shorter than startIndex + length, so
        /// ("abc", 1, 5) gives "abc"; otherwise it returns the plain substring.
        /// </summary>
        public static string TrySubstring(string input, int startIndex, int length) {

            if (string.IsNullOrWhiteSpace(input) || input.Length < startIndex + length) {
                return input;
            }

            return input.Substring(startIndex, length);
        }

        /// <summary>
        /// Equality comparisons which should account for nulls
        /// </summary>
        public static bool NullableEquals<T>(T? first, T? second) {

            if (first is null && second is null) {
                return true;
            }

            if (first is null || second is null) {
                return false;
            }

            return first.Equals(second);
        }

        public static bool NullableSequenceEquals<T>(IEnumerable<T>? first, IEnumerable<T>? second) {

            // If either side is null this becomes a reference comparison, so it is true only when
            // both are null.
            if (first is null || second is null) {
                return first == second;
            }

            return first.SequenceEqual(second);
        }

        public static bool NullableJaggedArrayEquals<T>(T[][]? first, T[][]? second) {

            if (first is null || second is null) {
                return first == second;
            }

            if (first.Length != second.Length) {
                return false;
            }

            // Rows are compared in order under the same null rule, so a null row equals only
            // another null row.
            for (int i = 0; i < first.Length; i++) {
                if (!NullableSequenceEquals(first[i], second[i])) {
                    return false;
                }
            }

            return true;
        }
    }

    public static class VersionsHelper {
        private static readonly Regex replaceCharactersPattern = new(@"[_]");

        private static readonly Regex numericIdentifierPattern = new(@"^[0-9]+$");

        /// <summary>
        /// Returns a negative, zero or positive number in the manner of CompareTo. A blank side
        /// ranks lower, and two blank sides throw ArgumentException.
        /// </summary>
        public static int Compare(string? first, string? second) {

            if (string.IsNullOrWhiteSpace(first)) {

                if (string.IsNullOrWhiteSpace(second)) {
                    throw new ArgumentException("Arguments are empty or null");
                }

                return -1;
            }

            if (string.IsNullOrWhiteSpace(second)) {
                return 1;
            }

            first = CutBuildMetadataPart(first);
            second = CutBuildMetadataPart(second);

            var firstPrereleasePart = GetPrereleasePart(first);
            var secondPrereleasePart = GetPrereleasePart(second);

            bool firstIsPrerelease = firstPrereleasePart.Length != 0;
            bool secondIsPrerelease = secondPrereleasePart.Length != 0;

            first = CutPrereleasePart(first);
            second = CutPrereleasePart(second);

            // Underscores count as dots here, so "1_2" parses as [1, 2]. Any non-numeric segment,
            // as in "v1.2", makes the result null and that side ranks lower; two such sides throw.
            var firstParts = ParseToIntArrayOrNull(first);
            var secondParts = ParseToIntArrayOrNull(second);

            if (firstParts is null && secondParts is null) {
                throw new ArgumentException("Both versions contains elements that cannot be parsed");
            }

            if (firstParts is null) {
                return -1;
            }

            if (secondParts is null) {
                return 1;
            }

            // Example: "1.2" equals "1.2.0", because the shorter list is padded with zeros.
            var partComparisonResult = CompareParts(firstParts, secondParts);

            if (partComparisonResult != 0) {
                return partComparisonResult;
            }

            if (firstIsPrerelease && secondIsPrerelease) {
                return ComparePrereleaseParts(firstPrereleasePart, secondPrereleasePart);
            }

            // A prerelease ranks below the same release, so "1.2.0-rc" is less than "1.2.0".
            if (firstIsPrerelease && !secondIsPrerelease) {
                return -1;
            }

            if (!firstIsPrerelease && secondIsPrerelease) {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Identifiers are compared left to right: two numeric ones by value, a numeric one below
        /// an alphanumeric one, and two alphanumeric ones ordinally. If all shared identifiers
        /// match, the shorter list ranks lower. Example: "beta.2" against "beta.10" gives -1 since
        /// 2 &lt; 10, and "alpha" against "alpha.1" also gives -1.
        /// </summary>
        private static int ComparePrereleaseParts(string[] firstPrereleaseParts, string[] secondPrereleaseParts) {
            var maxLength = Math.Max(firstPrereleaseParts.Length, secondPrereleaseParts.Length);

            for (int i = 0; i < maxLength; i++) {

                if (i >= firstPrereleaseParts.Length) {
                    return -1;
                }

                if (i >= secondPrereleaseParts.Length) {
                    return 1;
                }

                var firstIdentifier = firstPrereleaseParts[i];
                var secondIdentifier = secondPrereleaseParts[i];

                bool firstIsNumeric = numericIdentifierPattern.IsMatch(firstIdentifier);
                bool secondIsNumeric = numericIdentifierPattern.IsMatch(secondIdentifier);

                if (firstIsNumeric && secondIsNumeric) {
                    // A numeric identifier too large for int makes int.Parse throw
                    // OverflowException.
                    var firstNumeric = int.Parse(firstIdentifier);
                    var secondNumeric = int.Parse(secondIdentifier);

                    if (firstNumeric != secondNumeric) {
                        return firstNumeric.CompareTo(secondNumeric);
                    }
                } else if (firstIsNumeric && !secondIsNumeric) {
                    return -1;
                } else if (!firstIsNumeric && secondIsNumeric) {
                    return 1;
                } else {
                    var comparisonResult = string.CompareOrdinal(firstIdentifier, secondIdentifier);

                    if (comparisonResult != 0) {
                        return comparisonResult <= 0 ? -1 : 1;
                    }
                }
            }

            return 0;
        }

        private static int[]? ParseToIntArrayOrNull(string version) {
            var parts = replaceCharactersPattern.Replace(version, ".").Split(".");

            var arr = new int[parts.Length];

            for (int i = 0; i < parts.Length; i++) {

                if (!int.TryParse(parts[i], out arr[i]))
                    return null;
            }

            return arr;
        }

        private static int CompareParts(int[] first, int[] second) {
            var max = Math.Max(first.Length, second.Length);

            for (int i = 0; i < max; i++) {
                var a = i < first.Length ? first[i] : 0;
                var b = i < second.Length ? second[i] : 0;

                if (a != b) {
                    return a.CompareTo(b);
                }
            }

            return 0;
        }

        private static string CutBuildMetadataPart(string version) {
            var plusIndex = version.IndexOf('+');

            // Everything from the first '+' on is dropped, so "1.2.0+abc" becomes "1.2.0".
            return plusIndex < 0 ? version : version[..plusIndex];
        }

        private static bool IsPrerelease(string version) {
            return version.Contains('-');
        }

        private static string[] GetPrereleasePart(string version) {
            if (!IsPrerelease(version))
                return [];

            var dashIndex = version.IndexOf('-');

            // A dash with nothing after it, as in "1.2.0-", yields no identifiers, so that version
            // is then treated as a release.
            if (dashIndex < 0 || dashIndex + 1 >= version.Length) {
                return [];
            }

            return version[(dashIndex + 1)..].Split('.');
        }

        private static string CutPrereleasePart(string version) {
            var dashIndex = version.IndexOf('-');

            return dashIndex < 0 ? version : version[..dashIndex];
        }

        public static bool IsEmptyOrZero(string? version) {

            // True for blank input and for any version equal to "0" after zero padding, such as
            // "0.0.0". A version that cannot be parsed compares lower and gives false.
            return string.IsNullOrWhiteSpace(version) || Compare(version, "0") == 0;
        }

        public static string TrimPrecedingLetterVFromVersionString(this string? version) {

            if(!string.IsNullOrWhiteSpace(version)) {
                // TrimStart removes every leading 'v' or 'V', so "vV1.0" becomes "1.0"; blank
                // input returns an empty string.
                return version.TrimStart(['v', 'V']);
            }

            return string.Empty;
        }

        public static bool IsCloudCompatibleVersion(string? version) {

            if (!string.IsNullOrEmpty(version)) {
                // Only ASCII letters, digits, '-', '.' and '_' pass, so "1.0+build" fails; null or
                // empty input is rejected.
                return version.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_');
            }

            return false;
        }
    }
}
