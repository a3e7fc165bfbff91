/*
 * Wraps one AES key for authenticated encryption, using a single static AuthenticatedAesCng
 * instance that every object shares. Encryption returns the ciphertext with the tag appended.
 * Decryption takes the ciphertext and the tag as separate arguments, and a failed check comes back
 * as null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Security.Cryptography;

namespace TalroNix.OnePassword
{
    internal sealed class AuthenticatedAes : IAuthenticatedAes
    {
        private static AuthenticatedSymmetricAlgorithm Aes = new AuthenticatedAesCng();
        private readonly byte[] Key;

        /// <summary>
        /// The size is in bits, so a 32-byte key gives 32 * 8 = 256. The null branch would yield 0,
        /// but the constructor never stores null.
        /// </summary>
        public uint KeySize => (uint)((Key?.Length ?? 0) * sizeof(byte) * 8);

        public AuthenticatedAes(byte[] keyMaterial)
        {
            this.Key = keyMaterial ?? throw new ArgumentNullException(nameof(keyMaterial));
        }

        /// <summary>
        /// Returns null when the tag does not match instead of throwing. The result holds the whole
        /// decrypted stream, read to its end.
        /// </summary>
        public byte[] DecryptAndAuthenticate(byte[] data, byte[] nonce, byte[] authenticationTag)
        {
            // The data argument must be the ciphertext alone, so output from
            // EncryptAndAuthenticate needs its trailing tag split off and passed as
            // authenticationTag.
            using (var transform = Aes.CreateDecryptor(this.Key, nonce, null, authenticationTag))
            using (var memory = new MemoryStream(data))
            {
                try
                {
                    using (var crypto = new CryptoStream(memory, transform, CryptoStreamMode.Read))
                    {
                        using (var plain = new MemoryStream(data.Length))
                        {
                            crypto.CopyTo(plain);
                            return plain.ToArray();
                        }
                    }
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }
        }

        public byte[] EncryptAndAuthenticate(byte[] data, byte[] nonce)
        {
            using (var transform = Aes.CreateAuthenticatedEncryptor(this.Key, nonce))
            using (var memory = new MemoryStream())
            {
                using (var crypto = new CryptoStream(memory, transform, CryptoStreamMode.Write))
                {
                    crypto.Write(data, 0, data.Length);
                    // GetTag is called after FlushFinalBlock so that the tag covers the whole
                    // message. Writing the tag straight into memory places it after the ciphertext
                    // in the returned array.
                    crypto.FlushFinalBlock();

                    var tag = transform.GetTag();
                    memory.Write(tag, 0, tag.Length);
                    return memory.ToArray();
                }
            }
        }
    }
}
