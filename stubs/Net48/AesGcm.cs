// Stand-in for .NET's System.Security.Cryptography.AesGcm, which .NET Framework 4.8 lacks: the members EncryptionHelper
// (046) calls, handing the work on to BouncyCastle's GCM mode. Compiled into the net48 builds only.
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    public static KeySizes TagByteSizes { get; } = new KeySizes(12, 16, 1);

    private readonly byte[] key;
    private readonly int tagSizeInBytes;

    public AesGcm(ReadOnlySpan<byte> key, int tagSizeInBytes)
    {
        // No size is checked here. .NET's AesGcm throws at construction for a key that is not 16,
        // 24 or 32 bytes or for an unsupported tag size. This class fails only once Process runs.
        this.key = key.ToArray();
        this.tagSizeInBytes = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
    {
        var output = Process(true, nonce, plaintext.ToArray());
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, tagSizeInBytes).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        try
        {
            Process(false, nonce, input).CopyTo(plaintext);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex)
        {
            throw new CryptographicException(ex.Message);
        }
    }

    private byte[] Process(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce.ToArray()));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }

    public void Dispose()
    {
    }
}
