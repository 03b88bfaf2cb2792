using System;
using System.Security.Cryptography;
using System.Text;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    /// <summary>
    /// AES-GCM encryption of short texts such as passwords and PINs. The result is base64 of a fresh
    /// 12-byte nonce, the cipher text and the 16-byte tag, so the same text encrypts differently each
    /// time and a changed value fails to decrypt.
    /// </summary>
    public static class AESGCM
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static string SimpleEncrypt(string secretMessage, byte[] key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(secretMessage);
            byte[] result = new byte[NonceSize + plain.Length + TagSize];
            Span<byte> nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);

            using (var aes = new AesGcm(key, TagSize))
            {
                aes.Encrypt(nonce, plain, result.AsSpan(NonceSize, plain.Length), result.AsSpan(NonceSize + plain.Length, TagSize));
            }

            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// Returns null when the text is not one that SimpleEncrypt made with this key.
        /// </summary>
        public static string SimpleDecrypt(string encryptedMessage, byte[] key)
        {
            try
            {
                byte[] data = Convert.FromBase64String(encryptedMessage);
                if (data.Length < NonceSize + TagSize)
                {
                    return null;
                }

                int length = data.Length - NonceSize - TagSize;
                byte[] plain = new byte[length];
                using (var aes = new AesGcm(key, TagSize))
                {
                    aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, length), data.AsSpan(NonceSize + length, TagSize), plain);
                }

                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return null;
            }
        }
    }
}
