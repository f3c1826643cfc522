using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.Utilities.Pipe.Message
{
    /// <summary>
    /// Represents message binary codec based on <see cref="IMessageCodec{TMessage}"/>.
    /// </summary>
    /// <typeparam name="TMessage"></typeparam>
    /// <param name="serialize"></param>
    /// <param name="deserialize"></param>
    public sealed class MessageBinaryCodec<TMessage>(Func<TMessage, byte[]> serialize, Func<byte[], TMessage> deserialize): IMessageCodec<TMessage> where TMessage : struct
    {
        /// <summary>
        /// Every message on the wire is exactly this many bytes, with no length prefix, so both
        /// ends need the same struct layout. For example, a sequential struct { int; double } is 16
        /// bytes: 4 + 4 padding + 8.
        /// </summary>
        private readonly int _size = Marshal.SizeOf<TMessage>();

        /// <summary>
        /// <see cref="IMessageCodec{TMessage}"/> read stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<TMessage> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[_size];
            // Partial pipe reads are retried until _size bytes arrive. A stream that ends early
            // throws EndOfStreamException, which PipeClient logs as a server disconnect.
            await stream.ReadExactlyAsync(buffer, 0, _size, cancellationToken);

            return deserialize(buffer);
        }

        /// <summary>
        /// <see cref="IMessageCodec{TMessage}"/> write stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="message"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task WriteAsync(Stream stream, TMessage message, CancellationToken cancellationToken)
        {
            // Serialize struct into bytes
            byte[] buffer = serialize(message);
            // A buffer of the wrong length would shift every later message boundary for the
            // reader.
            if (buffer.Length != _size)
                throw new InvalidOperationException($"Serialized message size {buffer.Length} does not match expected size {_size}.");
 
            // Write bytes to stream
            await stream.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }
    
    /// <summary>
    /// Message binary serializer based on <see cref="Marshal"/>.
    /// Converts struct message into byte array and vice versa.
    /// </summary>
    /// <typeparam name="T">TMessage</typeparam>
    public static class MessageBinarySerializer<T> where T : struct
    {
        /// <summary>
        /// Converts structure into byte array.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte[] Serialize(T value)
        {
            int size = Marshal.SizeOf<T>();
            byte[] bytes = new byte[size];

            nint ptr = Marshal.AllocHGlobal(size);
            try
            {
                // false because the newly allocated memory holds no earlier structure to free.
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                // Unmanaged memory is not garbage collected, so it is released even when
                // marshaling throws.
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }

        /// <summary>
        /// Converts byte array into structure.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static T Deserialize(byte[] bytes)
        {
            int size = Marshal.SizeOf<T>();
            // Buffers from ReadAsync always match this size; the check guards other callers.
            if (bytes.Length != size)
                throw new ArgumentException($"Invalid byte array size. Expected {size}, got {bytes.Length}");
            
            nint ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, ptr, size);
                return Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
