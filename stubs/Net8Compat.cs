// Stand-in for the .NET 5-8 members that the launcher calls and that neither .NET Framework 4.8
// nor the Polyfill package provides. Only the members the code calls are here; static ones are
// C# 14 extension members so the callers' own lines compile unchanged.
using System.Formats.Asn1;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace System
{
    /// <summary>Only the parse the publisher uses to check that a release number is a real day.</summary>
    internal readonly struct DateOnly
    {
        public static bool TryParseExact(string s, string format, IFormatProvider provider, DateTimeStyles style, out DateOnly result)
        {
            result = default;
            return DateTime.TryParseExact(s, format, provider, style, out _);
        }
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { SystemAware }
}

internal static class Net8Compat
{
    private const string RsaOid = "1.2.840.113549.1.1.1";

    extension(RSA rsa)
    {
        /// <summary>Reads an SPKI "PUBLIC KEY" or a PKCS#8 "PRIVATE KEY" PEM block.</summary>
        public void ImportFromPem(ReadOnlySpan<char> input)
        {
            string text = input.ToString();
            string label = text.Contains("-----BEGIN PRIVATE KEY-----") ? "PRIVATE KEY" : text.Contains("-----BEGIN PUBLIC KEY-----") ? "PUBLIC KEY" : throw new ArgumentException("No supported PEM key was found.");
            int start = text.IndexOf("-----BEGIN " + label + "-----", StringComparison.Ordinal) + label.Length + 16;
            int end = text.IndexOf("-----END " + label + "-----", start, StringComparison.Ordinal);
            if (end < 0) throw new ArgumentException("The PEM key is incomplete.");
            var outer = new AsnReader(Convert.FromBase64String(text.Substring(start, end - start)), AsnEncodingRules.DER).ReadSequence();
            if (label == "PRIVATE KEY") outer.ReadInteger();
            var algorithm = outer.ReadSequence();
            if (algorithm.ReadObjectIdentifier() != RsaOid) throw new CryptographicException("The PEM key is not an RSA key.");
            var key = new AsnReader(label == "PRIVATE KEY" ? outer.ReadOctetString() : outer.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
            if (label == "PRIVATE KEY") key.ReadInteger();
            byte[] modulus = Unsigned(key, 0);
            byte[] exponent = Unsigned(key, 0);
            if (label == "PUBLIC KEY") { rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent }); return; }
            int half = (modulus.Length + 1) / 2;
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent, D = Unsigned(key, modulus.Length), P = Unsigned(key, half), Q = Unsigned(key, half), DP = Unsigned(key, half), DQ = Unsigned(key, half), InverseQ = Unsigned(key, half) });
        }

        public string ExportSubjectPublicKeyInfoPem()
        {
            var parameters = rsa.ExportParameters(false);
            var key = new AsnWriter(AsnEncodingRules.DER);
            using (key.PushSequence()) { key.WriteIntegerUnsigned(parameters.Modulus); key.WriteIntegerUnsigned(parameters.Exponent); }
            var info = new AsnWriter(AsnEncodingRules.DER);
            using (info.PushSequence()) { Algorithm(info); info.WriteBitString(key.Encode()); }
            return Pem("PUBLIC KEY", info.Encode());
        }

        public string ExportPkcs8PrivateKeyPem()
        {
            var parameters = rsa.ExportParameters(true);
            var key = new AsnWriter(AsnEncodingRules.DER);
            using (key.PushSequence())
            {
                key.WriteInteger(0);
                foreach (var value in new[] { parameters.Modulus, parameters.Exponent, parameters.D, parameters.P, parameters.Q, parameters.DP, parameters.DQ, parameters.InverseQ }) key.WriteIntegerUnsigned(Trimmed(value));
            }
            var info = new AsnWriter(AsnEncodingRules.DER);
            using (info.PushSequence()) { info.WriteInteger(0); Algorithm(info); info.WriteOctetString(key.Encode()); }
            return Pem("PRIVATE KEY", info.Encode());
        }
    }

    /// <summary>Reads an INTEGER as unsigned big-endian bytes, left-padded to the given length.</summary>
    private static byte[] Unsigned(AsnReader reader, int length)
    {
        var value = reader.ReadIntegerBytes().Span;
        while (value.Length > 1 && value[0] == 0) value = value.Slice(1);
        var result = new byte[Math.Max(length, value.Length)];
        value.CopyTo(result.AsSpan(result.Length - value.Length));
        return result;
    }

    /// <summary>An unsigned big-endian value without its leading zero bytes, keeping at least one byte.</summary>
    private static ReadOnlySpan<byte> Trimmed(byte[] value)
    {
        var span = value.AsSpan();
        while (span.Length > 1 && span[0] == 0) span = span.Slice(1);
        return span;
    }

    private static void Algorithm(AsnWriter writer)
    {
        using (writer.PushSequence()) { writer.WriteObjectIdentifier(RsaOid); writer.WriteNull(); }
    }

    private static string Pem(string label, byte[] der)
    {
        string base64 = Convert.ToBase64String(der);
        var lines = Enumerable.Range(0, (base64.Length + 63) / 64).Select(i => base64.Substring(i * 64, Math.Min(64, base64.Length - i * 64)));
        return $"-----BEGIN {label}-----\n{string.Join("\n", lines)}\n-----END {label}-----";
    }

    extension(Path)
    {
        public static string GetFullPath(string path, string basePath) => Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(basePath, path));

        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) || path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
    }

    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }

    extension(Convert)
    {
        public static string ToBase64String(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes.ToArray());
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int symlink(string target, string path);

    extension(Directory)
    {
        public static FileSystemInfo CreateSymbolicLink(string path, string pathToTarget)
        {
            if (symlink(pathToTarget, path) != 0) throw new IOException($"Could not create the link {path} (errno {Marshal.GetLastWin32Error()}).");
            return new DirectoryInfo(path);
        }
    }

    extension(System.Windows.Forms.Application)
    {
        /// <summary>Mono has no per-monitor DPI modes; nothing changes.</summary>
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
    }

    extension(System.Windows.Forms.FolderBrowserDialog dialog)
    {
        /// <summary>Mono's folder dialog has no such option; nothing changes.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(System.Net.DecompressionMethods)
    {
        /// <summary>Mono cannot decode Brotli, so this adds no method: gzip stays the only one.</summary>
        public static System.Net.DecompressionMethods Brotli => System.Net.DecompressionMethods.None;
    }
}
