namespace TalroNix.OnePassword
{
    public class AccountBillingRow
    {
        public long Id { get; set; }
        public long AccountId { get; set; }
        /// <summary>
        /// Null when no freeze time is known.
        /// </summary>
        public long? AccountWillFreezeAt { get; set; }
        public string Status { get; set; }
        public long StorageCapacity { get; set; }
        public long StorageUsed { get; set; }

        public virtual AccountRow Account { get; set; }
    }
}
