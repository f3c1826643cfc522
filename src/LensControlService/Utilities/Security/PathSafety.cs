namespace LensControlService.Utilities.Security;

/// <summary>
/// Canonicalizes paths and keeps file access inside the folders the service owns.
/// </summary>
public static class PathSafety
{
    /// <summary>
    /// The folders the service reads and writes when no <c>FileSystemSecurityOptions:AllowedBasePaths</c> are configured:
    /// its program data (or <c>LCS_TEST_PROGRAMDATA_PATH</c>), program files, local data and temp folders, its own folder, and
    /// on macOS the mounted volumes (the Lens Desktop installer's disk image).
    /// </summary>
    public static IReadOnlyCollection<string> DefaultAllowedBasePaths =>
    [
        Environment.GetEnvironmentVariable("LCS_TEST_PROGRAMDATA_PATH")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Valnenex"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support"),
        Path.GetTempPath(),
        AppContext.BaseDirectory,
        "/Volumes"
    ];

    /// <summary>Returns the full, normalized form of each usable base path, without duplicates.</summary>
    public static IReadOnlyCollection<string> NormalizeAllowedBasePaths(IEnumerable<string> basePaths)
        => basePaths
            .Where(basePath => !string.IsNullOrWhiteSpace(basePath) && Path.IsPathFullyQualified(basePath))
            .Select(basePath => Path.TrimEndingDirectorySeparator(Path.GetFullPath(basePath)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Returns the full path of <paramref name="path"/>, which must lie inside one of <paramref name="allowedBasePaths"/>
    /// unless the user selected it (<paramref name="userSelected"/>).
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">The path is empty or lies outside the allowed folders.</exception>
    public static string EnsureSafeFullPath(string path, IReadOnlyCollection<string> allowedBasePaths, bool userSelected = false)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new UnauthorizedAccessException("The path is empty.");
        }

        // GetFullPath resolves relative paths and "." or ".." segments before the check, so a path
        // climbing out of a base folder is judged by where it ends up.
        var fullPath = Path.GetFullPath(path);
        // A user-selected path skips the folder check but still comes back in full form. An empty
        // allowed list rejects every other path.
        if (userSelected || allowedBasePaths.Any(basePath => IsInside(fullPath, basePath)))
        {
            return fullPath;
        }

        throw new UnauthorizedAccessException($"The path '{fullPath}' is outside the allowed folders.");
    }

    private static bool IsInside(string fullPath, string basePath)
    {
        // Linux file systems are normally case-sensitive, so only there must the case match.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The separator after the base stops a sibling such as "/data/app2" from matching
        // "/data/app". The base folder itself matches through Equals.
        return fullPath.Equals(basePath, comparison)
            || fullPath.StartsWith(Path.TrimEndingDirectorySeparator(basePath) + Path.DirectorySeparatorChar, comparison);
    }
}
