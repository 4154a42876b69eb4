/*
 * Holds the crypto primitives used by the license store: an MD5 hex digest of text, Triple-DES
 * text encryption, and AES-CBC byte encryption. The Triple-DES key comes from the string SI_0345,
 * either hashed or raw as the caller chooses. The AES methods store a random IV in front of the
 * cipher bytes. The text methods turn any failure into SI_022C instead of throwing, while the AES
 * methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using GalsaTix;
using MD5 = GalsaTix.Services.InternalCrypto.MD5;

namespace LicenseCore
{
	[Obfuscation(Exclude = false)]
	internal sealed class LicenseCrypto
	{
		public static string ComputeMd5(string input)
		{
			byte[] hash = MD5.ComputeHash(Encoding.UTF8.GetBytes(input));
			return hash.Aggregate(Serifis.SI_022C, delegate (string hex, byte b)
			{
				return hex + string.Format(Serifis.SI_0061, b);
			});
		}

		public static string Decrypt(string cipherText, bool hashKey)
		{
			string result;
			try
			{
				if (string.IsNullOrEmpty(cipherText))
				{
					result = null;
				}
				else
				{
					byte[] array = Convert.FromBase64String(cipherText);
					byte[] key;
					// With hashKey the key is the hash of SI_0345. Without it the raw UTF-8 bytes
					// are used, and the provider accepts them only if their count is a valid
					// Triple-DES key length; otherwise setting Key throws and the catch returns
					// SI_022C.
					if (hashKey)
					{
						key = MD5.ComputeHash(Encoding.UTF8.GetBytes(Serifis.SI_0345));
					}
					else
					{
						key = Encoding.UTF8.GetBytes(Serifis.SI_0345);
					}
					TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider
					{
						Key = key,
						Mode = CipherMode.ECB,
						Padding = PaddingMode.PKCS7
					};
					byte[] bytes = tripleDESCryptoServiceProvider.CreateDecryptor().TransformFinalBlock(array, 0, array.Length);
					tripleDESCryptoServiceProvider.Clear();
					result = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
				}
			}
			catch (Exception)
			{
				// Any failure ends here: bad Base64, a wrong key or bad padding. Callers therefore
				// get SI_022C rather than an exception, while null means the input was empty.
				result = Serifis.SI_022C;
			}
			return result;
		}

		public static string Encrypt(string plainText, bool hashKey)
		{
			string result;
			try
			{
				if (string.IsNullOrEmpty(plainText))
				{
					result = null;
				}
				else
				{
					byte[] array = Encoding.UTF8.GetBytes(plainText);
					byte[] key;
					if (hashKey)
					{
						key = MD5.ComputeHash(Encoding.UTF8.GetBytes(Serifis.SI_0345));
					}
					else
					{
						key = Encoding.UTF8.GetBytes(Serifis.SI_0345);
					}
					TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider
					{
						Key = key,
						Mode = CipherMode.ECB,
						Padding = PaddingMode.PKCS7
					};
					byte[] bytes = tripleDESCryptoServiceProvider.CreateEncryptor().TransformFinalBlock(array, 0, array.Length);
					tripleDESCryptoServiceProvider.Clear();
					result = Convert.ToBase64String(bytes, 0, bytes.Length);
				}
			}
			catch (Exception)
			{
				result = Serifis.SI_022C;
			}
			return result;
		}

		public static byte[] EncryptAes(byte[] data, byte[] key)
		{
			if (data == null)
			{
				return data;
			}
			byte[] result;
			using (Aes aes = Aes.Create())
			{
				// A new IV is made for each call, so the same data and key give different output
				// each time. The IV is kept as the first bytes of the result.
				aes.GenerateIV();
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				using (ICryptoTransform cryptoTransform = aes.CreateEncryptor(key, aes.IV))
				{
					// The result is laid out as the IV followed by the cipher bytes. For 20 bytes
					// of data and a 16-byte block the result is 16 + 32 = 48 bytes, because PKCS7
					// pads 20 bytes up to 32.
					result = new List<byte>(aes.IV).Concat(Transform(data, cryptoTransform)).ToArray<byte>();
				}
			}
			return result;
		}

		public static byte[] DecryptAes(byte[] data, byte[] key)
		{
			if (data == null || data.Length == 0)
			{
				return data;
			}
			byte[] result;
			using (Aes aes = Aes.Create())
			{
				// BlockSize is given in bits, so 128 becomes an IV length of 16 bytes.
				int blockLength = aes.BlockSize / 8;
				// Input shorter than one block cannot hold the IV that EncryptAes puts in front,
				// so it is rejected before any decryption.
				if (data.Length < blockLength)
				{
					throw new Exception(Serifis.SI_0161);
				}
				byte[] rgbIV = data.Take(blockLength).ToArray<byte>();
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				using (ICryptoTransform cryptoTransform = aes.CreateDecryptor(key, rgbIV))
				{
					result = Transform(data.Skip(blockLength).ToArray<byte>(), cryptoTransform);
				}
			}
			return result;
		}

		/// <summary>
		/// Writes all bytes through the transform in a single write. FlushFinalBlock must come
		/// before the stream is read, so that the last, padded block is written out. The array is
		/// taken before the CryptoStream is disposed.
		/// </summary>
		private static byte[] Transform(byte[] data, ICryptoTransform transform)
		{
			byte[] result;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
				{
					cryptoStream.Write(data, 0, data.Length);
					cryptoStream.FlushFinalBlock();
					result = memoryStream.ToArray();
				}
			}
			return result;
		}
	}
}
