/*
 * Hashes passwords with PBKDF2-HMAC-SHA256 and checks a password against a stored credential. Hash
 * draws a fresh 16-byte random salt and derives a 32-byte hash. Verify derives again with the
 * credential's own salt and iteration count, so credentials made with another iteration count
 * still verify.
 */
using System;
using System.Security.Cryptography;

namespace Dalbezo.Accounts;

internal sealed record PasswordCredential(
    string Algorithm,
    int Iterations,
    byte[] Salt,
    byte[] Hash);

internal static class PasswordHasher
{
    internal const string Algorithm = "PBKDF2-HMAC-SHA256";
    internal const int Iterations = 600_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    internal static PasswordCredential Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            HashBytes);

        return new PasswordCredential(Algorithm, Iterations, salt, hash);
    }

    internal static bool Verify(string password, PasswordCredential credential)
    {
        // Credentials with another algorithm label, fewer than 10,000 iterations, a salt under 16
        // bytes or a hash that is not exactly 32 bytes fail before any derivation.
        if (!string.Equals(credential.Algorithm, Algorithm, StringComparison.Ordinal)
            || credential.Iterations < 10_000
            || credential.Salt.Length < SaltBytes
            || credential.Hash.Length != HashBytes)
        {
            return false;
        }

        var computedHash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            credential.Salt,
            credential.Iterations,
            HashAlgorithmName.SHA256,
            credential.Hash.Length);

        try
        {
            // The comparison time does not depend on where the bytes differ, and the finally block
            // clears the derived hash once the result is known.
            return CryptographicOperations.FixedTimeEquals(computedHash, credential.Hash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(computedHash);
        }
    }
}
