using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The item list's rules (filters, search, sort and groups, and the match of an item to a
    /// browser page), which need neither WPF nor the workspace's state, and the screen refresh
    /// that builds the item lists with them.
    /// </summary>
    internal sealed partial class WorkspaceData
    {
        #region Item list

        /// <summary>
        /// Shows a change. Its callers change what the item lists are built from (a filter, the
        /// category, the compilation, the browser page, the items), so both windows' lists are
        /// built again, on the calling (workspace) thread, before the screen copies them.
        /// </summary>
        public void RefreshScreen(string reason)
        {
            Maxi.Refresh();
            Mini.RefreshItemList();
            _ = RefreshScreenAsync();
        }

        /// <summary>
        /// Shows a change to the workspace's items. The lists are built from the screen's items,
        /// so the screen copies the change first; then both windows' lists are built again.
        /// </summary>
        public async Task RefreshItemsAsync(string reason)
        {
            await RefreshScreenAsync();
            RefreshScreen(reason);
        }

        /// <summary>
        /// The item list as shown: each group header (ImItemGroup) followed by its items. The
        /// category filter picks favorites, watchtower alerts, offline changes, sync errors, a tag
        /// ("tag:" + tag, "tag:" alone for untagged items) or a category; the item filter is matched
        /// against the item's text (title, URLs and the rest); the sort decides the groups. In the
        /// compact window at a browser page, logins are grouped by how well they match the page.
        /// A group equal to one of the previous list is kept, so the list view keeps its header.
        /// </summary>
        public static List<object> CreateDisplayList(IEnumerable<ScreenItem> items, SortBy sortBy, string categoryFilter, string itemFilter, Uri browserUri, IEnumerable<object> previousDisplayList)
        {
            var previousGroups = previousDisplayList?.OfType<ImItemGroup>().ToList() ?? new List<ImItemGroup>();
            var displayList = new List<object>();
            foreach (var group in CreateItemGroups(items, sortBy, categoryFilter, itemFilter, browserUri))
            {
                var groupItems = group.Items.ToList();
                if (groupItems.Count == 0)
                {
                    continue;
                }
                var newGroup = new ImItemGroup(group.Title, groupItems, group.Role);
                displayList.Add(previousGroups.FirstOrDefault(x => ItemGroupComparer.Instance.Equals(x, newGroup)) ?? newGroup);
                displayList.AddRange(groupItems);
            }
            return displayList;
        }

        private static IEnumerable<ImItemGroup> CreateItemGroups(IEnumerable<ScreenItem> items, SortBy sortBy, string categoryUuid, string itemFilter, Uri browserUri)
        {
            var isItemFilterSet = !string.IsNullOrWhiteSpace(itemFilter);
            var doGroupByEverything = categoryUuid == "001" && browserUri != null;

            switch (categoryUuid)
            {
                case "~favorites":
                    items = items.Where(item => item.IsFavorite);
                    break;
                case "~watchtower":
                    items = items.Where(item => item.WatchtowerMessage != null && item.WatchtowerMessage.Flag != WatchtowerFlags.None);
                    break;
                case "~offlinechanges":
                    items = items.Where(item => item.IsChanged);
                    break;
                case "~syncerrors":
                    items = items.Where(item => item.IsRefused);
                    break;
                case null:
                    break;
                default:
                    if (categoryUuid.StartsWith("tag:"))
                    {
                        var tag = categoryUuid.Substring(4);
                        items = items.Where(item => HasTag(item.Tags, tag));
                    }
                    else if (doGroupByEverything && !isItemFilterSet)
                    {
                        items = items.Where(item => item.Category?.CategoryUuid == categoryUuid || item.Category?.CategoryUuid == "005");
                    }
                    else
                    {
                        items = items.Where(item => item.Category?.CategoryUuid == categoryUuid);
                    }
                    break;
            }

            if (doGroupByEverything)
            {
                var pageDomains = browserUri.GetNakedDomains();
                if (pageDomains.Length > 1 || (pageDomains.Length == 1 && pageDomains[0] != "" && pageDomains[0] != "newtab"))
                {
                    if (isItemFilterSet)
                    {
                        items = FilterItemsByText(items, itemFilter).ToList();
                        return new[]
                        {
                            new ImItemGroup("Login using", FilterByDomain(items, browserUri, pageDomains).Select(x => x.Item), ItemGroupRole.None),
                            new ImItemGroup("Show Login", items.OrderBy(item => item.Title), ItemGroupRole.None),
                        };
                    }

                    // GroupBy keeps the order in which keys first appear, so exact matches come
                    // first.
                    return FilterByDomain(items, browserUri, pageDomains)
                        .GroupBy(x => x.IsExactMatch, x => x.Item)
                        .Select(g => new ImItemGroup(g.Key ? "Exact match" : "Close match", g, g.Key ? ItemGroupRole.ExactMatch : ItemGroupRole.CloseMatch))
                        .ToList();
                }
            }

            if (isItemFilterSet)
            {
                items = FilterItemsByText(items, itemFilter);
            }

            return GroupItems(items, sortBy);
        }

        /// <summary>
        /// "tag:" alone stands for untagged items. Any other tag matches in full, as the tag links
        /// name it.
        /// </summary>
        private static bool HasTag(string[] tags, string tag)
        {
            if (tag.Length == 0)
            {
                return tags == null || tags.Length == 0;
            }

            return tags != null && tags.Contains(tag);
        }

        private static IEnumerable<ScreenItem> FilterItemsByText(IEnumerable<ScreenItem> items, string itemFilter)
        {
            var matcher = new StringMatcher(itemFilter, 50);
            return items.Where(item => matcher.IsMatching(item.GetWorkspace().AllText ?? item.Title));
        }

        private static IEnumerable<ImItemGroup> GroupItems(IEnumerable<ScreenItem> items, SortBy sortBy)
        {
            switch (sortBy)
            {
                case SortBy.Created:
                    return GroupByMonth(items, item => item.CreatedAt);
                case SortBy.Modified:
                    return GroupByMonth(items, item => item.UpdatedAt);
                case SortBy.Vault:
                    return items
                        .OrderBy(item => item.Title)
                        .GroupBy(item => item.Vault)
                        .OrderBy(g => g.Key?.TitleWithAccount)
                        .Select(g => new ImItemGroup(g.Key?.TitleWithAccount, g, ItemGroupRole.None))
                        .ToList();
                case SortBy.Category:
                    return items
                        .OrderBy(item => item.Category?.PluralName)
                        .ThenBy(item => item.Title)
                        .GroupBy(item => item.Category?.PluralName)
                        .Select(g => new ImItemGroup(g.Key, g, ItemGroupRole.None))
                        .ToList();
                default:
                    // By title, in groups of the first letter; untitled items form a group of
                    // their own.
                    return items
                        .OrderBy(item => item.Title)
                        .GroupBy(item => char.ToUpper((item.Title ?? "").FirstOrDefault()))
                        .Select(g => new ImItemGroup(g.Key == '\0' ? "" : g.Key.ToString(), g, ItemGroupRole.None))
                        .ToList();
            }
        }

        /// <summary>
        /// Newest first, in groups of a month such as "Mar 2024"; items without a date form a group
        /// with an empty title at the end.
        /// </summary>
        private static IEnumerable<ImItemGroup> GroupByMonth(IEnumerable<ScreenItem> items, Func<ScreenItem, long> getSeconds)
        {
            return items
                .Select(item => new { item, seconds = getSeconds(item) })
                .OrderByDescending(a => a.seconds)
                .Select(a => new { a.item, date = a.seconds != 0 ? UnixSeconds.ToDateTimeOffset(a.seconds) : null })
                .GroupBy(a => (month: a.date.HasValue ? a.date.Value.Year * 12 + a.date.Value.Month : 0, label: a.date?.ToString("MMM yyyy") ?? ""), a => a.item)
                .OrderByDescending(g => g.Key.month)
                .Select(g => new ImItemGroup(g.Key.label, g, ItemGroupRole.None))
                .ToList();
        }

        private static IEnumerable<FillSuggestion> FilterByDomain(IEnumerable<ScreenItem> items, Uri browserUri, string[] pageDomains)
        {
            return items
                .Where(item => !item.IsTrashed && (item.Category?.CategoryUuid == "001" || item.Category?.CategoryUuid == "005"))
                .Select(item => FindMatch(item, browserUri, pageDomains))
                .Where(suggestion => suggestion.Rank >= 0)
                .OrderByDescending(suggestion => suggestion.IsExactMatch)
                .ThenByDescending(suggestion => suggestion.Rank)
                .ThenBy(suggestion => suggestion.Item.Title)
                .ToList();
        }

        /// <summary>
        /// How well an item fits the page: rank 0 and exact for the same host (or when the page has
        /// at most one domain label, any item URL), a higher rank for the same naked domain, -1 for
        /// no match. Favorites and compatible schemes rank higher.
        /// </summary>
        public static FillSuggestion FindMatch(ScreenItem item, Uri uri, string[] pageDomains)
        {
            if (pageDomains.Length <= 1)
            {
                foreach (var url in item.Urls)
                {
                    if (Uri.TryCreate(url.Url, UriKind.Absolute, out var itemUri))
                    {
                        return new FillSuggestion(item, itemUri, 0, true);
                    }
                }
                return new FillSuggestion(item, null, -1, false);
            }

            foreach (var url in item.Urls.ToList())
            {
                if (!Uri.TryCreate(url.Url, UriKind.Absolute, out var itemUri) && !Uri.TryCreate("https://" + url.Url, UriKind.Absolute, out itemUri))
                {
                    continue;
                }

                if (IsCompatibleScheme(uri, itemUri, out var extraRank))
                {
                    extraRank += (item.IsFavorite ? 1000f : 0f) * 1000;
                    if (itemUri.Authority == uri.Authority)
                    {
                        return new FillSuggestion(item, itemUri, 0 + extraRank, true);
                    }

                    if (url.NakedDomain != null && url.NakedDomain.Split('.').SequenceEqual(pageDomains))
                    {
                        return new FillSuggestion(item, itemUri, pageDomains.Length * 100 + extraRank, false);
                    }
                }
            }

            return new FillSuggestion(item, null, -1, false);
        }

        /// <summary>
        /// The same scheme, or http against https either way (ranked 1 and 2).
        /// </summary>
        private static bool IsCompatibleScheme(Uri pageUri, Uri itemUri, out float extraRank)
        {
            extraRank = 0;
            if (itemUri.Scheme == pageUri.Scheme)
            {
                return true;
            }
            if ("http".Equals(itemUri.Scheme, StringComparison.OrdinalIgnoreCase) && "https".Equals(pageUri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                extraRank = 1;
                return true;
            }
            if ("https".Equals(itemUri.Scheme, StringComparison.OrdinalIgnoreCase) && "http".Equals(pageUri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                extraRank = 2;
                return true;
            }
            return false;
        }

        #endregion
    }
}
