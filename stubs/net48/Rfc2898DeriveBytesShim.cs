// net48 shim: Rfc2898DeriveBytes.Pbkdf2 (a .NET 6 static) over the net472 instance API.
// Framework code net48 can't have; Polyfill does not supply it.
using System.Security.Cryptography;

namespace Polyfills;

internal static class Rfc2898DeriveBytesShim
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations,
            HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using Rfc2898DeriveBytes derive = new(password, salt, iterations, hashAlgorithm);
            return derive.GetBytes(outputLength);
        }
    }
}
