/*
 * Classifies device identifiers. One check treats an ID as the desktop application when it matches
 * the stored DeviceId or carries a desktop marker; the other recognises desktop software
 * components by fixed IDs or a name prefix.
 */
using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities.Device
{
    public static class ApplicationInfoProvider
    {
        private const string LensDeksktopLongHanldeString = "lensdesktop";
        private const string LensDeksktopShortHanldeString = "ld-";

        public static bool IsLensDesktopApplication(string deviceId, IKeyValueDatabase keyDatabase)
        {
            // A case-insensitive match with the stored DeviceId wins first; otherwise the name
            // markers decide, e.g. "LD-1234" passes by prefix and "MyLensDesktop" passes by
            // containment.
            var deviceIdFromDatabase = keyDatabase.Read("DeviceId");
            if (string.Equals(deviceId, deviceIdFromDatabase, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return deviceId.Contains(LensDeksktopLongHanldeString, StringComparison.OrdinalIgnoreCase) ||
                   deviceId.StartsWith(LensDeksktopShortHanldeString, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSoftwareComponent(string deviceId)
        {
            // Null or empty IDs are never components, and the check keeps the string tests below
            // from running on null.
            if (string.IsNullOrEmpty(deviceId))
            {
                return false;
            }

            return string.Equals(deviceId, "lens-desktop-windows", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(deviceId, "lens-desktop-windows-arm", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(deviceId, "lens-desktop-mac", StringComparison.OrdinalIgnoreCase) ||
                   deviceId.StartsWith("lens-desktop-", StringComparison.OrdinalIgnoreCase);
        }
    }
}
