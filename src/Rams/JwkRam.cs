/*
 * A key record with raw key bytes, id, algorithm, allowed operations, key type and the Ext flag.
 */
namespace TalroNix.OnePassword.Rams
{
    public sealed class JwkRam
    {
        public byte[] Key;
        public string Id;
        public string Algorithm;
        public JwkOperations Operations;
        public JwkTypes KeyType;
        public bool Ext;
    }
}
