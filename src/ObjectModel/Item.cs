using TalroNix.OnePassword.Rams;
using TalroNix.OnePassword.Shared;
using Watchtower = TalroNix.OnePassword.Shared.Watchtower;


namespace TalroNix.OnePassword.ObjectModel
{
    /// <summary>
    /// Wraps an ItemData under a numeric id; the data itself is held by the DataSlot base.
    /// </summary>
    public sealed class Item : DataSlot<ItemData>
    {
        public Item(long id)
            : base(id)
        {
        }
    }
}
