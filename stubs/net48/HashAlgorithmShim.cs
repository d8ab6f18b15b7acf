// net48 shim: HashAlgorithm.ComputeHashAsync (a .NET 5 member) over TransformBlock.
// Framework code net48 can't have; Polyfill does not supply it.
using System.IO;
using System.Security.Cryptography;

namespace Polyfills;

internal static class HashAlgorithmShim
{
    extension(HashAlgorithm hash)
    {
        public async Task<byte[]> ComputeHashAsync(Stream inputStream, CancellationToken cancellationToken = default)
        {
            byte[] buffer = new byte[81920];
            int count;
            while ((count = await inputStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                hash.TransformBlock(buffer, 0, count, null, 0);
            hash.TransformFinalBlock(buffer, 0, 0);
            return hash.Hash!;
        }
    }
}
