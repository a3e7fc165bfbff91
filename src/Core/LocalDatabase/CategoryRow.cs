namespace TalroNix.OnePassword
{
    public class CategoryRow
    {
        public long Id { get; set; }
        /// <summary>
        /// Links the category to its account, as one of AccountRow.Categories.
        /// </summary>
        public long AccountId { get; set; }
        public long CreatedAt { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>
        /// Stored as bytes, not text, so readers must decode it themselves.
        /// </summary>
        public byte[] Json { get; set; }
        public string PluralName { get; set; }
        public string SingularName { get; set; }
        public long UpdatedAt { get; set; }
        public string Uuid { get; set; }
    }
}
