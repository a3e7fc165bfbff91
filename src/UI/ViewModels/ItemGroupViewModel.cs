/*
 * Holds a titled group of item view models for the list, with an optional role that defaults to
 * ItemGroupRole.None.
 */
using System.Collections.Generic;

namespace TalroNix.OnePassword.UI.ViewModels
{
    internal sealed class ItemGroupViewModel
    {
        public ItemGroupViewModel(string title, IEnumerable<ItemViewModel> items, ItemGroupRole role = ItemGroupRole.None)
        {
            Title = title;
            Items = items;
            Role = role;
        }

        public string Title { get; }
        public IEnumerable<ItemViewModel> Items { get; }
        public ItemGroupRole Role { get; }
    }
}
