/*
 * Computes a SHA-256 digest of the stream from its current position to its end, so the caller
 * positions it first; the 32 digest bytes give 64 characters.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace AionCore.Crypto
{
    static class SHA
    {
        // Lowercase hex SHA-256, as sha256sum prints it.
        public static string Hash(Stream stream)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
    }
}
