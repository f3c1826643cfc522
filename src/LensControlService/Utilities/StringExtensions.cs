/*
 * Offers string.IsNullOrWhiteSpace as an extension method that also accepts a null receiver.
 */
namespace LensControlService.Utilities
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhitespace(this string? value) => string.IsNullOrWhiteSpace(value);
    }
}
