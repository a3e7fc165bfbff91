namespace TalroNix.OnePassword
{
    public class ItemRow
    {
        public long Id { get; set; }
        public string CategoryUuid { get; set; }
        public string ChangerUuid { get; set; }
        public long CreatedAt { get; set; }
        public byte[] Details { get; set; }
        public long FaveIndex { get; set; }
        /// <summary>
        /// Above 0 while the row holds local changes not yet sent.
        /// </summary>
        public long LocalEditCount { get; set; }
        public byte[] Overview { get; set; }
        public long? RejectedBuildVersion { get; set; }
        public string RejectionReason { get; set; }
        public string Scope { get; set; }
        /// <summary>
        /// Stored as a number, not a bool.
        /// </summary>
        public long Trashed { get; set; }
        public long UpdatedAt { get; set; }
        public string Uuid { get; set; }
        public long VaultId { get; set; }
        public long Version { get; set; }

        /// <summary>
        /// Virtual so Entity Framework Core can supply the vault through a lazy-loading proxy when
        /// that is enabled.
        /// </summary>
        public virtual VaultRow Vault { get; set; }
    }
}
