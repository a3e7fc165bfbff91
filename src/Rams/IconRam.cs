/*
 * An icon record holding a file id, a nonce, and encryption and signing keys.
 */
namespace TalroNix.OnePassword.Rams
{
    public sealed class IconRam
    {
        public string FileId;
        public byte[] Nonce;
        public JwkRam EncryptionKey;
        public JwkRam SigningKey;
    }
}
