/*
 * Builds the four link lists of the navigation pane from one pass over all items: pinned links,
 * category links, tag links and the Watchtower link. The constructor tallies totals, favorites,
 * flagged items, per-category counts and per-tag counts, then hands each tally to a static
 * builder. Each link's action only calls SetCategoryFilter with a filter string: null for all
 * items, a category uuid, a "~" keyword, or "tag:" plus the full tag path. Offline-change,
 * sync-error and trash counts come from the caller, not from the items.
 */
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.ObjectModel.Watchtower;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.OnePassword.UI.ViewModels
{
    internal sealed class LinksViewModel
    {
        /// <summary>
        /// Creates a view model from the provided items and various counts. Assumes that the collection of items
        /// includes everything (including trash and disabled accounts); no further filtering will be applied.
        /// </summary>
        public LinksViewModel(IEnumerable<Item> items, int offlineChangeCount, int syncErrorCount, int trashCount)
        {
            int allItemCount = 0;
            int favoriteItemCount = 0;
            int watchtowerItemCount = 0;
            var categoryCounts = new Dictionary<string, int>();
            var categoryByUuid = new Dictionary<string, CategoryRam>();
            var countByTags = new Dictionary<string, int>();

            foreach (var item in items)
            {
                // Counted before the null check, so items without data still count toward All
                // items while being skipped by every other tally.
                allItemCount++;

                // Binds itemData and skips the item when it is null.
                if (item.Data is var itemData && itemData == null)
                {
                    continue;
                }

                // Any non-zero favorite index marks a favorite.
                if (itemData.FavoriteIndex != 0)
                {
                    favoriteItemCount++;
                }

                if (itemData.WatchtowerMessage != null && itemData.WatchtowerMessage.Flag != Flag.None)
                {
                    watchtowerItemCount++;
                }

                if (itemData.Category != null)
                {
                    // Keeps the last CategoryRam seen for each uuid; it later supplies the plural
                    // title of the link.
                    categoryByUuid[itemData.Category.Uuid] = itemData.Category;
                    if (categoryCounts.TryGetValue(itemData.Category.Uuid, out var categoryCount))
                    {
                        categoryCounts[itemData.Category.Uuid] = categoryCount + 1;
                    }
                    else
                    {
                        categoryCounts[itemData.Category.Uuid] = 1;
                    }
                }

                if (itemData.Tags != null)
                {
                    // Distinct makes a tag repeated on one item count once, so tags a, a, b add
                    // one to a and one to b.
                    foreach (var tag in itemData.Tags.Distinct())
                    {
                        // A missing tag leaves tagCount at 0, so its first occurrence stores 1.
                        countByTags.TryGetValue(tag, out var tagCount);
                        tagCount++;
                        countByTags[tag] = tagCount;
                    }
                }
            }

            Pinned = CreatePinnedLinks(allItemCount, favoriteItemCount, offlineChangeCount, syncErrorCount);
            Category = CreateCategoryLinks(categoryCounts, categoryByUuid, trashCount);
            Tag = CreateTagLinks(countByTags);
            Security = CreateSecurityLinks(watchtowerItemCount);
        }

        public IEnumerable<LinkViewModel> Pinned { get; }
        public IEnumerable<LinkViewModel> Category { get; }
        public IEnumerable<LinkViewModel> Tag { get; }
        public IEnumerable<LinkViewModel> Security { get; }

        private static List<LinkViewModel> CreatePinnedLinks(int allItemCount, int favoriteItemCount, int offlineChangeCount, int syncErrorCount)
        {
            var pinnedLinks = new List<LinkViewModel>() {
                new LinkViewModel("|", 0, "All items", allItemCount, (viewModel) => viewModel.SetCategoryFilter(null)),
                new LinkViewModel("F", 0, "Favorites", favoriteItemCount, (viewModel) => viewModel.SetCategoryFilter("~favorites"))
            };

            // Offline changes and Sync errors appear only when their count is non-zero; All items
            // and Favorites always appear.
            if (offlineChangeCount != 0)
            {
                pinnedLinks.Add(new LinkViewModel("L", 0, "Offline changes", offlineChangeCount, (viewModel) => viewModel.SetCategoryFilter("~offlinechanges")));
            }

            if (syncErrorCount != 0)
            {
                pinnedLinks.Add(new LinkViewModel("K", 0, "Sync errors", syncErrorCount, (viewModel) => viewModel.SetCategoryFilter("~syncerrors")));
            }

            return pinnedLinks;
        }

        private static List<LinkViewModel> CreateCategoryLinks(Dictionary<string, int> categoryCounts, Dictionary<string, CategoryRam> categoryByUuid, int trashCount)
        {
            var categoryLinks = new List<LinkViewModel>();
            // The first four categories are always shown in this fixed order, even with a count of
            // 0; the next two only when some item has them.
            AddItem(CreateCategoryLink("001", true));
            AddItem(CreateCategoryLink("003", true));
            AddItem(CreateCategoryLink("002", true));
            AddItem(CreateCategoryLink("004", true));
            AddItem(CreateCategoryLink("005", false));
            AddItem(CreateCategoryLink("006", false));
            // CreateCategoryLink has removed each fixed uuid, so none is listed twice, and the
            // rest follow in the dictionary's enumeration order; the removals finish before this
            // loop because changing a dictionary during enumeration throws.
            foreach (var entry in categoryCounts)
            {
                // The remaining categories follow the ones established above.
                categoryLinks.Add(CreateCategoryLinkForCountedCategory(entry.Key, entry.Value));
            }
            // Trash is always last, uses the caller's trashCount, and is the only link with a
            // command.
            categoryLinks.Add(new LinkViewModel("Q", 0, "Trash", trashCount, (viewModel) => viewModel.SetCategoryFilter("~trash"), new[] { new LinkCommand("Empty Trash", LinkAction.EmptyTrash) }));

            return categoryLinks;

            void AddItem(LinkViewModel link)
            {
                if (link != null)
                {
                    categoryLinks.Add(link);
                }
            }

            LinkViewModel CreateCategoryLink(string categoryUuid, bool evenIfEmpty)
            {
                // An absent uuid yields a count of 0; the entry is removed either way.
                categoryCounts.TryGetValue(categoryUuid, out int categoryCount);
                categoryCounts.Remove(categoryUuid);
                if (evenIfEmpty || categoryCount > 0)
                {
                    return CreateCategoryLinkForCountedCategory(categoryUuid, categoryCount);
                }

                return null;
            }

            LinkViewModel CreateCategoryLinkForCountedCategory(string categoryUuid, int? count)
            {
                // A category seen among the items supplies its PluralName; otherwise, as for a
                // fixed category with no items, a default title is used.
                var title = categoryByUuid.TryGetValue(categoryUuid, out var categoryRam) ?
                    categoryRam.PluralName
                    : GetDefaultCategoryTitle(categoryUuid);

                return new LinkViewModel(LinkViewModel.GetCategoryGlyphForDarkBackground(categoryUuid), 0, title, count, (viewModel) => viewModel.SetCategoryFilter(categoryUuid));
            }
        }

        private static string GetDefaultCategoryTitle(string categoryUuid)
        {
            switch (categoryUuid)
            {
                case "001":
                    return "Logins"; // login
                case "003":
                    return "Secure Notes"; // secure note
                case "002":
                    return "Credit Cards"; // credit card
                case "004":
                    return "Identities"; // identity
                default:
                    // Uuids without a default title show the uuid itself.
                    return categoryUuid;
            }
        }

        private static List<LinkViewModel> CreateTagLinks(Dictionary<string, int> countByTags)
        {
            // Tag sublinks are identified by their level, which describes how many separator levels precede their title.

            var tagLinks = new List<LinkViewModel>();
            // Only the first character of the separator splits tag paths; a null or empty
            // separator leaves every tag at level 0 with its full text.
            var separator = The.Options.TagLevelSeparator;
            var hasSeparator = !String.IsNullOrEmpty(separator);

            // Sorted by the full tag path using the default string comparison.
            foreach (var entry in from entry in countByTags
                                  orderby entry.Key
                                  select entry)
            {
                var title = entry.Key;
                var level = 0;

                if (hasSeparator)
                {
                    var lastSeparator = title.LastIndexOf(separator[0]);
                    if (lastSeparator >= 0 && lastSeparator < title.Length)
                    {
                        // The level counts every separator character in the tag and the title
                        // keeps only the part after the last one; with separator "/",
                        // "work/projects/a" gives level 2 and title "a".
                        level = title.Count(x => x == separator[0]);
                        title = title.Substring(lastSeparator + 1);
                    }
                }

                // The filter uses the full tag path, not the shortened title.
                var fullTag = entry.Key;
                tagLinks.Add(new LinkViewModel("P", level, title, entry.Value, (viewModel) => viewModel.SetCategoryFilter("tag:" + fullTag)));
            }

            return tagLinks;
        }

        private static List<LinkViewModel> CreateSecurityLinks(int watchtowerItemCount)
        {
            // A single Watchtower link counting the items whose Watchtower flag is not None.
            return new List<LinkViewModel>() {
                new LinkViewModel("R", 0, "Watchtower", watchtowerItemCount, (viewModel) => viewModel.SetCategoryFilter("~watchtower"))
            };
        }
    }
}
