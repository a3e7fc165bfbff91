/*
 * Bundles the item groups, the sort order, the active category and text filters and the selected
 * item id, and resolves that id to an ItemViewModel once in the constructor. IsShowingTrash
 * recognises the "~trash" filter that the Trash link in LinksViewModel sets, and ToString produces
 * a short diagnostic summary.
 */
using TalroNix.OnePassword.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalroNix.OnePassword.UI.ViewModels
{
    /// <summary>
    /// Instances of this class represent an immutable snapshot of the item list state in the UI.
    /// </summary>
    internal sealed class ItemListViewModel
    {
        public ItemListViewModel(SortBy sortBy, IEnumerable<ItemGroupViewModel> groups, string categoryFilter, string itemFilter, long selectedItemId)
        {
            this.SortBy = sortBy;
            Groups = groups;
            CategoryFilter = categoryFilter;
            ItemFilter = itemFilter;
            SelectedItemId = selectedItemId;
            // Resolved here rather than on access, so SelectedItem is fixed for this snapshot; it
            // is null when the id is 0 or is not found in any group.
            SelectedItem = FindSelectedItem(Groups, SelectedItemId);
        }

        public IEnumerable<ItemGroupViewModel> Groups { get; }
        public string CategoryFilter { get; }
        public string ItemFilter { get; }
        public long SelectedItemId { get; }
        public ItemViewModel SelectedItem { get; }
        public SortBy SortBy { get; }

        /// <summary>
        /// True when there are no item groups to show.
        /// </summary>
        public bool ShowNoItemsWarning
        {
            get
            {
                return !Groups.Any();
            }
        }

        public bool IsShowingTrash
        {
            get
            {
                return CategoryFilter == "~trash";
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("CategoryFilter {0}\n", CategoryFilter);
            sb.AppendFormat("ItemFilter {0}\n", ItemFilter);
            // Enumerates Groups and every group's Items to report the group and item totals.
            sb.AppendFormat("ItemGroups {0:n0} with {1:n0} items\n", Groups.Count(), Groups.Sum(x => x.Items.Count()));
            sb.AppendFormat("ShowNoItemsWarning {0}\n", ShowNoItemsWarning);
            return sb.ToString();
        }

        private static ItemViewModel FindSelectedItem(IEnumerable<ItemGroupViewModel> groups, long selectedItemId)
        {
            // Searches the groups in order and returns the first item whose Item.ItemId matches,
            // so an item in two groups resolves to its first occurrence; an id of 0 skips the
            // search.
            return selectedItemId != 0 ? (from g in groups
                                          from i in g.Items
                                          where i.Item.ItemId == selectedItemId
                                          select i).FirstOrDefault() : null;
        }
    }
}
