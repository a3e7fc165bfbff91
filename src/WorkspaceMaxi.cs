/*
 * Holds the full-window workspace state: the free-text item filter, the details pane model, and
 * the sidebar link lists (pinned, category, tag and security) with their counts. Refresh pulls
 * every item from the active compilation and splits it into active, trashed, offline-changed and
 * refused lists. It feeds the list chosen by the category filter into the item list's display
 * list, then recounts all links from the active items. The constructor gives WorkspaceItemList
 * handlers for selection, sort and category-filter changes; these queue work through WorkspaceData
 * and re-run Refresh via SetMaxi. Link objects are reused between refreshes, so only their Count
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TalroNix.OnePassword
{
	internal sealed class WorkspaceMaxi
	{
		public readonly WorkspaceData WorkspaceData;

        #region Filter

        /// <summary>
        /// Never null: NotifyItemFilterChanged turns null into an empty string, so comparisons
        /// against the current filter never see null.
        /// </summary>
        public string ItemFilter { get; private set; } = "";

        /// <summary>
        /// The null-to-empty step runs before the work is queued; the comparison inside the
        /// delegate makes a repeated identical filter a no-op, so the screen refreshes only on a
        /// real change.
        /// </summary>
        public void NotifyItemFilterChanged(string itemFilter)
        {
            itemFilter = itemFilter ?? "";
            WorkspaceData.RunFast(
                 delegate
                 {
                     if (ItemFilter != itemFilter)
                     {
                         ItemFilter = itemFilter;
                         WorkspaceData.RefreshScreen("item filter changed");
                     }
                 });
        }
        #endregion

        #region Object Details

        /// <summary>
        /// Only saves the chosen tab to settings; no screen refresh is triggered here.
        /// </summary>
        public void NotifySidebarTabChanged(SidebarTabs sidebarTab)
        {
            WorkspaceData.RunSlow(
                delegate
                {
                    The.Settings.SetSidebarTab(sidebarTab);
                });
        }

        /// <summary>
        /// Holds either a read-only ItemViewModel or an ItemEditModel; Refresh, SaveUnfinishedEdit
        /// and OnSelectedItemChanged branch on which one it is.
        /// </summary>
        public ItemModel Details { get; set; }

        /// <summary>
        /// Asks the next Refresh to rebuild a view-mode Details; Refresh clears it once used and
        /// ignores it while Details is an edit model.
        /// </summary>
        public bool MustRefreshDetails { get; set; }

        /// <summary>
        /// Returns null when item is null, when the token is cancelled at any of its three checks,
        /// or when decryption or template creation did not succeed. With originalItem the editor
        /// starts from that item's decrypted content; otherwise it starts from the category
        /// template, or from ImDecryptedItem.Empty when the item has no category.
        /// </summary>
        public static ItemEditModel CreateDetailsEditViewModel(WorkspaceItem item, CancellationToken cancellationToken, WorkspaceItem originalItem = null)
        {
            if (item != null && !cancellationToken.IsCancellationRequested)
            {
                var itemJson = ImDecryptedItem.Empty;
                if (originalItem != null)
                {
                    itemJson = originalItem.Decrypt();
                }
                else
                {
                    if (item.WorkspaceCategory != null){
                        itemJson = item.WorkspaceCategory.ScreenCategory.CreateItemJsonFromTemplate();
                    }
                }

                // The token is checked again here because the decrypt or template step before it
                // may take time.
                if (itemJson.IsSuccessfull && !cancellationToken.IsCancellationRequested)
                {
                    var detailsViewModel = new ItemEditModel(item.ScreenItem, itemJson);
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        return detailsViewModel;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Does nothing unless the details pane is in edit mode; the edit model is captured in a
        /// local before queuing, so a later change to Details does not redirect the commit.
        /// </summary>
        public void SaveUnfinishedEdit()
        {
            if (Details is ItemEditModel currentDetailEditModel)
            {
                WorkspaceData.RunFast(
                    delegate
                    {
                        currentDetailEditModel.Commit(true, true);
                    });
            }
        }

        #endregion

        #region Links

        public WorkspaceItemList ItemList { get; }

        /// <summary>
        /// The constructor seeds this with All items and Favorites, so the sidebar shows them
        /// before the first Refresh.
        /// </summary>
        public VersionedList<WorkspaceLink> PinnedLinks { get; } = new VersionedList<WorkspaceLink>();

        /// <summary>
        /// Each fixed link instance lives for the whole workspace; refreshes rewrite only its
        /// Count.
        /// </summary>
        private readonly WorkspaceLink AllItemsLink = new WorkspaceLink(null, "|", 0, "All items", null);
        private readonly WorkspaceLink FavoritesLink = new WorkspaceLink("~favorites", "F", 0, "Favorites", null);
        private readonly WorkspaceLink OfflineChangesLink = new WorkspaceLink("~offlinechanges", "L", 0, "Offline changes", null);
        private readonly WorkspaceLink SyncErrorsLink = new WorkspaceLink("~syncerrors", "K", 0, "Sync errors", null);

        /// <summary>
        /// All items and Favorites always appear, while Offline changes and Sync errors are
        /// appended only when their count is non-zero. Example: counts (10, 2, 0, 3) give All
        /// items, Favorites, Sync errors.
        /// </summary>
        private void RefreshPinnedLinks(int allItemCount, int favoriteItemCount, int offlineChangeCount, int syncErrorCount)
        {
            var newList = new List<WorkspaceLink>()
            {
                AllItemsLink,
                FavoritesLink,
            };

            AllItemsLink.Count = allItemCount;
            FavoritesLink.Count = favoriteItemCount;

            OfflineChangesLink.Count = offlineChangeCount;
            if (offlineChangeCount != 0) newList.Add(OfflineChangesLink);

            SyncErrorsLink.Count = syncErrorCount;
            if (syncErrorCount != 0) newList.Add(SyncErrorsLink);

            PinnedLinks.ReplaceWhenDifferent(newList);
        }

        public VersionedList<WorkspaceLink> CategoryLinks { get; } = new VersionedList<WorkspaceLink>();

        private readonly WorkspaceLink TrashLink = new WorkspaceLink("~trash", "Q", 0, "Trash",
            new[]
            {
                new LinkCommand("Empty Trash", LinkAction.EmptyTrash),
            });

        /// <summary>
        /// Fallback titles for the four built-in categories, used when no item supplies a
        /// ScreenCategory; any other uuid is shown as the raw uuid.
        /// </summary>
        private static string GetDefaultCategoryTitle(string categoryUuid)
        {
            switch (categoryUuid)
            {
                case "001":
                    return "Logins";

                case "003":
                    return "Secure Notes";

                case "002":
                    return "Credit Cards";

                case "004":
                    return "Identities";

                default:
                    return categoryUuid;
            }
        }

        /// <summary>
        /// Builds the category section in a fixed order: the four built-in categories always, 005
        /// and 006 only when they have items, then every remaining counted category sorted by
        /// title, and Trash last. categoryCounts is changed here: each add removes its key, so the
        /// later loop sees only the leftovers.
        /// </summary>
        private void RefreshCategoryLinks(Dictionary<string, int> categoryCounts, Dictionary<string, ScreenCategory> categoryByUuid, int trashCount)
        {
            var newList = new List<WorkspaceLink>();

            void add(string categoryUuid, bool alwaysShow)
            {
                categoryCounts.TryGetValue(categoryUuid, out int count);
                if (alwaysShow || count > 0){
                    newList.Add(getCategoryLink(categoryUuid, count));
                }
                categoryCounts.Remove(categoryUuid);
            }

            WorkspaceLink getCategoryLink(string uuid, int? count)
            {
                // Reusing an existing link with the same filter keeps the object stable between
                // refreshes. A new link takes its glyph from the uuid and its title from the item
                // category or the fallback table.
                var newLink = CategoryLinks.FirstOrDefault(x => x.CategoryFilter == uuid) ?? new WorkspaceLink(uuid, WorkspaceLink.GetCategoryGlyphForDarkBackground(uuid), 0, getCategoryTitle(uuid), null);
                newLink.Count = count;
                return newLink;
            }

            // Prefers the PluralName of a ScreenCategory seen on an item over the fixed fallback
            // names.
            string getCategoryTitle(string categoryUuid)
            {
                if (categoryByUuid.TryGetValue(categoryUuid, out var category))
                    return category.PluralName;
                else
                    return GetDefaultCategoryTitle(categoryUuid);
            }

            add("001", alwaysShow: true);
            add("003", alwaysShow: true);
            add("002", alwaysShow: true);
            add("004", alwaysShow: true);
            add("005", alwaysShow: false);
            add("006", alwaysShow: false);

            // Leftover categories are ordered by display title, not uuid; a leftover category
            // titled Bank comes before one titled Wifi whatever their uuids.
            foreach (var kvp in categoryCounts.OrderBy(c => getCategoryTitle(c.Key)))
            {
                newList.Add(getCategoryLink(kvp.Key, kvp.Value));
            }

            // Trash is added even when trashCount is zero.
            TrashLink.Count = trashCount;
            newList.Add(TrashLink);

            CategoryLinks.ReplaceWhenDifferent(newList);
        }

        public VersionedList<WorkspaceLink> TagLinks { get; } = new VersionedList<WorkspaceLink>();

        /// <summary>
        /// Orders tags alphabetically, with the empty key (untagged items) last. With a separator
        /// configured, only its first character is used: "work/mail/old" with "/" shows as "old" at
        /// level 2, the number of separator characters. An empty title is skipped or shown as "no
        /// tags", depending on ShowNoTags.
        /// </summary>
        private void RefreshTagLinks(Dictionary<string, int> countByTags)
        {
            var newList = new List<WorkspaceLink>();

            var tagLevelSeparator = The.Settings.TagLevelSeparator;
            var trimTagLevels = !string.IsNullOrEmpty(tagLevelSeparator);

            // OrderBy on the bool puts false (non-empty keys) before true, so the untagged bucket
            // sorts last.
            foreach (var entry in countByTags.OrderBy(entry => entry.Key.Length == 0).ThenBy(entry => entry.Key))
            {
                string title = entry.Key;
                int level = 0;
                if (trimTagLevels && title != null)
                {
                    int ptr = title.LastIndexOf(tagLevelSeparator[0]);
                    if (ptr >= 0 && ptr < title.Length)
                    {
                        level = title.Count(x => x == tagLevelSeparator[0]);
                        title = title.Substring(ptr + 1);
                    }
                }
                // The filter key is built from the full tag, so "x/c" and "y/c" keep separate
                // links and counts.
                var categoryUuid = "tag:" + entry.Key;

                if (string.IsNullOrEmpty(title)){
                    if (!The.Settings.ShowNoTags) continue;
                    title = "no tags";
                }

                // Like category links, an existing tag link is reused by filter key, so a tag
                // keeps its link object between refreshes.
                var newLink = (TagLinks.FirstOrDefault(x => x.CategoryFilter == categoryUuid)) ?? new WorkspaceLink(categoryUuid, "P", level, title, null);
                newLink.Count = entry.Value;
                newList.Add(newLink);
            }

            TagLinks.ReplaceWhenDifferent(newList);
        }

        #region Security Links
        /// <summary>
        /// Set once in the constructor; RefreshSecurityLinks changes only the counts on the link
        /// objects, never this sequence.
        /// </summary>
        public IEnumerable<WorkspaceLink> SecurityLinks { get; }

        WorkspaceLink WatchtowerLink = new WorkspaceLink("~watchtower", "R", 0, "Watchtower", null);
        WorkspaceLink WeakPasswordsLink = new WorkspaceLink("~weakPasswords", "4", 0, "Weak Passwords", null);
        WorkspaceLink DuplicatePasswordsLink = new WorkspaceLink("~duplicatepasswords", "S", 0, "Duplicate Passwords", null);
        WorkspaceLink PasswordsOver3YearsLink = new WorkspaceLink("~password3yrs", "T", 0, "3+ years old", null);
        WorkspaceLink Passwords1To3YearsLink = new WorkspaceLink("~password1to3yrs", "T", 0, "1-3 years old", null);
        WorkspaceLink Passwords6To12MonthsLink = new WorkspaceLink("~password6to12mth", "T", 0, "6-12 months old", null);

        /// <summary>
        /// Only writes counts; consumers that hold these instances see the new numbers without any
        /// list being replaced.
        /// </summary>
        private void RefreshSecurityLinks(int watchtowerItemCount, int weakPasswordsCount, int duplicatePasswordsCount, int passwordsOver3YearsCount, int passwords1To3YearsCount, int passwords6to12MonthsCount)
        {
            WatchtowerLink.Count = watchtowerItemCount;
            WeakPasswordsLink.Count = weakPasswordsCount;
            DuplicatePasswordsLink.Count = duplicatePasswordsCount;
            PasswordsOver3YearsLink.Count = passwordsOver3YearsCount;
            Passwords1To3YearsLink.Count = passwords1To3YearsCount;
            Passwords6To12MonthsLink.Count = passwords6to12MonthsCount;
        }
        #endregion

        public ScreenMaxi Screen { get; }

        /// <summary>
        /// Refresh passes only non-trashed items here, while the offline, sync-error and trash
        /// counts come from the wider compiled set.
        /// </summary>
        private void RefreshLinks(IEnumerable<ScreenItem> items, int offlineChangeCount, int syncErrorCount, int trashCount)
        {
            int allItemCount = 0, favoriteItemCount = 0, watchtowerItemCount = 0;
            // Items with a non-zero PasswordHash are grouped by hash and hint, and every item in a
            // group of two or more is counted. Example: hashes A, A, A, B, C, C give 3 + 2 = 5;
            // the single B adds nothing.
            int duplicatePasswordsCount = items.Where(item => item.PasswordHash != 0 && !item.IsTrashed).GroupBy(item => new { item.PasswordHash, item.PasswordHint }).Select(g => new { g, count = g.Count() }).Where(a => a.count > 1).Sum(a => a.count);
            int weakPasswordsCount = items.Count(x => x.IsWeakPassword && !x.IsTrashed);
            int passwordsOver3YearsCount = items.Count(x => !x.IsTrashed && x.IsPasswordOlderThan3Years);
            int passwords1To3YearsCount = items.Count(x => !x.IsTrashed && x.IsPassword1To3YearsOld);
            int passwords6To12MonthsCount = items.Count(x => !x.IsTrashed && x.IsPassword6To12MonthsOld);
            var categoryCounts = new Dictionary<string, int>();
            var categoryByUuid = new Dictionary<string, ScreenCategory>();
            var countByTags = new Dictionary<string, int>();
            foreach (var item in items)
            {
                allItemCount++;
                if (item.IsFavorite) favoriteItemCount++;

                // Items without a category uuid are left out of the category and Watchtower counts
                // but still count toward all items, favorites and tags.
                if (item.Category.CategoryUuid != null)
                {
                    // Watchtower counts only category 001 items whose message carries a flag other
                    // than None.
                    if (item.Category.CategoryUuid == "001" && item.WatchtowerMessage != null && item.WatchtowerMessage.Flag != WatchtowerFlags.None)
                    {
                        watchtowerItemCount++;
                    }
                   
                    // For each uuid, the last item seen supplies the category used for its title.
                    categoryByUuid[item.Category.CategoryUuid] = item.Category;
                    if (categoryCounts.TryGetValue(item.Category.CategoryUuid, out int count))
                        categoryCounts[item.Category.CategoryUuid] = count + 1;
                    else
                        categoryCounts[item.Category.CategoryUuid] = 1;
                }

                bool any = false;
                if (item.Tags != null)
                {
                    // Distinct stops a tag repeated on one item from being counted twice.
                    foreach (var unscopedTag in item.Tags.Distinct())
                    {
                        any = true;
                        countByTags.TryGetValue(unscopedTag, out int count);
                        count++;
                        countByTags[unscopedTag] = count;
                    }
                }
                // Items with a null or empty tag collection are counted under the empty key, which
                // RefreshTagLinks shows as "no tags" or drops.
                if (!any)
                {
                    countByTags.TryGetValue("", out int count);
                    count++;
                    countByTags[""] = count;
                }
            }

            RefreshPinnedLinks(allItemCount, favoriteItemCount, offlineChangeCount, syncErrorCount);
            RefreshCategoryLinks(categoryCounts, categoryByUuid, trashCount);
            RefreshTagLinks(countByTags);
            RefreshSecurityLinks(watchtowerItemCount, weakPasswordsCount, duplicatePasswordsCount, passwordsOver3YearsCount, passwords1To3YearsCount, passwords6To12MonthsCount);
        }

        /// <summary>
        /// The filters ~trash, ~offlinechanges and ~syncerrors choose which bucket is displayed;
        /// any other value shows active items and is passed on as the category filter. One item can
        /// fall into several buckets, for example changed, refused and trashed at once. Link counts
        /// always come from active items, whatever the filter.
        /// </summary>
        public void Refresh()
        {
            // DO NOT cache references to the underlying ItemList here

            var cf = ItemList.CategoryFilter;
            bool isTrashed = cf == "~trash";
            bool isOfflineChanges = cf == "~offlinechanges";
            bool isSyncErrors= cf == "~syncerrors";

            var db = App.Current.Workspace.Screen.GetAllItems();
            var compiledDatabase = App.Current.Workspace.ActiveCompilation.Filter(db).ToList();

            var activeItems = new List<ScreenItem>();
            var trashedItems = new List<ScreenItem>();
            var offlineChangeItems = new List<ScreenItem>();
            var syncErrorsList= new List<ScreenItem>();

            foreach (var item in compiledDatabase)
            {
                if (item.IsChanged) offlineChangeItems.Add(item);
                if (item.IsRefused) syncErrorsList.Add(item);
                if (item.IsTrashed) trashedItems.Add(item);
                else activeItems.Add(item);
            }

            var stream = isTrashed
                ? trashedItems
                : isOfflineChanges
                    ? offlineChangeItems
                    : isSyncErrors
                        ? syncErrorsList
                        : activeItems;

            // In the trash view the category filter is passed as null, so trashed items of every
            // category are shown.
            ItemList.DisplayList.ReplaceWhenDifferent(WorkspaceData.CreateDisplayList(stream, ItemList.SortBy, isTrashed ? null : cf, ItemFilter, null, ItemList.DisplayList));

            RefreshLinks(activeItems, offlineChangeItems.Count, syncErrorsList.Count, trashedItems.Count);

            // The view model is rebuilt only on request rather than on every refresh; an edit
            // model is never replaced here.
            if (Details is ItemViewModel details && MustRefreshDetails)
            {
                MustRefreshDetails = false;
                Details = details.Item.GetWorkspace().CreateViewDetails();
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Keeps an open editor in place; only when not editing does it build a view model for the
        /// new selection. Clearing the selection while not editing leaves Details null.
        /// </summary>
        private void OnSelectedItemChanged(ScreenItem selectedItem)
        {
            WorkspaceData.RunSlow(
                    delegate
                    {
                        Details = Details as ItemEditModel;
                        if (Details == null && selectedItem != null)
                        {
                            Details = selectedItem.GetWorkspace().CreateViewDetails();
                        }

                        WorkspaceData.RefreshScreen("selected item changed");
                    });
        }

        /// <summary>
        /// Saves the sort order, then schedules a Refresh through SetMaxi so the display list is
        /// rebuilt in the new order.
        /// </summary>
        private void OnSortByChanged(SortBy sortBy)
        {
            WorkspaceData.RunSlow(
             delegate
             {
                 The.Settings.SetSortBy(sortBy);
                 WorkspaceData.SetMaxi(() => Refresh(), null);
             });
        }

        /// <summary>
        /// The new filter is saved before Refresh runs, and Refresh reads it again from ItemList.
        /// </summary>
        private void OnCategoryFilterChanged()
        {
            WorkspaceData.RunSlow(
                        delegate
                        {
                            The.Settings.SetCategoryFilter(ItemList.CategoryFilter);
                            WorkspaceData.SetMaxi(() => Refresh(), null);
                        });
        }

        /// <summary>
        /// The three handlers are how WorkspaceItemList reports selection, sort and category-filter
        /// changes back; Screen is built last, after ItemList and the links exist.
        /// </summary>
        public WorkspaceMaxi(WorkspaceData workspaceData)
        {
            WorkspaceData = workspaceData ?? throw new ArgumentNullException(nameof(workspaceData));

            ItemList = new WorkspaceItemList(OnSelectedItemChanged, OnSortByChanged, OnCategoryFilterChanged);

            PinnedLinks.Add(AllItemsLink);
            PinnedLinks.Add(FavoritesLink);

            SecurityLinks = new[] { WatchtowerLink };

            Screen = new ScreenMaxi(this);
        }
        #endregion
    }
}
