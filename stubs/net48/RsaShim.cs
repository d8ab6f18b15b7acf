// net48 shim: RSA.ImportFromPem and RSA.VerifyData over a span (.NET 5 / Core 2.1 members) on the
// net48 RSA API. Framework code net48 can't have; Polyfill does not supply it.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Polyfills;

internal static class RsaShim
{
    extension(RSA rsa)
    {
        /// <summary>Reads the first RSA key of the PEM text: PUBLIC KEY (SubjectPublicKeyInfo),
        /// RSA PUBLIC KEY, PRIVATE KEY (PKCS#8) or RSA PRIVATE KEY (PKCS#1).</summary>
        public void ImportFromPem(ReadOnlySpan<char> input) => rsa.ImportParameters(ReadPem(input.ToString()));

        public bool VerifyData(ReadOnlySpan<byte> data, byte[] signature, HashAlgorithmName hashAlgorithm,
            RSASignaturePadding padding) => rsa.VerifyData(data.ToArray(), signature, hashAlgorithm, padding);
    }

    private static RSAParameters ReadPem(string pem)
    {
        Match match = Regex.Match(pem, "-----BEGIN ([A-Z ]+)-----(.*?)-----END \\1-----", RegexOptions.Singleline);
        if (!match.Success)
            throw new ArgumentException("No PEM-encoded RSA key was found.", "input");
        byte[] der = Convert.FromBase64String(Regex.Replace(match.Groups[2].Value, "\\s", string.Empty));
        int position = 0;
        switch (match.Groups[1].Value)
        {
            case "PUBLIC KEY":
                // SEQUENCE { SEQUENCE { algorithm }, BIT STRING { unused-bits byte, RSAPublicKey } }
                Enter(der, ref position, 0x30);
                Skip(der, ref position, 0x30);
                Enter(der, ref position, 0x03);
                position++;
                goto case "RSA PUBLIC KEY";
            case "RSA PUBLIC KEY":
                Enter(der, ref position, 0x30);
                return new RSAParameters { Modulus = Integer(der, ref position), Exponent = Integer(der, ref position) };
            case "PRIVATE KEY":
                // SEQUENCE { INTEGER version, SEQUENCE { algorithm }, OCTET STRING { RSAPrivateKey } }
                Enter(der, ref position, 0x30);
                Skip(der, ref position, 0x02);
                Skip(der, ref position, 0x30);
                Enter(der, ref position, 0x04);
                goto case "RSA PRIVATE KEY";
            case "RSA PRIVATE KEY":
                Enter(der, ref position, 0x30);
                Skip(der, ref position, 0x02);
                byte[] modulus = Integer(der, ref position);
                int half = (modulus.Length + 1) / 2;
                return new RSAParameters
                {
                    Modulus = modulus,
                    Exponent = Integer(der, ref position),
                    D = Pad(Integer(der, ref position), modulus.Length),
                    P = Pad(Integer(der, ref position), half),
                    Q = Pad(Integer(der, ref position), half),
                    DP = Pad(Integer(der, ref position), half),
                    DQ = Pad(Integer(der, ref position), half),
                    InverseQ = Pad(Integer(der, ref position), half),
                };
            default:
                throw new ArgumentException("The PEM label is not an RSA key: " + match.Groups[1].Value, "input");
        }
    }

    /// <summary>Reads a DER tag and length, leaving the position at the contents.</summary>
    private static int Enter(byte[] der, ref int position, byte tag)
    {
        if (der[position++] != tag)
            throw new CryptographicException("The RSA key encoding is invalid.");
        int length = der[position++];
        if (length > 0x80)
        {
            int count = length & 0x7F;
            for (length = 0; count > 0; count--)
                length = (length << 8) | der[position++];
        }
        return length;
    }

    private static void Skip(byte[] der, ref int position, byte tag)
    {
        int length = Enter(der, ref position, tag);
        position += length;
    }

    /// <summary>An unsigned big-endian INTEGER without its sign byte.</summary>
    private static byte[] Integer(byte[] der, ref int position)
    {
        int length = Enter(der, ref position, 0x02);
        int start = position;
        position += length;
        while (length > 1 && der[start] == 0)
        {
            start++;
            length--;
        }
        byte[] value = new byte[length];
        Array.Copy(der, start, value, 0, length);
        return value;
    }

    private static byte[] Pad(byte[] value, int length)
    {
        if (value.Length >= length) return value;
        byte[] padded = new byte[length];
        Array.Copy(value, 0, padded, length - value.Length, value.Length);
        return padded;
    }
}
