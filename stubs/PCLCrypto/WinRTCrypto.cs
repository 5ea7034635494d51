// Stand-in for PCLCrypto (not served): only the members 1.37's App calls, doing real AES-ECB
// with no padding through System.Security.Cryptography.
using System.Security.Cryptography;
using System.Text;

namespace PCLCrypto
{
    public enum SymmetricAlgorithm
    {
        AesEcb
    }

    public interface ICryptographicKey
    {
        byte[] KeyMaterial { get; }
    }

    public interface ISymmetricKeyAlgorithmProvider
    {
        ICryptographicKey CreateSymmetricKey(byte[] keyMaterial);
    }

    class AesEcbKey : ICryptographicKey
    {
        public byte[] KeyMaterial { get; set; }
    }

    class AesEcbProvider : ISymmetricKeyAlgorithmProvider
    {
        public ICryptographicKey CreateSymmetricKey(byte[] keyMaterial)
        {
            return new AesEcbKey { KeyMaterial = keyMaterial };
        }
    }

    public static class WinRTCrypto
    {
        public static class CryptographicBuffer
        {
            public static byte[] CreateFromByteArray(byte[] value)
            {
                return (byte[])value.Clone();
            }
            public static byte[] ConvertStringToBinary(string value, Encoding encoding)
            {
                return encoding.GetBytes(value);
            }
            public static string ConvertBinaryToString(Encoding encoding, byte[] buffer)
            {
                return encoding.GetString(buffer);
            }
            public static void CopyToByteArray(byte[] buffer, out byte[] value)
            {
                value = (byte[])buffer.Clone();
            }
        }

        public static class SymmetricKeyAlgorithmProvider
        {
            /// <summary>
            /// The algorithm argument is ignored, and an AES-ECB provider is always returned.
            /// </summary>
            public static ISymmetricKeyAlgorithmProvider OpenAlgorithm(SymmetricAlgorithm algorithm)
            {
                return new AesEcbProvider();
            }
        }

        public static class CryptographicEngine
        {
            public static byte[] Encrypt(ICryptographicKey key, byte[] data, byte[] iv)
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key.KeyMaterial;
                    return aes.EncryptEcb(data, PaddingMode.None);
                }
            }
            public static byte[] Decrypt(ICryptographicKey key, byte[] data, byte[] iv)
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key.KeyMaterial;
                    return aes.DecryptEcb(data, PaddingMode.None);
                }
            }
        }
    }
}
