namespace TalroNix.OnePassword
{
    /// <summary>
    /// How often an item was used, keyed by account, vault uuid and item uuid.
    /// </summary>
    public class ItemUsageRow
    {
        public long AccountId { get; set; }
        public string ItemUuid { get; set; }
        public long LastUsedAt { get; set; }
        public long LastVersion { get; set; }
        public long LocalEditCount { get; set; }
        public long UsageCounter { get; set; }
        public string VaultUuid { get; set; }
    }
}
