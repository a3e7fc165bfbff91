/*
 * Holds a document's file name, id, sizes, integrity hash, nonce, and signing and encryption keys,
 * filled from JSON.
 */
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Jsons;

namespace TalroNix.OnePassword
{
    public sealed class DocumentAttributesRam
    {
        public string FileName;
        public string DocumentId;
        public JwkRam SigningKey;
        public long UnencryptedSize;
        public long EncryptedSize;
        public byte[] IntegrityHash;
        public JwkRam EncryptionKey;
        public byte[] Nonce;

        public DocumentAttributesRam()
        {
        }

        public DocumentAttributesRam(JObject json)
        {
            // A null json leaves every field at its default.
            if (json != null) this.Load(json);
        }
    }
}
