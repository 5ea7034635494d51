/*
 * Checks that App.Encrypt returns hex text which, read as AES-ECB ciphertext under the shared key,
 * gives back the value padded with zero bytes to two 16-byte blocks.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Forms.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void EncryptedFieldDecryptsWithPlainAesEcb()
        {
            string szHex = LocationClock.App.Encrypt("WAND-0042");

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes("REPLACE_WITH_32_CHAR_SHARED_KEY_");
                // PaddingMode.None keeps the trailing zero bytes, so the length is 32 rather than
                // the value's 9, and they are trimmed only for the text comparison.
                byte[] plain = aes.DecryptEcb(Convert.FromHexString(szHex), PaddingMode.None);
                Assert.Equal(32, plain.Length);
                Assert.Equal("WAND-0042", Encoding.ASCII.GetString(plain).TrimEnd('\0'));
            }
        }
    }
}
