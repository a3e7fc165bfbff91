/*
 * Reads and writes icon metadata: a file id, a base64url nonce, and optional encryption and
 * signing keys stored as JWK objects.
 */
using TalroNix.OnePassword.Rams;
using TalroNix.OnePassword.Framework;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.Jsons
{
    public static class IconJson
    {
        public static IconRam Load(this IconRam ram, JObject json)
        {
            ram.FileId = json.GetString("fileId");
            ram.Nonce = json.GetString("nonce").ToBytesFromBase64UrlEncoded();
            // A missing or non-object key entry yields a null key.
            ram.EncryptionKey = json["encryptionKey"] is JObject encryptionKey ? new JwkRam(encryptionKey) : null;
            ram.SigningKey = json["signingKey"] is JObject signingKey ? new JwkRam(signingKey) : null;

            return ram;
        }

        public static JObject Save(this IconRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            // The file id and nonce are always written, with an empty string used when the value
            // or its encoding is null.
            json["fileId"] = ram.FileId ?? "";
            json["nonce"] = ram.Nonce.ToBase64UrlEncoded() ?? "";
            // Unlike Load, which sets a key to null when it is absent, Save leaves any existing
            // key in a passed-in object untouched when the matching property is null.
            if (ram.EncryptionKey != null) json["encryptionKey"] = JwkJson.Save(ram.EncryptionKey);
            if (ram.SigningKey != null) json["signingKey"] = JwkJson.Save(ram.SigningKey);
            
            return json;
        }
    }
}
