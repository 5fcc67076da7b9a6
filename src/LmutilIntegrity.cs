/*
 * Accepts a file only if both its SHA-256 and SHA-512 digests match stored Base64 values; a
 * missing file fails at once.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace FlexNetWatcher
{
    internal static class LmutilIntegrity
    {
        public static bool IsValid(string filePath)
        {
            if (!File.Exists(filePath))
                return false;

            using (FileStream stream = File.OpenRead(filePath))
            using (SHA256 sha256 = SHA256.Create())
            using (SHA512 sha512 = SHA512.Create())
            {
                byte[] sha256Hash = sha256.ComputeHash(stream);
                // The first hash reads the stream to its end, so without rewinding, SHA-512 would
                // hash zero bytes.
                stream.Position = 0;
                byte[] sha512Hash = sha512.ComputeHash(stream);

                return FixedTimeEquals(sha256Hash, "MA9agon7lxZsuuY+joBgyuRgO6PcOhh4UrGk8SyA4AU=") &&
                       FixedTimeEquals(sha512Hash, "TiTWakaU3AdOi55DLaFpOTFqXDO697ylyUVyL8/PhGj1q3UHjzXrFSjcXrZfWrJXUBikKYyWeTOzSxEMX6C4iA==");
            }
        }

        /// <summary>
        /// Decodes the expected value and ORs every byte difference into diff, so the loop runs the
        /// full length wherever the first mismatch is; bad Base64 or a length difference returns
        /// false early.
        /// </summary>
        private static bool FixedTimeEquals(byte[] actual, string expected)
        {
            byte[] expectedBytes;

            try
            {
                expectedBytes = Convert.FromBase64String(expected);
            }
            catch (FormatException)
            {
                return false;
            }

            if (actual.Length != expectedBytes.Length)
                return false;

            int diff = 0;
            for (int i = 0; i < actual.Length; i++)
                diff |= actual[i] ^ expectedBytes[i];

            return diff == 0;
        }
    }
}
