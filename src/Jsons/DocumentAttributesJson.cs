/*
 * Converts document attachment metadata between DocumentAttributesRam and JSON. The byte fields
 * travel as base64url text and the two keys as JWK objects, and Save writes the same set of fields
 * that Load reads.
 */
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.Rams;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.Jsons
{
    public static class DocumentAttributesJson
    {
        private const string fileName = "fileName";
        private const string documentId = "documentId";
        private const string signingKey = "signingKey";
        private const string unencryptedSize = "unencryptedSize";
        private const string encryptedSize = "encryptedSize";
        private const string integrityHash = "integrityHash";
        private const string encryptionKey = "encryptionKey";
        private const string nonce = "nonce";

        public static DocumentAttributesRam Load(this DocumentAttributesRam ram, JObject json)
        {
            ram.FileName = json.GetString(fileName);
            ram.DocumentId = json.GetString(documentId);
            // Absent sizes fall back to 0 rather than staying unset.
            ram.UnencryptedSize = json.GetLong(unencryptedSize) ?? 0L;
            ram.EncryptedSize = json.GetLong(encryptedSize) ?? 0L;
            ram.IntegrityHash = json.GetString(integrityHash).ToBytesFromBase64UrlEncoded();
            ram.Nonce = json.GetString(nonce).ToBytesFromBase64UrlEncoded();

            // Keys stay unchanged when absent.
            if (json[signingKey] is JObject signingKeyJson)
                ram.SigningKey = new JwkRam(signingKeyJson);
            if (json[encryptionKey] is JObject encryptionKeyJson)
                ram.EncryptionKey = new JwkRam(encryptionKeyJson);

            return ram;
        }

        public static JObject Save(this DocumentAttributesRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            // File name and document id are always written, as an empty string when null, so the
            // saved object always carries both keys.
            json[fileName] = ram.FileName ?? "";
            json[documentId] = ram.DocumentId ?? "";

            // Keys are written only when set; otherwise any key already present in a passed-in
            // object is left in place.
            if (ram.SigningKey != null) json[signingKey] = JwkJson.Save(ram.SigningKey);
            // Both sizes are written unconditionally, so a document loaded without them saves them
            // as 0.
            json[unencryptedSize] = ram.UnencryptedSize;
            json[encryptedSize] = ram.EncryptedSize;
            // IntegrityHash and Nonce are written through ToBase64UrlEncoded to pair with
            // Load's decoding.
            json[integrityHash] = ram.IntegrityHash?.ToBase64UrlEncoded();
            if (ram.EncryptionKey != null) json[encryptionKey] = JwkJson.Save(ram.EncryptionKey);
            json[nonce] = ram.Nonce?.ToBase64UrlEncoded();

            return json;
        }
    }
}
