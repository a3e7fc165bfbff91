/*
 * Wraps JSON messages in an AES-CBC envelope authenticated by a truncated HMAC-SHA256, and unwraps
 * incoming envelopes of the same form. Encrypt serializes the payload compactly, encrypts it under
 * a fresh IV, and computes the HMAC over the base64url text of IV, ciphertext and adata joined in
 * that order. Decrypt checks the algorithm name, recomputes that HMAC from the received strings,
 * and decrypts and parses only when it matches, returning null on each rejection. Both keys come
 * from the constructor and are reused for every message.
 */
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace TalroNix.OnePassword.Browsers
{
    public class SmaBrowserApiEncryption : IBrowserApiEncryption
    {
        public const string AuthSmaHmac256 = "auth-sma-hmac256";
        public const string AeadCbcHmac256 = "aead-cbchmac-256";

        private readonly ILogger Logger;

        private readonly byte[] EncryptionKey;
        private readonly byte[] ValidationKey;

        public string AuthenticationMethod
        {
            get => AuthSmaHmac256;
        }

        public string EncryptionAlgorithm
        {
            get => AeadCbcHmac256;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        public SmaBrowserApiEncryption(byte[] encryptionKey, byte[] validationKey, string connectionName)
        {
            // The connection name is part of the logger category, so warnings from different
            // connections can be told apart.
            Logger = The.LoggerFactory.CreateLogger($"{nameof(SmaBrowserApiEncryption)} {connectionName}");

            EncryptionKey = encryptionKey ?? throw new ArgumentNullException(nameof(encryptionKey));
            ValidationKey = validationKey ?? throw new ArgumentNullException(nameof(validationKey));
        }
#pragma warning restore CS0618 // Type or member is obsolete

        public JObject Encrypt(JObject payload)
        {
            using (var aes = Aes.Create())
            {
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;

                // A new random IV per call; 16 bytes matches the AES block size that CBC requires.
                var iv = Cryptography.GenerateRandom(16);

                using (var encryptor = aes.CreateEncryptor(EncryptionKey, iv))
                {
                    var data = payload.ToString(Formatting.None).ToBytesFromUtf8();

                    var encryptedData = encryptor.TransformFinalBlock(data, 0, data.Length);

                    // Always empty here, but it is still appended to the authenticated text and
                    // sent, so the receiver's concatenation lines up.
                    var adata = "";

                    var ivEncoded = iv.ToBase64UrlEncoded();
                    var dataEncoded = encryptedData.ToBase64UrlEncoded();
                    // The MAC covers the encoded strings, not the raw bytes, so a verifier must
                    // join the exact same text in the same order.
                    var dataToAuth = (ivEncoded + dataEncoded + adata).ToBytesFromUtf8();

                    // Only the first 12 of the 32 HMAC bytes are kept; 12 bytes encode to exactly
                    // 16 base64url characters.
                    var hmac = Cryptography.HmacSha256(ValidationKey, dataToAuth).Take(12).ToArray();

                    return new JObject
                    {
                        ["alg"] = AeadCbcHmac256,
                        ["iv"] = ivEncoded,
                        ["data"] = dataEncoded,
                        ["adata"] = adata,
                        ["hmac"] = hmac.ToBase64UrlEncoded(),
                    };
                }
            }
        }

        public JObject Decrypt(JObject payload)
        {
            // A missing or different algorithm name rejects the message before any field is
            // decoded.
            var alg = payload.GetString("alg");
            if (alg != AeadCbcHmac256)
			{
                Logger.LogWarning(EventIds.BadAlg, $"bad alg");

                return null;
			}

            var ivString = payload.GetString("iv");
            var iv = ivString.ToBytesFromBase64UrlEncoded();

            var dataParameter = payload.GetString("data");
            var data = dataParameter.ToBytesFromBase64UrlEncoded();

            var adata = payload.GetString("adata");
            var hmac = payload.GetString("hmac").ToBytesFromBase64UrlEncoded();

            using (Aes aes = Aes.Create())
            {
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;

                using (var decryptor = aes.CreateDecryptor(EncryptionKey, iv))
                {
                    // Built from the strings exactly as received rather than re-encoded bytes, so
                    // it reproduces what Encrypt authenticated.
                    var dataToAuth = (ivString + dataParameter + adata).ToBytesFromUtf8();

                    var generatedHmac = Cryptography.HmacSha256(ValidationKey, dataToAuth).Take(12).ToArray();

                    // The MAC is checked before decryption, so a mismatched message returns null
                    // without its ciphertext ever being decrypted.
                    if (!generatedHmac.Compare(hmac))
                    {
                        Logger.LogWarning(EventIds.BadHmac, $"-> bad hmac");

                        return null;
                    }

                    var decryptedData = decryptor.TransformFinalBlock(data, 0, data.Length);

                    // A null parse result is logged and returned as null, the same outcome as the
                    // other rejections.
                    payload = decryptedData.TryParse();
                    if (payload == null)
                    {
                        Logger.LogWarning(EventIds.NoPayload, $"-> no payload decrypted");

                        return null;
                    }

                    return payload;
                }
            }
        }

        public void SaveState(JObject state)
        {
            // Keys are stored as standard base64 rather than base64url, so any code restoring them
            // must decode accordingly.
            state["encryptionKey"] = EncryptionKey.ToBase64();
            state["validationKey"] = ValidationKey.ToBase64();
        }

        static class EventIds
        {
            public const int
                Unknown = 0,
                NoPayload = 1,
                BadHmac = 2,
                BadAlg = 3;
        }
    }
}
