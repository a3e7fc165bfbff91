namespace TalroNix.OnePassword
{
    public class UserPersonalKeyRow
    {
        public long Id { get; set; }
        public long AccountId { get; set; }
        /// <summary>
        /// CreatedAt and UpdatedAt are stored as integers, not DateTime; Key holds raw bytes.
        /// </summary>
        public long CreatedAt { get; set; }
        public byte[] Key { get; set; }
        public long UpdatedAt { get; set; }

        public virtual AccountRow Account { get; set; }
    }
}
