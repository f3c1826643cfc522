using System.Text.RegularExpressions;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Masks secrets before they are logged.
/// </summary>
public static class DataMaskerHelper
{
    /// <summary>
    /// Text that replaces a masked value.
    /// </summary>
    public const string Mask = "******";

    /// <summary>
    /// Matches only "name": "value" pairs whose value is a JSON string, escapes included. Numbers,
    /// objects and arrays are left unchanged.
    /// </summary>
    private static readonly Regex JsonStringProperty =
        new("\"(?<name>[^\"]+)\"\\s*:\\s*\"(?<value>(?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

    /// <summary>
    /// Keeps only the first characters of a token.
    /// </summary>
    /// <param name="token">Token to mask</param>
    /// <param name="visibleCharacters">Number of leading characters left visible</param>
    /// <returns>The masked token</returns>
    public static string MaskAndTruncateToken(string? token, int visibleCharacters = 3)
    {
        if (string.IsNullOrEmpty(token))
        {
            return string.Empty;
        }

        // Example with 3: "abcdef" gives "abc***", and "abc" gives "***", showing nothing.
        return token.Length <= visibleCharacters ? "***" : token[..visibleCharacters] + "***";
    }

    /// <summary>
    /// Masks the whole value when its name is sensitive, otherwise the values of sensitive "name": "value" pairs in it.
    /// </summary>
    /// <param name="data">Value or JSON text to mask</param>
    /// <param name="name">Name of the value, if any</param>
    /// <returns>The masked data</returns>
    public static string MaskSensitiveData(string? data, string? name = null)
    {
        if (string.IsNullOrEmpty(data))
        {
            // Null becomes empty, and empty stays empty.
            return data ?? string.Empty;
        }

        if (name != null && IsSensitive(name))
        {
            return Mask;
        }

        // Rewritten pairs always get ": " spacing, while pairs that are not sensitive keep their
        // original text.
        return JsonStringProperty.Replace(data, match => IsSensitive(match.Groups["name"].Value)
            ? $"\"{match.Groups["name"].Value}\": \"{Mask}\""
            : match.Value);
    }

    /// <summary>
    /// Substring match, so "ClientSecretValue" is sensitive because it contains "Secret".
    /// </summary>
    internal static bool IsSensitive(string name) =>
        SensitiveDataProperties.PropertiesToMask.Any(property => name.Contains(property, StringComparison.OrdinalIgnoreCase));
}
