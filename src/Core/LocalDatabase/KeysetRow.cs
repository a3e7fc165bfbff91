namespace TalroNix.OnePassword
{
    public class KeysetRow
    {
        public long Id { get; set; }
        /// <summary>
        /// Links the keyset to its account, as one of AccountRow.Keysets.
        /// </summary>
        public long AccountId { get; set; }
        public long CreatedAt { get; set; }
        public string EncPriKey { get; set; }
        public string EncSymKey { get; set; }
        public string EncryptedBy { get; set; }
        public string PubKey { get; set; }
        public long Sn { get; set; }
        public long UpdatedAt { get; set; }
        public string Uuid { get; set; }
    }
}
