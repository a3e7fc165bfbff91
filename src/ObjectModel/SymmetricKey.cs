/*
 * Holds a 256-bit AES-GCM key and wraps what it encrypts into JWE-style JSON, alongside a part
 * that edits an item's tags as one delimited string. A key comes from JWK-style JSON (FromJson),
 * from a password run through PBKDF2-HMAC-SHA256 (Create), or from raw bytes. The password path
 * also records the derivation settings, which Encrypt copies into its JWE. Decryption checks the
 * JWE header against this key, splits off the trailing 16-byte tag and hands the rest to the
 * authenticated-AES object built in the constructor.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using TalroNix.OnePassword.Credentials;
using TalroNix.OnePassword.Framework;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    /// <summary>
    /// Keeps the tags array of an item's overview JSON in step with one editable string: the Text
    /// setter writes both, and RefreshFromJson rebuilds the string from the JSON.
    /// </summary>
    public class TagsPart : Part, IHaveValueForClipboard
    {
        private readonly JObject OverviewJson;

        private string _DisplayValue;

        private string ListSeparator => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;

        public string Text
        {
            get => _DisplayValue;
            set
            {
                _DisplayValue = value;
                if (value != null)
                {
                    var sep = ListSeparator;
                    // Splits on the culture's list separator when the text contains it, otherwise
                    // on spaces. With separator "," the text "a, b,,c" gives "a", " b", "", "c",
                    // and the filter and trim then store ["a","b","c"].
                    var a = value.Contains(sep) ? value.Split(new[] { sep }, StringSplitOptions.None) : value.Split(new[] { ' ' }, StringSplitOptions.None);
                    OverviewJson["tags"] = new JArray(a.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()));
                }
                else
                {
                    OverviewJson.Remove("tags");
                }

                OnPropertyChanged(_TextChangedEventArgs);
            }
        }

        private static readonly System.ComponentModel.PropertyChangedEventArgs _TextChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs(nameof(Text));
        private static readonly System.ComponentModel.PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs(nameof(ValueForClipboard));

        public string ValueForClipboard => Text;

        public TagsPart(JObject overviewJson)
        {
            OverviewJson = overviewJson ?? throw new ArgumentNullException(nameof(overviewJson));
            RefreshFromJson();
        }

        public void RefreshFromJson()
        {
            var typedTags = OverviewJson["tags"];
            // Without a tags key the display text keeps its previous value, which is null right
            // after construction.
            if (typedTags == null)
            {
                return;
            }

            // Joins with the separator plus a space, so tags a and b with separator "," show as
            // "a, b", which the setter splits back into the same two tags.
            _DisplayValue = string.Join(ListSeparator + " ", typedTags.Select(v => v?.ToString() ?? string.Empty));
            OnPropertyChanged(_TextChangedEventArgs);
        }
    }

    public sealed class SymmetricKey : IEncryptAndDecrypt
    {
        public const int KeySize = 32;
        public const int NonceSize = 12;
        public const int TagSize = 16;
        public const int BlockSize = 16;

        /// <summary>
        /// These are set only by Create; keys from the constructor or FromJson leave them zero or
        /// null, and Encrypt writes them into the JWE as they are.
        /// </summary>
        private int DerivationIterationCount;
        private string DerivationAlgorithm;
        private byte[] DerivationSaltData;
        private IAuthenticatedAes Key;

        public string Id { get; }
        public string Method { get; } = "A256GCM";
        public byte[] KeyMaterial { get; }

        public SymmetricKey(string id, string algorithm, byte[] keyMaterial)
        {
            Id = id;
            Method = algorithm;
            KeyMaterial = keyMaterial;
            Key = The.AppHost.CreateAuthenticatedAes(KeyMaterial);
        }

        /// <summary>
        /// Returns null instead of throwing when the JSON is null, lacks alg, lacks kid while
        /// requireKid is true, or yields no key bytes from the base64url k field.
        /// </summary>
        public static SymmetricKey FromJson(JObject json, bool requireKid = true)
        {
            if (json == null)
            {
                return null;
            }

            var kid = (string)json["kid"];
            if (requireKid && kid == null)
            {
                return null;
            }

            var alg = (string)json["alg"];
            if (alg == null)
            {
                return null;
            }

            var keyMaterial = json["k"].ToBytesFromBase64UrlEncoded();
            if (keyMaterial == null)
            {
                return null;
            }

            return new SymmetricKey(kid, alg, keyMaterial);
        }

        public static SymmetricKey Create(string alg, string kid, string enc, byte[] salt, uint iterations, string email, string password, SecretKey secretKey)
        {
            if (kid == null)
            {
                return null;
            }

            if (enc == null)
            {
                return null;
            }

            if (password == null)
            {
                return null;
            }

            var derivationSalt = salt;
            // PBES2-HS256 gives PBKDF2 the trimmed lower-case email, a colon and the hashed
            // password, with the salt unchanged. PBES2g-HS256 keeps the password but derives a
            // 32-byte salt with HKDF-SHA256 from the salt, the algorithm name and the email. The
            // caller's salt saved above is what gets recorded as p2s.
            switch (alg)
            {
                case "PBES2-HS256":
                    password = $"{email.Trim().ToLowerInvariant()}:{Cryptography.HashPassword(password)}";
                    break;

                case "PBES2g-HS256":
                    salt = Cryptography.HkdfSha256(salt, alg.ToBytesFromUtf8(), email.ToBytesFromUtf8(), KeySize).ToArray();
                    break;

                default:
                    return null;
            }

            var keyMaterial = KeyDerivation.Pbkdf2(password, salt, KeyDerivationPrf.HMACSHA256, (int)iterations, KeySize);

            // Combine receives the derived bytes and its return value is not used, so the key is
            // built from keyMaterial as it stands after the call.
            if (secretKey != null)
            {
                secretKey.Combine(keyMaterial);
            }

            return new SymmetricKey(kid, enc, keyMaterial)
            {
                DerivationAlgorithm = alg,
                DerivationSaltData = derivationSalt,
                DerivationIterationCount = (int)iterations
            };
        }

        /// <summary>
        /// Writes only the key in JWK form, without the derivation settings, so FromJson on this
        /// output yields a key without them.
        /// </summary>
        public JObject ToJson() => new JObject
        {
            ["kid"] = Id,
            ["alg"] = Method,
            ["k"] = KeyMaterial.ToBase64UrlEncoded(),
            ["ext"] = true,
            ["key_ops"] = new JArray("encrypt", "decrypt"),
            ["kty"] = "oct"
        };

        public byte[] EncryptBytes(byte[] data, byte[] iv) => Key.EncryptAndAuthenticate(data, iv);

        public JObject Encrypt(string input) => Encrypt(input, null);

        public JObject Encrypt(string input, byte[] iv)
        {
            if (iv == null)
            {
                iv = Cryptography.GenerateRandom(NonceSize);
            }

            var builder = new JweBuilder
            {
                kid = Id,
                enc = Method,
                cty = "b5+jwk+json",
                iv = iv,
                data = EncryptRaw(input, iv),
                p2c = DerivationIterationCount,
                alg = DerivationAlgorithm,
                p2s = DerivationSaltData
            };

            return builder.ToJson();
        }

        public string DecryptToString(Jwe jwe) => DecryptToBytes(jwe).ToStringFromUtf8();

        public byte[] DecryptToBytes(Jwe jwe)
        {
            if (jwe == null)
            {
                return null;
            }

            // The content type, an enc of exactly A256GCM and a kid equal to this key's Id must
            // all match, or null is returned without attempting decryption.
            if (jwe.Cty != "b5+jwk+json")
            {
                return null;
            }

            if (jwe.Enc != "A256GCM")
            {
                return null;
            }

            if (jwe.Kid != Id)
            {
                return null;
            }

            try
            {
                return DecryptToBytes(jwe.Data, jwe.Iv);
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)0x80070017) || ex.HResult == unchecked((int)0x80070057))
            {
                The.Logger.LogError(0, ex, string.Empty);
                return null;
            }
        }

        public byte[] DecryptToBytes(byte[] encryptedData, byte[] nonce)
        {
            try
            {
                // The nonce must be exactly 12 bytes and the input longer than 16 bytes, so at
                // least one ciphertext byte comes before the tag.
                if (nonce == null || nonce.Length != NonceSize)
                {
                    return null;
                }

                if (encryptedData == null || encryptedData.Length <= TagSize)
                {
                    return null;
                }

                // Reads in order: a 48-byte input gives 32 ciphertext bytes, then the final 16 as
                // the tag.
                var includedTag = new BytesPosition(encryptedData);
                encryptedData = includedTag.ReadBytes(encryptedData.Length - TagSize);
                var tag = includedTag.ReadBytes(TagSize);

                return Key.DecryptAndAuthenticate(encryptedData, nonce, tag);
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)0x80070017) || ex.HResult == unchecked((int)0x80070057))
            {
                The.Logger.LogError(0, ex, string.Empty);
                return null;
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 before encrypting, which DecryptToString reverses by decoding
        /// UTF-8 after decryption.
        /// </summary>
        private byte[] EncryptRaw(string s, byte[] iv)
        {
            var bytes = s.ToBytesFromUtf8();
            return EncryptBytes(bytes, iv);
        }
    }
}
