using System;
using System.Security.Cryptography;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Decrypts the bridges' encrypted streams ("AM", "BM"): AES in CBC mode with a zero IV and
    /// PKCS7 padding. The default OEM key is withheld and stands here as zero bytes. As
    /// WaspCollection reads them, such a datagram is <c>[id, 2 bytes][2 bytes][cipher][1 byte]</c>,
    /// and the cipher holds the plain packet (what follows "AN" or "BL") and 4 more bytes.
    /// </summary>
    internal class OEMCryptoClass
    {
        private static readonly byte[] DefaultKey = new byte[16];

        /// <summary>
        /// Returns an empty array when the cipher text does not decrypt under this key.
        /// </summary>
        public byte[] Decrypt(byte[] cipher)
        {
            if (cipher.Length == 0 || cipher.Length % 16 != 0)
                return new byte[0];
            using (Aes aes = Aes.Create())
            {
                aes.Key = DefaultKey;
                try
                {
                    return aes.DecryptCbc(cipher, new byte[16], PaddingMode.PKCS7);
                }
                catch (CryptographicException)
                {
                    return new byte[0];
                }
            }
        }
    }
}
