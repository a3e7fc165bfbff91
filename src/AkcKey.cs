/*
 * Wraps raw key bytes and encrypts or decrypts payloads laid out as the eight-byte Salted__
 * header, an eight-byte salt and AES ciphertext, with the AES key and IV derived by Md5 from the
 * key bytes plus that salt. TryCreate first recovers the key bytes from a password through
 * DecryptKey, then checks them by decrypting a validation blob with the new key. Failures come
 * back as null rather than exceptions.
 */
using System;
using System.Security.Cryptography;

namespace TalroNix.OnePassword
{
    #region AkcKey

    sealed class AkcKey  : AesKeyBase
    {
        const PaddingMode Padding = PaddingMode.PKCS7;
        static byte[] Salted__ = new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x65, 0x64, 0x5f, 0x5f };
        const int SaltedLength = 8;

        public byte[] KeyData { get; }

        public AkcKey(byte[] keyData)
        {
            this.KeyData = keyData ?? throw new ArgumentNullException(nameof(keyData));
        }

        /// <summary>
        /// Returns null on unreadable base64, on a wrong password or iteration count, or when
        /// Compare rejects the decrypted validation blob against the recovered key bytes, so
        /// callers can retry with other parameters.
        /// </summary>
        public static AkcKey TryCreate(string dataBase64, string validationBase64, string password, uint iterations)
        {
            byte[] encryptedKeyData = dataBase64.TrimU0000End().ToBytesFromBase64();
            if (encryptedKeyData is null) return null;
            var keyData = DecryptKey(encryptedKeyData, password, iterations);
            if (keyData is null) return null;
            var key = new AkcKey(keyData);
            var validationData = key.DecryptBase64(validationBase64);
            if (!keyData.Compare(validationData)) return null;
            return key;
        }

        public byte[] DecryptBase64(string base64) => Decrypt(base64.TrimU0000End().ToBytesFromBase64());

        public byte[] Decrypt(byte[] encryptedBytes)
        {
            if (encryptedBytes is null) return null;
            try
            {
                // The salt is bytes 8 to 15, after the header. Key and IV both come from KeyData
                // with that salt appended, and the ciphertext starts at offset 16, which is the
                // layout Encrypt writes.
                byte[] keyWithSalt = KeyData.Append(encryptedBytes.GetRange(SaltedLength, SaltedLength));
                var key = Cryptography.Md5(keyWithSalt);
                var iv = Cryptography.Md5(key, keyWithSalt);
                return AesDecrypt(Padding, key, iv, encryptedBytes, 16, encryptedBytes.Length - 16);
            }
            catch (Exception ex)
            {
                The.Console.Error(ex.ToString());
                return null;
            }
        }

        public byte[] Encrypt(byte[] data)
        {
            if (data is null) return null;
            // A fresh random salt on each call means the same data encrypts differently every
            // time.
            var salt = Cryptography.GenerateRandom(SaltedLength);
            byte[] keyWithSalt = KeyData.Append(salt);
            var key = Cryptography.Md5(keyWithSalt);
            var iv = Cryptography.Md5(key, keyWithSalt);
            var encryptedData = AesEncrypt(Padding, key, iv, data);
            return Salted__.Append(salt).Append(encryptedData);
        }

        public override string ToString() => KeyData.ToBase64();

        static byte[] DecryptKey(byte[] encryptedData, string password, uint iterations)
        {
            if (encryptedData == null) throw new ArgumentNullException(nameof(encryptedData));
            try
            {
                // The header must equal Salted__ before the salt is read. The Pbkdf2Hmac1 output
                // is split into a 16-byte AES key and the next 16 bytes as the IV, so it must be
                // at least 32 bytes long.
                if (encryptedData.Length < SaltedLength) return null;
                for (int ix = 0; ix < SaltedLength; ix++)
                {
                    if (encryptedData[ix] != Salted__[ix])
                    {
                        return null;
                    }
                }
                var salt = encryptedData.GetRange(SaltedLength, SaltedLength);
                var derivedKeyPlusIvBytes = The.AppHost.Pbkdf2Hmac1(password, salt, (int)iterations);
                var key = derivedKeyPlusIvBytes.GetRange(0, 16);
                var iv = derivedKeyPlusIvBytes.GetRange(16, 16);
                return AesDecrypt(Padding, key, iv, encryptedData, 16, encryptedData.Length - 16);
            }
            catch (Exception ex)
            {
                The.Console.Error(ex.ToString());
                return null;
            }
        }
    }
    #endregion
}
