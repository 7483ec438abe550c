/*
 * Encrypts strings with AES under a key made by hashing a disk serial from MachineIdentityService
 * with SHA-256, using a fixed fallback string when the serial is empty. Encrypt emits a random
 * 16-byte IV followed by the ciphertext, and Decrypt reads the same layout back. Data therefore
 * decrypts only where the same serial, or the same fallback, yields the same key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GameLauncher.Utils
{
    /// <summary>
    /// 数据加密辅助类（使用文件自加密，无需 DPAPI）。
    /// </summary>
    public static class DataProtectionHelper
    {
        /// <summary>
        /// The 32-byte SHA-256 digest serves directly as an AES-256 key and is recomputed on every
        /// call.
        /// </summary>
        private static byte[] GetKey()
        {
            string machineId = GameLauncher.Core.MachineIdentityService.GetDiskSerial();
            if (string.IsNullOrEmpty(machineId))
            {
                machineId = "GameLauncherDefaultKey";
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(machineId));
            }
        }

        public static byte[] Encrypt(string plainText)
        {
            if (plainText == null) { return null; }
            byte[] keyBytes = GetKey();
            using (Aes aes = Aes.Create())
            {
                aes.Key = keyBytes;
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The IV is written first, unencrypted, so Decrypt can take it from the first
                    // 16 bytes.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter sw = new StreamWriter(cs, Encoding.UTF8))
                    {
                        // Disposing the writer and CryptoStream at the end of this block flushes
                        // the final padded block before ms.ToArray reads the buffer.
                        sw.Write(plainText);
                    }
                    return ms.ToArray();
                }
            }
        }

        public static string Decrypt(byte[] cipherData)
        {
            // Returns null for null input or input shorter than the IV; a wrong key or corrupted
            // data may instead throw from the stream while reading.
            if (cipherData == null || cipherData.Length < 16) { return null; }
            byte[] keyBytes = GetKey();
            using (Aes aes = Aes.Create())
            {
                aes.Key = keyBytes;
                byte[] iv = new byte[16];
                Array.Copy(cipherData, 0, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                using (MemoryStream ms = new MemoryStream(cipherData, 16, cipherData.Length - 16))
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
