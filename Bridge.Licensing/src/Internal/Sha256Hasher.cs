/*
 * Hashes the text with SHA-256 after appending a salt from the resource strings, and returns the
 * digest as Base64. A 32-byte digest always gives 44 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Bridge.Licensing.Internal
{
    internal static class Sha256Hasher
    {
        public static string HashToBase64(string text)
        {
            using (HashAlgorithm algorithm = CreateAlgorithm())
            {
                // The text is encoded as UTF-8 with the salt appended, so the same text always
                // gives the same hash.
                byte[] input = Encoding.UTF8.GetBytes(text + ResourceStrings.HashSalt());
                byte[] hash = algorithm.ComputeHash(input);
                string result = Convert.ToBase64String(hash);

                return result;
            }
        }

        private static HashAlgorithm CreateAlgorithm()
        {
            return SHA256.Create();
        }
    }
}
