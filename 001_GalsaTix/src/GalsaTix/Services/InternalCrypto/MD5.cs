using System.IO;

namespace GalsaTix.Services.InternalCrypto
{
    /// <summary>
    /// MD5 hashes for the crypto helpers, computed by the framework's MD5.
    /// </summary>
    internal static class MD5
    {
        internal static byte[] ComputeHash(byte[] buffer)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return md5.ComputeHash(buffer);
        }

        internal static byte[] ComputeHash(Stream inputStream)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return md5.ComputeHash(inputStream);
        }
    }
}
