/*
 * Holds a proxy address and credentials and stores them as JSON encrypted with Windows data
 * protection for the current user. CreateFromEncryptedBytes reverses ToEncryptedBytes, falling
 * back to the default for missing fields, and returns null when nothing usable remains.
 * RemoveDefaults nulls the fields that match the default, and equality compares all three strings
 * by value.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;

namespace TalroNix.OnePassword
{
    public sealed class ProxyConfig
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// Blank means null, empty or whitespace, so a config with only whitespace in every field
        /// counts as empty.
        /// </summary>
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(Address)
                && string.IsNullOrWhiteSpace(UserName)
                && string.IsNullOrWhiteSpace(Password);

        public byte[] ToEncryptedBytes()
        {
            var builder = new JObject
            {
                ["userName"] = UserName,
                ["password"] = Password,
                ["address"] = Address
            };

            var json = builder.ToString(Newtonsoft.Json.Formatting.None);
            var bytes = json.ToBytesFromUtf8();
            // With no extra entropy and CurrentUser scope, only the same Windows user can decrypt
            // these bytes.
            return ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        }

        public void RemoveDefaults()
        {
            var d = CreateDefault();
            // Nulls are coalesced before comparing, so both a null field and a field equal to the
            // default's end up null.
            if ((Address ?? "") == (d.Address ?? ""))
            {
                Address = null;
            }

            if ((UserName ?? "") == (d.UserName ?? ""))
            {
                UserName = null;
            }

            if ((Password ?? "") == (d.Password ?? ""))
            {
                Password = null;
            }
        }

        public Uri ToUri()
        {
            if (Uri.TryCreate(Address, UriKind.Absolute, out var uri))
            {
                return uri;
            }

            return null;
        }

        public override int GetHashCode()
        {
            // An XOR of the three hashes, with null counting as zero; it stays consistent with
            // Equals because equal configs have equal strings.
            return (Address?.GetHashCode() ?? 0) ^ (UserName?.GetHashCode() ?? 0) ^ (Password?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj)
        {
            return obj is ProxyConfig c
                && Address == c.Address && UserName == c.UserName && Password == c.Password;
        }

        public static bool operator ==(ProxyConfig p1, ProxyConfig p2)
        {
            // Handles a null left side here; a null right side reaches Equals and gives false
            // through the type test.
            return p1 is null ? p2 is null : p1.Equals(p2);
        }

        public static bool operator !=(ProxyConfig p1, ProxyConfig p2)
        {
            return !(p1 == p2);
        }

        public static ProxyConfig CreateDefault()
        {
            return new ProxyConfig();
        }

        public static ProxyConfig CreateFromEncryptedBytes(byte[] encryptedBytes)
        {
            var proxyConfig = CreateDefault();

            // Null or zero-length input skips decryption and leaves the default, which then yields
            // null below.
            if (encryptedBytes?.Length > 0)
            {
                try
                {
                    var bytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);

                    if (bytes != null)
                    {
                        var builder = Json.TryParse(bytes);

                        if (builder != null)
                        {
                            // Each stored field wins unless it is null or empty, in which case the
                            // default's value is used.
                            proxyConfig.Address = FirstNonEmpty(Json.GetString(builder, "address"), proxyConfig.Address);
                            proxyConfig.UserName = FirstNonEmpty(Json.GetString(builder, "userName"), proxyConfig.UserName);
                            proxyConfig.Password = FirstNonEmpty(Json.GetString(builder, "password"), proxyConfig.Password);
                        }
                    }
                }
                catch (CryptographicException exception)
                {
                    // Bytes that cannot be decrypted, for example ones written by another Windows
                    // user, are logged and the default is kept.
                    The.Console.Error(exception.ToString());
                }
            }

            // Callers get null instead of a config with no content, including after a failed
            // decryption.
            return proxyConfig.IsEmpty ? null : proxyConfig;
        }

        /// <summary>
        /// Example: (null, "x") gives "x", (null, null) gives null, and ("a", "x") gives "a".
        /// </summary>
        internal static string FirstNonEmpty(string a, string b) => String.IsNullOrEmpty(a) ? (String.IsNullOrEmpty(b) ? null : b) : a;
    }
}
