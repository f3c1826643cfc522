/*
 * Converts between color names and the Color enum, and maps a color to related tag names.
 * ToColorEnum parses a name case-insensitively and rejects unknown ones. ToColorString goes the
 * other way and falls back to empty. GetMappedColors looks up the enum's lowercase name in a fixed
 * association table.
 */
namespace LensControlService.Utilities.Device
{
    public static class ColorExtensions
    {
        public const string SETTING_NAME_COLOR = "COLOR";
        public const string BlackColorString = "black";
        public const string GreyColorString = "grey";
        public const string RedColorString = "red";
        public const string CarbonColorString = "carbon";
        public const string WhiteColorString = "white";
        public const string GreenColorString = "green";
        public const string EmptyColorString = "";

        /// <summary>
        /// Keys are lowercase color names, matched against Color.ToString().ToLower(); each value
        /// lists the tags that count as that color, e.g. grey matches silver or black.
        /// </summary>
        private static readonly IDictionary<string, string[]> colorTagAssociations = new Dictionary<string, string[]>()
        {
            { GreyColorString, new string[] { "silver", BlackColorString } },
            { CarbonColorString, new string[] { CarbonColorString, BlackColorString } },
            { BlackColorString, new string[] { BlackColorString, CarbonColorString } },
            { "silver", new string[] { GreyColorString } },
            { WhiteColorString, new string[] { WhiteColorString } },
            { RedColorString, new string[] { RedColorString } },
            { GreenColorString, new string[] { GreenColorString, BlackColorString } }
        };

        public static Color? ToColorEnum(this string colorString)
        {
            // Null or empty input yields null rather than Color.Empty.
            if (string.IsNullOrEmpty(colorString))
            {
                return null;
            }
            Color color;
            // Lowercasing makes the match case-insensitive, so "Black" gives Color.Black; any
            // other name, such as "blue", throws ArgumentException.
            switch (colorString?.ToLower())
            {
                case BlackColorString:
                    color = Color.Black;
                    break;
                case GreyColorString:
                    color = Color.Grey;
                    break;
                case RedColorString:
                    color = Color.Red;
                    break;
                case CarbonColorString:
                    color = Color.Carbon;
                    break;
                case WhiteColorString:
                    color = Color.White;
                    break;
                case GreenColorString:
                    color = Color.Green;
                    break;
                case EmptyColorString:
                    color = Color.Empty;
                    break;
                default:
                    throw new ArgumentException("Invalid color string: " + colorString);
            }

            return color;
        }

        public static string[] GetMappedColors(Color color)
        {
            // Enum names are lowercased to hit the table keys, e.g. Color.Grey becomes "grey" and
            // yields silver and black; an unlisted color gives an empty array, never null.
            var colorString = color.ToString().ToLower();
            return colorTagAssociations.TryGetValue(colorString, out var mappedColors) ? mappedColors : Array.Empty<string>();
        }

        public static string ToColorString(Color? color)
        {
            // Null and any unlisted value fall back to the empty string, so this conversion never
            // throws.
            return color switch
            {
                Color.Black => BlackColorString,
                Color.Grey => GreyColorString,
                Color.Red => RedColorString,
                Color.Carbon => CarbonColorString,
                Color.White => WhiteColorString,
                Color.Green => GreenColorString,
                Color.Empty => EmptyColorString,
                _ => EmptyColorString,
            };
        }
    }
}
