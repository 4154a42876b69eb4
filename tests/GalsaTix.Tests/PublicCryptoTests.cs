/*
 * Round-trips data through PublicCrypto's string TripleDES helpers and its byte-array AES helpers,
 * and checks how each refuses input it cannot decrypt.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace GalsaTix.Tests
{
    public class PublicCryptoTests
    {
        [Fact]
        public void TripleDesRoundTripsAndRefusesAnotherKey()
        {
            var cipher = PublicCrypto.Encrypt("Sveiki, pasauli", "raktas");

            Assert.NotEqual("Sveiki, pasauli", cipher);
            Assert.Equal("Sveiki, pasauli", PublicCrypto.Decrypt(cipher, "raktas"));
            // Decrypting with a different key fails with a CryptographicException and does not
            // return wrong text.
            Assert.Throws<CryptographicException>(() => PublicCrypto.Decrypt(cipher, "kitas raktas"));
        }

        [Fact]
        public void AesRoundTripsAndRefusesDataShorterThanABlock()
        {
            // A 32-byte key, holding the bytes 1 to 32.
            var key = Enumerable.Range(1, 32).Select(x => (byte)x).ToArray();
            var plain = Encoding.UTF8.GetBytes("duomenys");

            var encrypted = PublicCrypto.EncryptAes(plain, key);

            Assert.Equal(plain, PublicCrypto.DecryptAes(encrypted, key));
            // Fifteen bytes are one short of a 16-byte AES block, and they are refused with
            // exactly Exception.
            Assert.Throws<Exception>(() => PublicCrypto.DecryptAes(new byte[15], key));
        }
    }
}
