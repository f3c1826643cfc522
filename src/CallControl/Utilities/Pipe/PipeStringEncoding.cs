using System.Linq;
using System.Text;

namespace CallControl.Utilities.Pipe
{
    /// <summary>
    /// Softphone add-ins may write UTF-8 bytes into the UTF-16 string fields of the pipe messages.
    /// </summary>
    public static class PipeStringEncoding
    {
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Returns the text of a UTF-16 field that holds UTF-8 bytes; any other text is returned as it is.
        /// </summary>
        public static string FixUtf8AsUtf16(string value)
        {
            if (string.IsNullOrEmpty(value) || value.All(c => c < 0x100))
            {
                return value;
            }

            var bytes = Encoding.Unicode.GetBytes(value);
            // The first zero byte ends the UTF-8 data; non-zero bytes after it mean the text is
            // real UTF-16.
            var length = System.Array.IndexOf(bytes, (byte)0);
            if (length >= 0 && bytes.Skip(length).Any(b => b != 0))
            {
                return value;
            }
            try
            {
                // For example, U+6948 yields bytes 48 69, which decode as "Hi". Invalid UTF-8
                // throws, and the input is returned.
                return StrictUtf8.GetString(bytes, 0, length < 0 ? bytes.Length : length);
            }
            catch (DecoderFallbackException)
            {
                return value;
            }
        }
    }
}
