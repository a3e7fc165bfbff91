namespace TalroNix.OnePassword.Rams
{
    /// <summary>
    /// Plain record of a stored document's name, id, sizes, hash, keys and nonce.
    /// </summary>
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
    }
}
