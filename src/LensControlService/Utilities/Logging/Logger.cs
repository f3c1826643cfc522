using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Helpers for writing untrusted or pre-formatted text to the logs.
/// </summary>
public static class Logger
{
    /// <summary>
    /// Each run of line breaks becomes one space, so "a\r\n\r\nb" gives "a b".
    /// </summary>
    private static readonly Regex LineBreaks = new(@"[\r\n]+", RegexOptions.Compiled);
    /// <summary>
    /// Whitespace around breaks goes too, so "{\n  \"a\": 1\n}" becomes {"a": 1}.
    /// </summary>
    private static readonly Regex LineBreaksWithIndentation = new(@"\s*[\r\n]+\s*", RegexOptions.Compiled);

    /// <summary>
    /// Replaces line breaks so that a value cannot forge additional log entries.
    /// </summary>
    /// <param name="value">Value to be logged</param>
    /// <returns>The value on a single line</returns>
    public static string SanitizeForLogs(string? value) =>
        value == null ? string.Empty : LineBreaks.Replace(value, " ");

    /// <summary>
    /// Removes line breaks together with the indentation around them, e.g. of indented JSON.
    /// </summary>
    /// <param name="value">Formatted text</param>
    /// <returns>The text on a single line</returns>
    public static string RemoveFormatting(string? value) =>
        value == null ? string.Empty : LineBreaksWithIndentation.Replace(value, string.Empty);

    /// <summary>
    /// Logs a trace message only when its arguments differ from the ones last logged under the same key.
    /// </summary>
    /// <param name="logger">Logger to write to</param>
    /// <param name="lastLoggedHashes">Hashes of the arguments last logged, by key</param>
    /// <param name="key">Key of the message</param>
    /// <param name="message">Message template</param>
    /// <param name="args">Message arguments</param>
    public static void LogTraceOnChange(this ILogger logger, ConcurrentDictionary<string, int> lastLoggedHashes, string key,
        string message, params object?[] args)
    {
        // The separator keeps ("ab","c") distinct from ("a","bc"). String hashes are randomized
        // per process, so they compare only within one run, and a collision hides a change.
        var hash = string.Join('\u0001', args).GetHashCode();

        // Check and store are separate steps, so concurrent callers with the same key can both
        // log.
        if (lastLoggedHashes.TryGetValue(key, out var lastHash) && lastHash == hash)
        {
            return;
        }

        lastLoggedHashes[key] = hash;
        logger.LogTrace(message, args);
    }
}
