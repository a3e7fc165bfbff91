namespace TalroNix.OnePassword
{
    /// <summary>
    /// Account is the navigation resolved from AccountId by Entity Framework Core.
    /// </summary>
    public class UserOverviewRow
    {
        public long Id { get; set; }
        public long AccountId { get; set; }
        public long AccountPermissions { get; set; }

        public virtual AccountRow Account { get; set; }
    }
}
