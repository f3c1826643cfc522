/*
 * Maps FOVType values to and from their display strings through a single dictionary.
 */
using HP.ExternalDisplayControl.Enumerations;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// The string values of the camera features' SDK enumerations.
    /// </summary>
    public static class CameraFeatureValuesDefines
    {
        public static class FOVTypeValues
        {
            public static readonly Dictionary<FOVType, string> FOVTypeToString = new Dictionary<FOVType, string>
            {
                { FOVType.Wide, "Wide" },
                { FOVType.Medium, "Medium" },
                { FOVType.Narrow, "Narrow" },
            };
        }

        public static FOVType GetFOVType(CameraFeatureName feature, string value)
        {
            // Looks up the key by exact, case-sensitive string. With no match, FirstOrDefault
            // gives a default pair, so the result is default(FOVType).
            return FOVTypeValues.FOVTypeToString.FirstOrDefault(p => p.Value == value).Key;
        }

        public static bool GetFOVTypeString(CameraFeatureName feature, FOVType value, out string strValue)
        {
            // Returns false and a null string for a value that is not in the map.
            return FOVTypeValues.FOVTypeToString.TryGetValue(value, out strValue);
        }
    }
}
