// net48 shim: HMACSHA256.HashData (a .NET 6 static) over the instance API.
// Framework code net48 can't have; Polyfill does not supply it.
using System.Security.Cryptography;

namespace Polyfills;

internal static class HmacSha256Shim
{
    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using HMACSHA256 hmac = new(key);
            return hmac.ComputeHash(source);
        }
    }
}
