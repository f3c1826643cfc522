using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.Utilities.Pipe.Message
{
    /// <summary>
    /// JSON encoding/decoding message codec based on <see cref="IMessageCodec{TMessage}"/>.
    /// </summary>
    public sealed class MessageJsonCodec: IMessageCodec<string> 
    {
        private const int DefaultBufferSize = 4096;
        
        /// <summary>
        /// <see cref="IMessageCodec{TMessage}"/> read stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="OperationCanceledException"></exception>
        public async Task<string> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[DefaultBufferSize];
            StringBuilder builder = new StringBuilder();
            // The decoder keeps state between calls, so a multi-byte character yields no chars
            // until its last byte arrives.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(DefaultBufferSize)];
            
            while (!cancellationToken.IsCancellationRequested)
            {
                // Read one byte at a time so no bytes of a following message are consumed.
                int bytesRead = await stream.ReadAsync(buffer, 0, 1, cancellationToken);
                // End of stream before a complete value throws, and the partial text is dropped.
                if (bytesRead == 0)
                    throw new EndOfStreamException(); 
                
                int charCount = decoder.GetChars(buffer, 0, bytesRead, chars, 0);
                builder.Append(chars, 0, charCount);

                string current = builder.ToString();
                // There is no length prefix or delimiter: the message ends at the first byte that
                // makes the text parse. The whole text is reparsed after every byte, so a
                // 1000-byte message costs 1000 parses. A bare top-level number would end after its
                // first digit.
                if (IsCompleteJson(current)) 
                    return current;
            }
            
            throw new OperationCanceledException();
        }

        /// <summary>
        /// <see cref="IMessageCodec{TMessage}"/> write stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="message"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task WriteAsync(Stream stream, string message, CancellationToken cancellationToken)
        {
            // Determine byte length in UTF8
            byte[] buffer = Encoding.UTF8.GetBytes(message);
            
            // Write bytes to stream
            await stream.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
            // No delimiter is written; the reader finds the end by parsing.
            await stream.FlushAsync(cancellationToken);
        }

        // Helper method to check if JSON is complete 
        private static bool IsCompleteJson(string text)
        {
            try
            {
                using JsonDocument _ = JsonDocument.Parse(text);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
