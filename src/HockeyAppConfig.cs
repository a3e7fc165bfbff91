using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The e-mail that beta builds and crash reports are sent under, kept encrypted in the user
    /// secrets like ProxyConfig.
    /// </summary>
    public sealed class HockeyAppConfig
    {
        public string Email { get; set; }

        public byte[] ToEncryptedBytes()
        {
            var json = new JObject
            {
                ["email"] = Email
            };

            // DPAPI with CurrentUser scope: only the same Windows user can decrypt these bytes.
            return ProtectedData.Protect(json.ToString(Newtonsoft.Json.Formatting.None).ToBytesFromUtf8(), null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Returns null when the input is null, empty, cannot be decrypted for this user, or is
        /// not a JSON object.
        /// </summary>
        public static HockeyAppConfig CreateFromEncryptedBytes(byte[] encryptedBytes)
        {
            if (!(encryptedBytes?.Length > 0))
                return null;

            try
            {
                var json = Json.TryParse(ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser));
                return json == null ? null : new HockeyAppConfig { Email = Json.GetString(json, "email") };
            }
            catch (CryptographicException exception)
            {
                The.Console.Error(exception.ToString());
                return null;
            }
        }
    }
}
