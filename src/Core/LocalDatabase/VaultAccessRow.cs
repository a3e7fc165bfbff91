namespace TalroNix.OnePassword
{
    /// <summary>
    /// Joins one account to one vault; Account and Vault are navigations resolved from AccountId
    /// and VaultId.
    /// </summary>
    public class VaultAccessRow
    {
        public long Id { get; set; }
        public long AccountId { get; set; }
        public long Acl { get; set; }
        public long CreatedAt { get; set; }
        /// <summary>
        /// Kept as text, unlike the byte-array fields elsewhere.
        /// </summary>
        public string EncVaultKey { get; set; }
        public long LeaseTimeout { get; set; }
        public long UpdatedAt { get; set; }
        public long VaultId { get; set; }
        public long Version { get; set; }

        public virtual AccountRow Account { get; set; }
        public virtual VaultRow Vault { get; set; }
    }
}
