/*
 * Item is a DataSlot of ItemData whose constructor only passes its id to the base.
 */
using TalroNix.OnePassword.Rams;


namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class Item : DataSlot<ItemData>
    {
        public Item(long id)
            : base(id)
        {
        }
    }
}
