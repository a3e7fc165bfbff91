namespace TalroNix.OnePassword
{
    /// <summary>
    /// Links a tag to an item.
    /// </summary>
    public class ItemTagRow
    {
        public long TagId { get; set; }
        public long ItemId { get; set; }
    }
}
