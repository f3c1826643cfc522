namespace LensControlService.Utilities.Security;

/// <summary>
/// Checks values that become part of a file name before they are joined to a path.
/// </summary>
public static class SecurePath
{
    /// <summary>Whether the value can be used as one file name component: not empty, no directory separators, no "." or "..", no invalid file name characters.</summary>
    public static bool IsSafePathComponent(string? value)
        => !string.IsNullOrWhiteSpace(value)
            && value is not ("." or "..")
            && value.IndexOfAny(['/', '\\', ':']) < 0
            && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
