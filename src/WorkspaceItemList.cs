/*
 * Workspace-side owner of an item list. It holds the display list, sort and category state,
 * creates its ScreenItemList, and relays changes from that screen object to optional callbacks
 * given at construction.
 */
using System;

namespace TalroNix.OnePassword
{
    internal sealed class WorkspaceItemList
    {
        public ScreenItemList Screen { get; }
        public VersionedList<object> DisplayList { get; } = new VersionedList<object>();

        public WorkspaceItemList(Action<ScreenItem> onSelectedItemChanged = null, Action<SortBy> onSortByChanged = null, Action onCategoryFilterChanged = null)
        {
            // Must be set before Screen is created, because the ScreenItemList constructor reads
            // SortBy to mark the initially selected option.
            SortBy = The.Settings.SortBy;
            OnSelectedItemChanged = onSelectedItemChanged;
            OnSortByChanged = onSortByChanged;
            OnCategoryFilterChanged = onCategoryFilterChanged;
            Screen = new ScreenItemList(this);
        }

        public void NotifySelectedItemChanged(ScreenItem selectedItem)
        {
            // Any callback may be null, in which case notifications are silently dropped.
            OnSelectedItemChanged?.Invoke(selectedItem);
        }
        private readonly Action<ScreenItem> OnSelectedItemChanged;

        public SortBy SortBy { get; private set; }
        public void NotifySortByChanged(SortBy sortBy)
        {
            SortBy = sortBy;
            OnSortByChanged?.Invoke(sortBy);
        }
        private readonly Action<SortBy> OnSortByChanged;

        public string CategoryFilter { get; private set; }
        public void NotifyCategoryFilterChanged(string categoryFilter)
        {
            CategoryFilter = categoryFilter;
            // The value is stored first, because this callback gets no argument and must read
            // CategoryFilter.
            OnCategoryFilterChanged?.Invoke();
        }
        private readonly Action OnCategoryFilterChanged;
    }
}
