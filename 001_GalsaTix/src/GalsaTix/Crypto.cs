/*
 * Provides the string cryptography the license code shares: an uppercase hex digest helper, and a
 * pair of TripleDES routines that turn license text into Base64 ciphertext and back. Both routines
 * build the key from the same text and the same useHashing choice. Content written by one can
 * therefore be read by the other only when both calls pass the same flag.
 */
using GalsaTix.Services.InternalCrypto;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MD5 = GalsaTix.Services.InternalCrypto.MD5;

namespace GalsaTix
{
  [Obfuscation]
  internal class Crypto
  {
    public static string Md5(string text)
    {
      // Hashes the UTF-8 bytes and appends each byte as two uppercase hex digits, so byte 0x0A
      // becomes "0A".
      return MD5.ComputeHash(new MemoryStream(Encoding.UTF8.GetBytes(text)))
                .Aggregate("", (s, x) => s + $"{x:X2}");
    }
    public static string DecryptString(string cipherString, bool useHashing)
    {
      try
      {
        // Null or empty input returns null. Any failure below, such as bad Base64, a key length
        // TripleDES rejects or bad padding, is caught and yields an empty string, so callers can
        // get two different empty results.
        if (string.IsNullOrEmpty(cipherString))
          return null;

        var toEncryptArray = Convert.FromBase64String(cipherString);
        // With hashing, the digest bytes become the key; without it, the raw UTF-8 bytes of the
        // key text are used and their length must suit TripleDES.
        var keyArray = useHashing ? MD5.ComputeHash(Encoding.UTF8.GetBytes("LICENSE_ENCRYPTION_KEY_PLACEHOLDER")) : Encoding.UTF8.GetBytes("LICENSE_ENCRYPTION_KEY_PLACEHOLDER");

        var tdes = new TripleDESCryptoServiceProvider()
        {
          Key = keyArray,
          Mode = CipherMode.ECB,
          Padding = PaddingMode.PKCS7
        };

        var cTransform = tdes.CreateDecryptor();
        var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
        tdes.Clear();
        return Encoding.UTF8.GetString(resultArray, 0, resultArray.Length);
      }
      catch (Exception ex)
      {
      }
      return "";
    }
    public static string EncryptString(string toEncrypt, bool useHashing)
    {
      try
      {
        // Mirrors DecryptString: null or empty input gives null, and any failure gives an empty
        // string.
        if (string.IsNullOrEmpty(toEncrypt))
          return null;

        var toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);
        var keyArray = useHashing ? MD5.ComputeHash(Encoding.UTF8.GetBytes("LICENSE_ENCRYPTION_KEY_PLACEHOLDER")) : Encoding.UTF8.GetBytes("LICENSE_ENCRYPTION_KEY_PLACEHOLDER");

        var tdes = new TripleDESCryptoServiceProvider()
        {
          Key = keyArray,
          Mode = CipherMode.ECB,
          Padding = PaddingMode.PKCS7
        };

        var cTransform = tdes.CreateEncryptor();
        var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
        tdes.Clear();

        return Convert.ToBase64String(resultArray, 0, resultArray.Length);
      }
      catch (Exception ex)
      {
      }
      return "";
    }
  }
}
