using System.Security.Cryptography;
using System.Text;

namespace LandeLor.Helpers
{
    /// <summary>Tokens of public links: only the SHA-256 of the raw token is stored and looked up.</summary>
    public static class PublicToken
    {
        /// <summary>A random token of the given number of bytes, URL-safe base64 without padding.</summary>
        public static string GenerateRawToken(int bytes = 32) =>
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static string Sha256Hex(string value) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
