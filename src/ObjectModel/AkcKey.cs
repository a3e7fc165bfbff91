/*
 * Holds a decrypted AKC key and the salted AES-CBC scheme built on it. TryCreate decodes the
 * stored key blob and decrypts it with a key and IV derived by PBKDF2-HMAC-SHA1 from the password
 * and the blob's salt. It then checks the result by decrypting the validation blob with the new
 * key. Encrypt and Decrypt use an 8-byte header, an 8-byte salt and then the ciphertext, with the
 * AES key and IV derived through Cryptography.Md5 from the key data and that salt.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Microsoft.Extensions.Logging;
using TalroNix.OnePassword.Framework;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class AkcKey : AesKeyBase
    {
        private const PaddingMode Padding = PaddingMode.PKCS7;

        private const int SaltedLength = 8;

        public byte[] KeyData { get; }

        public AkcKey(byte[] keyData)
        {
            KeyData = keyData ?? throw new ArgumentNullException(nameof(keyData));
        }

        public static AkcKey TryCreate(string dataBase64, string validationBase64, string password, uint iterations)
        {
            byte[] data = dataBase64.TrimU0000End().ToBytesFromBase64();

            // If decoding yields null, TryCreate returns null.
            if (data == null)
            {
                return null;
            }

            byte[] keyData = DecryptKey(data, password, iterations);

            if (keyData == null)
            {
                return null;
            }

            var key = new AkcKey(keyData);

            // Validate if key is valid.
            byte[] validation = key.Decrypt(validationBase64);

            // The validation blob must decrypt to exactly the key data. Otherwise the password or
            // iteration count is taken to be wrong and null is returned, so callers can retry with
            // other settings.
            if (!keyData.Compare(validation))
            {
                return null;
            }

            return key;
        }

        public byte[] Decrypt(string base64)
        {
            return Decrypt(base64.TrimU0000End().ToBytesFromBase64());
        }

        public byte[] Decrypt(byte[] encryptedBytes)
        {
            if (encryptedBytes == null)
            {
                return null;
            }

            try
            {
                // Bytes 8 to 15 are the salt that follows the 8-byte header. The key comes from
                // key data plus salt, and the IV from a second Md5 call over that key and the same
                // bytes, which mirrors Encrypt.
                byte[] tmp = KeyData.Append(encryptedBytes.GetRange(SaltedLength, SaltedLength));
                byte[] key = Cryptography.Md5(tmp, null);
                byte[] iv = Cryptography.Md5(key, tmp);

                // The 16-byte header-plus-salt prefix is skipped.
                return AesDecrypt(Padding, key, iv, encryptedBytes, 16, encryptedBytes.Length - 16);
            }
            catch (Exception ex)
            {
                The.Logger.LogError(ex, MethodBase.GetCurrentMethod().FormatName());

                return null;
            }
        }

        public string DecryptToString(string base64)
        {
            return Decrypt(base64).ToStringFromUtf8();
        }

        public byte[] Encrypt(string data)
        {
            return Encrypt(data.ToBytesFromUtf8());
        }

        public byte[] Encrypt(byte[] data)
        {
            if (data == null)
            {
                return null;
            }

            // A new random salt on each call means equal inputs encrypt to different outputs.
            byte[] salt = Cryptography.GenerateRandom(SaltedLength);
            byte[] tmp = KeyData.Append(salt);
            byte[] key = Cryptography.Md5(tmp, null);
            byte[] iv = Cryptography.Md5(key, tmp);

            byte[] encryptedBytes = AesEncrypt(Padding, key, iv, data);

            // The output is the 8-byte Salted__ header, then the 8-byte salt, then the ciphertext,
            // which is the layout Decrypt and DecryptKey read back.
            return Salted__.Append(salt, encryptedBytes);
        }

        public override string ToString() => KeyData.ToBase64();

        private static byte[] Salted__ = { 0x53, 0x61, 0x6C, 0x74, 0x65, 0x64, 0x5F, 0x5F };

        private static byte[] DecryptKey(byte[] encryptedData, string password, uint iterations)
        {
            if (encryptedData == null)
            {
                throw new ArgumentNullException(nameof(encryptedData));
            }

            try
            {
                if (encryptedData.Length < 8)
                {
                    return null;
                }

                for (int i = 0; i < SaltedLength; i++)
                {
                    // The blob must start with the same 8 header bytes that Encrypt writes; any
                    // other prefix returns null.
                    if (encryptedData[i] != Salted__[i])
                    {
                        return null;
                    }
                }

                byte[] salt = encryptedData.GetRange(SaltedLength, SaltedLength);
                // The 32 derived bytes are split into a 16-byte AES key and a 16-byte IV, so the
                // stored key is decrypted with AES-128.
                byte[] key = KeyDerivation.Pbkdf2(password, salt, KeyDerivationPrf.HMACSHA1, (int)iterations, 32);
                byte[] derivedKey = key.GetRange(0, 16);
                byte[] derivedIv = key.GetRange(16, 16);

                return AesDecrypt(Padding, derivedKey, derivedIv, encryptedData, 16, encryptedData.Length - 16);
            }
            catch (Exception ex)
            {
                The.Logger.LogError(ex, MethodBase.GetCurrentMethod().FormatName());

                return null;
            }
        }
    }
}
