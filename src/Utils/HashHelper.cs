using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GameLauncher.Utils
{
    public static class HashHelper
    {
        /// <summary>
        /// Lower-case hex, or "" when the file is missing or cannot be read.
        /// </summary>
        public static string CalculateFileMd5(string path)
        {
            using (HashAlgorithm algorithm = MD5.Create())
            {
                return CalculateFileHash(path, algorithm);
            }
        }

        public static string CalculateFileSha256(string path)
        {
            using (HashAlgorithm algorithm = SHA256.Create())
            {
                return CalculateFileHash(path, algorithm);
            }
        }

        /// <summary>
        /// Compares the file's MD5 with the expected value, ignoring case and surrounding spaces.
        /// An empty expected value leaves nothing to check, so only the file's existence counts.
        /// </summary>
        public static bool IsMatch(string path, string expectedMd5)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }

            string expected = (expectedMd5 ?? string.Empty).Trim();
            if (expected.Length == 0)
            {
                return true;
            }

            string actual = CalculateFileMd5(path);
            return actual.Length > 0 && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static string CalculateFileHash(string path, HashAlgorithm algorithm)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return string.Empty;
                }

                byte[] hash;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    hash = algorithm.ComputeHash(stream);
                }

                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }

                return builder.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
