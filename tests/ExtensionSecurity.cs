// Test stand-in for the program's ExtensionSecurity, whose DPAPI (ProtectedData) runs on Windows
// only: the pairing secret is kept in the same JSON, unprotected.
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    sealed class ExtensionSecurity
    {
        public byte[] Secret { get; set; }

        public byte[] ToEncryptedBytes() => new JObject { ["secret"] = Secret.ToBase64() }.ToString(Newtonsoft.Json.Formatting.None).ToBytesFromUtf8();

        public static ExtensionSecurity CreateFromEncryptedBytes(byte[] encryptedBytes)
            => encryptedBytes?.Length > 0 ? new ExtensionSecurity { Secret = Json.GetString(Json.TryParse(encryptedBytes), "secret").ToBytesFromBase64() } : null;
    }
}
