namespace TalroNix.OnePassword
{
    /// <summary>
    /// Stored file content: avatars, icons, documents and the uploads waiting to be sent. Rows
    /// shared by all accounts use account id 0.
    /// </summary>
    public class FileRow
    {
        public long Id { get; set; }
        public long AccountId { get; set; }
        public byte[] Content { get; set; }
        public string ContentType { get; set; }
        public string FileUuid { get; set; }
        public string ItemUuid { get; set; }
        public long UpdatedAt { get; set; }
        public long VaultId { get; set; }
    }
}
