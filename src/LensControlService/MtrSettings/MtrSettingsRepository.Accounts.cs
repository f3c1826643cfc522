namespace LensControlService.MtrSettings;

using System.IO;
using System.Linq;

public partial class MtrSettingsRepository
{
    /// <summary>
    /// The Teams Rooms app's account file in the user's profile, or an empty string when the app has none.
    /// </summary>
    private string FindUserMTRAccountFile(string userProfilePath)
    {
        var accountsFolder = Path.Combine(userProfilePath, mtrAppAccountPath);
        if (!fileSystem.DirectoryExists(accountsFolder))
        {
            logger.LogInformation("No MTR account folder {AccountsFolder}", accountsFolder);
            return string.Empty;
        }

        // Only the first file is used. With several account files, the one chosen depends on
        // GetFiles order.
        return fileSystem.GetFiles(accountsFolder).FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// The part of a Teams Rooms account file that is read.
    /// </summary>
    private sealed record MTRAccountInfo
    {
        /// <summary>
        /// Bound with default JSON options, so the property name must match case-sensitively, and
        /// other properties are ignored.
        /// </summary>
        public string? DisplayName { get; init; }
    }
}
