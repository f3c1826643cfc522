// Stand-ins for .NET members that .NET Framework 4.8 lacks and the Polyfill package does not cover, as extension members
// with the names the project's files call; each hands on to what net48 (or System.Formats.Asn1) has. net48 builds only.
using System.Formats.Asn1;
using System.IO.Pipes;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

internal static class Net48Extensions
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            Path.IsPathRooted(path) && (path.StartsWith("/") || path.StartsWith(@"\\") || (path.Length > 2 && path[1] == ':' && (path[2] == '\\' || path[2] == '/')));
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(CngProvider)
    {
        public static CngProvider MicrosoftPlatformCryptoProvider => new("Microsoft Platform Crypto Provider");
    }

    extension(PipeOptions)
    {
        // .NET Core's option that limits a pipe to the current user; net48 restricts pipes with a PipeSecurity instead.
        public static PipeOptions CurrentUserOnly => PipeOptions.None;
    }

    extension(Marshal)
    {
        public static string? PtrToStringUTF8(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero)
                return null;
            var length = 0;
            while (Marshal.ReadByte(pointer, length) != 0)
                length++;
            var bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }

    extension(Environment)
    {
        public static string? ProcessPath => System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(RSA rsa)
    {
        public byte[] Encrypt(ReadOnlySpan<byte> data, RSAEncryptionPadding padding) => rsa.Encrypt(data.ToArray(), padding);

        public byte[] Decrypt(ReadOnlySpan<byte> data, RSAEncryptionPadding padding) => rsa.Decrypt(data.ToArray(), padding);

        // PKCS#1 RSAPublicKey: SEQUENCE { modulus INTEGER, publicExponent INTEGER }
        public byte[] ExportRSAPublicKey()
        {
            var parameters = rsa.ExportParameters(false);
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                writer.WriteInteger(new BigInteger(parameters.Modulus.Reverse().Concat(new byte[] { 0 }).ToArray()));
                writer.WriteInteger(new BigInteger(parameters.Exponent.Reverse().Concat(new byte[] { 0 }).ToArray()));
            }
            return writer.Encode();
        }

        public void ImportRSAPublicKey(ReadOnlySpan<byte> source, out int bytesRead)
        {
            AsnDecoder.ReadEncodedValue(source, AsnEncodingRules.DER, out _, out _, out bytesRead);
            var sequence = new AsnReader(source.Slice(0, bytesRead).ToArray(), AsnEncodingRules.DER).ReadSequence();
            var modulus = sequence.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray();
            var exponent = sequence.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
        }
    }
}
