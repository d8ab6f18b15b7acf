/*
 * Verifies a manifest's RSA signature against a PEM public key embedded in the assembly, hashes
 * files with SHA-256 and compares hex digests whatever their case or separators.
 */
namespace SyneRex.Updates;

using System.IO;
using System.Security.Cryptography;

internal static class UpdateSecurity
{
    internal const string PublicKeyResourceName = "SyneRex.UpdatePublicKey.pem";

    /// <summary>
    /// Trims the Base64 signature and returns false for malformed Base64, but throws if the
    /// embedded key is missing; it checks PKCS#1 v1.5 over the SHA-256 of the raw bytes.
    /// </summary>
    internal static bool VerifyManifestSignature(ReadOnlySpan<byte> manifestBytes, string signatureBase64)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }
        using var rsa = RSA.Create();
        rsa.ImportFromPem(ReadPublicKeyPem().AsSpan());
        return rsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Streams the file with a 1 MiB buffer and returns 64 uppercase hex characters.
    /// </summary>
    internal static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        return Convert.ToHexString(await sha.ComputeHashAsync(stream, cancellationToken));
    }

    /// <summary>
    /// Each side must normalize to exactly 64 hex digits, so empty or truncated digests fail; the
    /// bytes are then compared in fixed time.
    /// </summary>
    internal static bool Sha256Equals(string actual, string expected)
    {
        var a = NormalizeSha256(actual);
        var e = NormalizeSha256(expected);
        return a.Length == 64 && e.Length == 64
            && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(a), Convert.FromHexString(e));
    }

    /// <summary>
    /// Keeps only hex digits and uppercases them: "ab-12 CD" becomes "AB12CD", and null becomes
    /// empty.
    /// </summary>
    internal static string NormalizeSha256(string value)
        => new((value ?? string.Empty).Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Reads the embedded key on every call and throws InvalidOperationException if the resource is
    /// absent.
    /// </summary>
    private static string ReadPublicKeyPem()
    {
        using var stream = typeof(UpdateSecurity).Assembly.GetManifestResourceStream(PublicKeyResourceName)
            ?? throw new InvalidOperationException("Embedded update public key not found: " + PublicKeyResourceName);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
