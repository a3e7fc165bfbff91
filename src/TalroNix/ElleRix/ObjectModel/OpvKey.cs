/*
 * Encrypts and decrypts data with a paired AES encryption key and HMAC-SHA256 validation key,
 * using a framed format: two 8-byte header values (signature and plaintext length), a 16-byte IV,
 * whole AES blocks and a 32-byte HMAC. Keys come from PBKDF2 over a password, from a 64-byte array
 * split in half, or from SHA-512 of decrypted key material. The HMAC is always checked before
 * decryption, and any failure returns null rather than throwing.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using TalroNix.ElleRix.Framework;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static TalroNix.ElleRix.Framework.ByteArrayExtensions;
using Formatting = Newtonsoft.Json.Formatting;

#region ReSharper

// ReSharper disable ConvertToAutoProperty

#endregion

namespace TalroNix.ElleRix.ObjectModel
{
    public sealed class OpvKey : AesKeyBase, IDecrypt
    {
        /// <summary>
        /// 16-byte IV + 64-byte value + 32-byte HMAC, the layout GetItemKey reads and
        /// CreateItemKeyData writes.
        /// </summary>
        public const int EncryptedItemKeyLength = 112;

        public Jwe EncryptAsWithAppKey(string text)
        {
            // The kid is set to "ak" and the payload is the opdata01 framing of the UTF-8 text.
            var builder = new JweBuilder {kid = "ak", data = ToOpdata01(text)};

            return builder.ToJwe();
        }

        public string DecryptToString(Jwe jwe)
        {
            // Null or empty payloads yield null without attempting decryption.
            return jwe?.Data?.Length > 0 ? GetOpdata01AsString(jwe.Data) : null;
        }

        public byte[] DecryptToBytes(Jwe jwe)
        {
            return jwe?.Data?.Length > 0 ? GetOpdata01(jwe.Data) : null;
        }

        public static OpvKey CreateFromMasterPassword(string password, byte[] salt, uint iterations)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));
            if (salt == null) throw new ArgumentNullException(nameof(salt));
            if (iterations == 0)
                throw new ArgumentException("can't have 0 iterations", nameof(iterations));

            // 64 bytes are derived so CreateFromBytes can split them into a 32-byte encryption key
            // and a 32-byte validation key.
            var bytes = KeyDerivation.Pbkdf2(password, salt, KeyDerivationPrf.HMACSHA512, (int) iterations, 64);

            return CreateFromBytes(bytes);
        }

        public static OpvKey CreateFromBytes(byte[] bytes)
        {
            if (bytes == null)
                return null;

            // The first half becomes the encryption key and the second half the validation key; a
            // 64-byte input gives 32 and 32.
            var keyLength = bytes.Length / 2;
            var bp = new BytesPosition(bytes);
            var encryptionKey = bp.ReadBytes(keyLength);
            var authenticationKey = bp.ReadBytes(keyLength);

            return new OpvKey(encryptionKey, authenticationKey);
        }

        public static byte[] CreateSalt()
        {
            return Cryptography.GenerateRandom(16);
        }

        // converts (bytes) masterKey (wrapped in an opdata01) to an actual "OpvKey"
        public OpvKey GetMasterKey(byte[] bytes)
        {
            return GetPrimaryKey(bytes);
        }

        // converts (bytes) overviewKey (wrapped in an opdata01) to an actual "OpvKey"
        public OpvKey GetOverviewKey(byte[] bytes)
        {
            return GetPrimaryKey(bytes);
        }

        // converts (encrypted) itemKeyData to an actual "OpvKey"
        public OpvKey GetItemKey(byte[] bytes)
        {
            if (bytes == null)
                return null;

            var bp = new BytesPosition(bytes);
            var iv = bp.ReadBytes(16);
            var itemValue = bp.ReadBytes(64);
            var hmac = bp.ReadBytes(32);

            // The HMAC covers the IV followed by the 64-byte value, and must match before any
            // decryption.
            var checkHmac = Cryptography.HmacSha256(ValidationKey, iv, itemValue);
            var match = hmac.Compare(checkHmac);
            if (!match)
            {
                The.Logger.LogWarning("Item key decryption fails to authenticate.");
                return null;
            }

            // With no AES padding, 64 input bytes decrypt to 64 bytes, which CreateFromBytes
            // splits into two 32-byte keys.
            var computed = AesDecrypt(Padding, EncryptionKey, iv, itemValue, 0, itemValue.Length);

            return CreateFromBytes(computed);
        }

        public byte[] CreateItemKeyData()
        {
            var iv = Cryptography.GenerateRandom(16);
            var itemKey = Cryptography.GenerateRandom(64);
            var hmac = Cryptography.HmacSha256(ValidationKey, iv, itemKey);
            return iv.Append(itemKey).Append(hmac);
        }

        public JObject GetJsonFromOpdata01(byte[] bytes)
        {
            return Json.TryParse(GetOpdata01AsString(bytes));
        }

        public string GetOpdata01AsString(byte[] bytes)
        {
            return GetOpdata01(bytes).ToStringFromUtf8();
        }

        public byte[] GetOpdata01(byte[] bytes)
        {
            // Inputs under 64 bytes are rejected before parsing.
            if (bytes == null || bytes.Length < 64)
                return null;

            var bp = new BytesPosition(bytes);
            var opdata = bp.ReadUlong();
            if (opdata != Opdata01Signature)
            {
                Debug.WriteLine("signature is not 'opdata01'");
                return null;
            }

            var length = bp.ReadUlong();
            var iv = bp.ReadBytes(16);
            // At least one padding byte is always present: length 20 gives 2 blocks and 12 padding
            // bytes; length 32 gives 3 blocks and a full 16-byte pad.
            var blockCount = (int) length/16 + 1;
            var paddingLength = blockCount*16 - (int) length;
            var encryptedBytes = bp.ReadBytes(blockCount*16);
            var readHmac = bp.ReadBytes(32);

            // Rewinds to the start so the HMAC is computed over everything except the trailing
            // 32-byte tag.
            bp.Reset();
            var computedHmac = Cryptography.HmacSha256(ValidationKey, bp.ReadBytes(bytes.Length - 32));
            var match = readHmac.Compare(computedHmac);
            if (!match)
            {
                The.Logger.LogWarning("OPV decryption fails to authenticate.");
                return null;
            }

            var computed = AesDecrypt(Padding, EncryptionKey, iv, encryptedBytes, 0, encryptedBytes.Length);

            // Padding sits before the content, so the first paddingLength bytes are dropped and
            // the rest is the plaintext.
            return computed.GetRange(paddingLength, computed.Length - paddingLength);
        }

        public static byte[] CreateApplicationKeyData()
        {
            return Cryptography.GenerateRandom(64);
        }

        public byte[] ToOpdata01(string content)
        {
            return ToOpdata01(content.ToBytesFromUtf8());
        }

        public byte[] ToOpdata01(byte[] bytes)
        {
            if (bytes == null)
                return null;

            var iv = Cryptography.GenerateRandom(16);
            // Mirrors GetOpdata01: 20 bytes become 12 random padding bytes prepended to the
            // content, filling 32 bytes.
            var blockCount = bytes.Length / 16 + 1;
            var paddingLength = blockCount*16 - bytes.Length;
            var contentAndPadding = Cryptography.GenerateRandom(paddingLength).Append(bytes);
            // PaddingMode.None works because contentAndPadding is always a whole number of 16-byte
            // blocks.
            var encryptedContent = AesEncrypt(Padding, EncryptionKey, iv, contentAndPadding);

            // 16 bytes hold the two 8-byte header values ahead of the IV and ciphertext.
            var bp = new BytesPosition(16 + iv.Length + encryptedContent.Length);
            bp.WriteUlong(Opdata01Signature); // code
            bp.WriteUlong((ulong) bytes.Length); // length
            bp.Write(iv);
            bp.Write(encryptedContent);

            var computed = bp.Bytes;

            // The HMAC is computed over the header, IV and ciphertext, then appended as the last
            // 32 bytes.
            return computed.Append(Cryptography.HmacSha256(ValidationKey, computed));
        }

        public byte[] GetData()
        {
            // Returns the encryption key followed by the validation key, the same order
            // CreateFromBytes reads.
            return EncryptionKey.Append(ValidationKey);
        }

        [DebuggerStepThrough]
        public static OpvKey CreateFromSha512(byte[] bytes)
        {
            return bytes == null ? null : CreateFromBytes(Cryptography.Sha512(bytes));
        }

        private OpvKey(byte[] encryptionKey, byte[] authenticationKey)
        {
            if (encryptionKey == null) throw new ArgumentNullException(nameof(encryptionKey));
            if (authenticationKey == null) throw new ArgumentNullException(nameof(authenticationKey));

            EncryptionKey = encryptionKey;
            ValidationKey = authenticationKey;
        }

        [DebuggerStepThrough]
        private OpvKey GetPrimaryKey(byte[] bytes)
        {
            // The decrypted opdata01 content is hashed with SHA-512 and the 64-byte digest is
            // split into the new key pair; a failed decryption yields null.
            return bytes == null ? null : CreateFromSha512(GetOpdata01(bytes));
        }

        #region Implementation details

        private readonly byte[] EncryptionKey;
        public readonly byte[] ValidationKey;

        private const PaddingMode Padding = PaddingMode.None;
        /// <summary>
        /// Compared against the first 8 bytes of an opdata01 buffer and written there by
        /// ToOpdata01.
        /// </summary>
        private const ulong Opdata01Signature = 0x31306174_6164706F;

        #endregion //Implementation details
    }
}
