/*
 * Holds one document's metadata and keys read from a JSON attributes object; TryCreate returns
 * null for null input and otherwise fills every property except V1SigningKey once, in the
 * constructor.
 */
using System;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Framework;

namespace TalroNix.OnePassword
{
    internal sealed class DocumentModel
    {
        public String Id { get; }
        public String FileName { get; }
        public String Uti { get; }
        public Int64 Size { get; }
        public SymmetricKey EncryptionKey { get; }
        public Byte[] Nonce { get; }
        public Byte[] IntegrityHash { get; }
        public SymmetricKey SigningKey { get; }
        /// <summary>
        /// The only settable property; the constructor never assigns it, so it stays null until a
        /// caller sets it.
        /// </summary>
        public SymmetricKey V1SigningKey { get; set; }

        public static DocumentModel TryCreate(JObject documentAttributes)
        {
            if (documentAttributes == null)
            {
                return null;
            }

            return new DocumentModel(documentAttributes);
        }

        private DocumentModel(JObject documentAttributes)
        {
            Id = documentAttributes.GetString("documentId");
            Uti = documentAttributes.GetString("uti");
            FileName = documentAttributes.GetString("fileName");
            // A missing unencryptedSize gives a Size of 0 rather than null.
            Size = documentAttributes.GetLong("unencryptedSize") ?? 0L;
            EncryptionKey = SymmetricKey.FromJson(documentAttributes["encryptionKey"] as JObject, false);
            Nonce = documentAttributes.GetString("nonce").ToBytesFromBase64UrlEncoded();
            IntegrityHash = documentAttributes.GetString("integrityHash").ToBytesFromBase64UrlEncoded();
            SigningKey = SymmetricKey.FromJson(documentAttributes["signingKey"] as JObject, true);
        }
    }
}
