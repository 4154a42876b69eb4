/*
 * Wraps symmetric encryption for callers. Encrypt and Decrypt run Triple-DES over UTF-8 text, use
 * a key derived from a hash of the key string, and return or accept Base64. EncryptAes and
 * DecryptAes hand byte arrays to LicenseCrypto after making the same null checks it makes. Null or
 * empty input gives null from the text methods and the input itself from the byte methods, so
 * callers must test the result before using it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using GalsaTix.Services.InternalCrypto;
using LicenseCore;
using MD5 = GalsaTix.Services.InternalCrypto.MD5;

namespace GalsaTix
{
    /// <summary>
    /// Cryptographic operations using the Triple-DES and AES algorithms.
    /// </summary>
    public sealed class PublicCrypto
    {
        [Obfuscation(Exclude = false)]
        static string ComputeMd5Hash(string plainString)
        {
            // Each hash byte is formatted with SI_0061 and appended in order, so the string grows
            // byte by byte from the seed SI_022C.
            byte[] hash = MD5.ComputeHash(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(plainString)));
            return hash.Aggregate(Serifis.SI_022C, (hex, b) => hex + string.Format(Serifis.SI_0061, b));
        }

        [Obfuscation(Exclude = false)]
        static string Decrypt3Des(string cipherString, string key)
        {
            string result;

            if (string.IsNullOrEmpty(cipherString))
                result = null;
            else
            {
                byte[] cipherData = Convert.FromBase64String(cipherString);
                // The key string is hashed first, so the length of its text does not decide the
                // key size; NormalizeKey then fits the hash bytes to des.Key.Length.
                byte[] keyBytes = MD5.ComputeHash(Encoding.UTF8.GetBytes(key));
                using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
                {
                    des.Key = NormalizeKey(keyBytes, des.Key.Length);
                    // Encrypt3Des and Decrypt3Des must use the same key derivation, mode and
                    // padding; otherwise decrypting a string made here fails or gives different
                    // text.
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.PKCS7;
                    // With PKCS7 padding, a wrong key or damaged data can make TransformFinalBlock
                    // throw, and nothing here catches the exception.
                    byte[] plainData = des.CreateDecryptor().TransformFinalBlock(cipherData, 0, cipherData.Length);
                    des.Clear();
                    result = Encoding.UTF8.GetString(plainData, 0, plainData.Length);
                }
            }

            return result;
        }

        [Obfuscation(Exclude = false)]
        static string Encrypt3Des(string plain, string key)
        {
            string result;

            if (string.IsNullOrEmpty(plain))
                result = null;
            else
            {
                byte[] plainData = Encoding.UTF8.GetBytes(plain);
                byte[] keyBytes = MD5.ComputeHash(Encoding.UTF8.GetBytes(key));
                using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
                {
                    des.Key = NormalizeKey(keyBytes, des.Key.Length);
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.PKCS7;
                    byte[] cipherData = des.CreateEncryptor().TransformFinalBlock(plainData, 0, plainData.Length);
                    des.Clear();
                    // The output is Base64 so it can be stored as text and passed back to
                    // Decrypt3Des, which starts with Convert.FromBase64String.
                    result = Convert.ToBase64String(cipherData, 0, cipherData.Length);
                }
            }

            return result;
        }

        /// <summary>
        /// Decypt a string using the Triple-DES algorithm. 
        /// </summary>
        public static string Decrypt(string cipherString, string key)
        {
            return Decrypt3Des(cipherString, key);
        }

        /// <summary>
        /// Encypt a string using the Triple-DES algorithm. 
        /// </summary>
        public static string Encrypt(string cipherString, string key)
        {
            return Encrypt3Des(cipherString, key);
        }

        /// <summary>
        /// Encypt a byte[] using the AES algorithm. The key must be 128-bit or 192-bit or 256-bit.
        /// </summary>
        public static byte[] EncryptAes(byte[] plain, byte[] key)
        {
            // Only null passes straight through. An empty array still goes to LicenseCrypto, which
            // returns the IV followed by one block of padding.
            if (plain == null)
                return plain;

            return LicenseCrypto.EncryptAes(plain, key);
        }

        /// <summary>
        /// Decypt a byte[] using the AES algorithm. The key must be 128-bit or 192-bit or 256-bit.
        /// </summary>
        public static byte[] DecryptAes(byte[] encrypted, byte[] key)
        {
            if (encrypted == null || encrypted.Length == 0)
                return encrypted;

            return LicenseCrypto.DecryptAes(encrypted, key);
        }

        /// <summary>
        /// Repeats the key until it has at least keySize bytes, then cuts off the surplus. Example:
        /// a 16-byte key with keySize 24 grows to 32 bytes after one AddRange; the first 24 are
        /// kept, so bytes 17 to 24 repeat bytes 1 to 8. A key that already has exactly keySize
        /// bytes comes back as the same array.
        /// </summary>
        static byte[] NormalizeKey(byte[] key, int keySize)
        {
            List<byte> newKey = key.ToList();

            while (newKey.Count < keySize)
            {
                newKey.AddRange(key);
            }

            if (newKey.Count > keySize)
                return newKey.Take(keySize).ToArray();

            return key;
        }
    }
}
