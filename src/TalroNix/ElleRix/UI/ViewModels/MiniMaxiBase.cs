/*
 * Holds the scope and item list shared by view models that subclasses drive through the abstract
 * setters, plus a static pipeline that turns raw items into titled groups for display.
 * CreateItemGroups first narrows items by a category key: a "~" key, a "tag:" key or a plain
 * category uuid. It then either ranks logins against the browser page through FilterByDomain,
 * FindMatch and IsCompatibleScheme, or applies the text filter and groups by the chosen sort
 * order. Each instance takes the next Id from a static counter shared across all subclasses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using TalroNix.Manticore;
using TalroNix.ElleRix.Browsers;
using TalroNix.ElleRix.ObjectModel;
using TalroNix.ElleRix.Rams;

namespace TalroNix.ElleRix.UI.ViewModels
{
	abstract class MiniMaxiBase
	{
		/// <summary>
		/// The field initializer runs on each construction, so the first instance gets 1, the next
		/// 2, and so on.
		/// </summary>
		public readonly int Id = ++NextId;
		private static int NextId;

		public ScopeViewModel Scope { get; }

		public ItemListViewModel ItemList { get; }

		/// <summary>
		/// Reads Scope.Active on every access, so the placeholder follows whichever scope is active
		/// at the time.
		/// </summary>
		public string ItemsSearchPlaceholder => $"Search {this.Scope.Active.Title}";

		protected MiniMaxiBase(ScopeViewModel scopes, ItemListViewModel itemList)
		{
			// Both dependencies are required; a null argument throws before the object is usable.
			this.Scope = scopes ?? throw new ArgumentNullException(nameof(scopes));
			this.ItemList = itemList ?? throw new ArgumentNullException(nameof(itemList));
		}

		public abstract void SetScopeFilter(string scopeFilter);

		public abstract void SetActiveScope(AccountVaultScope scope);

		public abstract void SetItemFilter(string itemFilter);

		public abstract void SetSelectedItemId(long selectedItemId);

		public abstract void ActivateItem(Item item);

		public override string ToString()
		{
			return ""
				+ $"Scopes {Scope}\n"
				+ $"ItemList {ItemList}\n"
			;
		}

		/// <summary>
		/// Only the domain branch with a text filter materializes items; the other branches return
		/// lazy sequences that run when enumerated.
		/// </summary>
		protected static IEnumerable<ItemGroupViewModel> CreateItemGroups(
			IEnumerable<Item> items,
			SortBy sortBy,
			string categoryUuid,
			string itemFilter,
			Uri browserUri
		)
		{
			var isItemFilterSet = !string.IsNullOrWhiteSpace(itemFilter);
			// Domain ranking applies only to category "001" when a page URI is known.
			var doGroupByEverything = categoryUuid == "001" && browserUri != null;

			switch (categoryUuid)
			{
				case "~favorites":

					// An item with null Data gives null here, and null != 0 is true, so such items
					// are kept.
					items = items.Where(item => item.Data?.FavoriteIndex != 0);
					break;

				case "~watchtower":

					// Drops items whose Data, message or flag is null, as well as those flagged
					// None.
					items = items
						.Select(item => new
						{
							item,
							flag = item.Data?.WatchtowerMessage?.Flag
						})
						.Where(a => a.flag.HasValue && a.flag.Value != WatchtowerFlags.None)
						.Select(a => a.item)
					;
					break;

				case "~offlinechanges":

					// Null Data counts as unchanged and is dropped.
					items = items.Where(item => item.Data?.IsChanged ?? false);
					break;

				case "~syncerrors":

					items = items.Where(item => item.Data?.IsRefused ?? false);
					break;

				case null:

					break;

				default:

					if (categoryUuid.StartsWith("tag:"))
					{
						// For example, "tag:work" becomes "work", and tags must match it exactly,
						// case included.
						var tagValue = categoryUuid.Substring(4);
						items = items
							.Select(item => new {
								item,
								tags = item.Data?.Tags
							})
							.Where(a => (a.tags != null) && a.tags.Contains(tagValue, StringComparer.Ordinal))
							.Select(a => a.item)
						;
					}
					else if (doGroupByEverything && !isItemFilterSet)
					{
						// Items in category "005" are mixed in only when there is no text filter.
						// With a filter, the groups below hold category items alone.
						items = items.Where(item => item.Data?.Category?.Uuid == categoryUuid || item.Data?.Category?.Uuid == "005");
					}
					else
					{
						// Plain category key: keep only items whose category uuid equals it.
						items = items.Where(item => item.Data?.Category?.Uuid == categoryUuid);
					}
					break;
			}

			if (doGroupByEverything)
			{
				var domains = browserUri.GetNakedDomains();
				// Pages such as "newtab" or an empty host fail this check and fall through to
				// ordinary text filtering and grouping.
				if (CanFilterByDomains(domains))
				{
					if (isItemFilterSet)
					{
						// Materialized because the list is enumerated twice below, which avoids
						// running the matcher twice.
						items = FilterItemsByText(items, itemFilter).ToList();
						return new[] {
							new ItemGroupViewModel("Login using", FilterByDomain(items, browserUri, domains).Select(x => x.Item1), ItemGroupRole.None),
							new ItemGroupViewModel("Show Login", GetItemViewModels(items), ItemGroupRole.None),
						};
					}

					// Without a text filter, only domain-ranked logins are shown, split into exact
					// and close groups.
					return GroupItemsFilteredByDomain(items, browserUri, domains);
				}
			}

			if (isItemFilterSet)
			{
				items = FilterItemsByText(items, itemFilter);
			}

			return GroupItems(items, sortBy);
		}

		/// <summary>
		/// Returns rank -1 for no match. With at most one page domain part, the first absolute URL
		/// wins with rank 0 and exact. Otherwise, a matching authority is exact with rank
		/// extraRank, while equal naked-domain parts rank parts*100 + extraRank. For example,
		/// ["example","com"] matched by an http URL on an https page, with FavoriteIndex 2, gives
		/// 200 + 1 + 2000 = 2201.
		/// </summary>
		protected static FillSuggestion FindMatch(ItemData item, Uri uri, string[] pageDomains)
		{
			if (pageDomains.Length <= 1)
			{
				foreach (var urlItem in item.Urls)
				{
					if (Uri.TryCreate(urlItem.Url, UriKind.Absolute, out var itemUri))
					{
						return new FillSuggestion(item, itemUri, 0, true);
					}
				}

				return new FillSuggestion(item, null, -1, false);
			}
			else
			{
				var urlItems = item.Urls.ToList();
				foreach (var urlItem in urlItems)
				{
					if (
						!Uri.TryCreate(urlItem.Url, UriKind.Absolute, out var itemUri) &&
						!Uri.TryCreate("https://" + urlItem.Url, UriKind.Absolute, out itemUri)
					)
					{
						continue;
					}

					if (IsCompatibleScheme(uri, itemUri, out var extraRank))
					{
						// The favorite bonus, 1000 per index step, outweighs any domain score of
						// fewer than ten parts.
						extraRank += ((float)item.FavoriteIndex) * 1000;
						if (itemUri.Authority == uri.Authority)
						{
							return new FillSuggestion(item, itemUri, 0 + extraRank, true);
						}

						if (urlItem.NakedDomain != null)
						{
							var itemDomains = urlItem.NakedDomain.Split('.');
							if (itemDomains.SequenceEqual(pageDomains))
							{
								return new FillSuggestion(item, itemUri, pageDomains.Length * 100 + extraRank, false);
							}
						}
					}
				}
			}

			// Reached when no URL gives a compatible scheme with a matching authority or domain.
			return new FillSuggestion(item, null, -1, false);
		}

		/// <summary>
		/// The same scheme adds 0, an http item on an https page adds 1 and an https item on an
		/// http page adds 2. Any other pairing is incompatible.
		/// </summary>
		protected static bool IsCompatibleScheme(Uri pageUri, Uri itemUri, out float extraRank)
		{
			extraRank = 0;
			if (itemUri.Scheme == pageUri.Scheme)
			{
				return true;
			}
			else if (
				"http".Equals(itemUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
				"https".Equals(pageUri.Scheme, StringComparison.OrdinalIgnoreCase)
			)
			{
				extraRank = 1;
				return true;
			}
			else if (
				"https".Equals(itemUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
				"http".Equals(pageUri.Scheme, StringComparison.OrdinalIgnoreCase)
			)
			{
				extraRank = 2;
				return true;
			}

			return false;
		}

		private static bool CanFilterByDomains(string[] pageDomains)
		{
			// True for multi-part domains, or for a single part that is neither empty nor
			// "newtab".
			return
				pageDomains.Length > 1 ||
				(pageDomains.Length == 1 && pageDomains[0] != "" && pageDomains[0] != "newtab")
			;
		}

		/// <summary>
		/// Items with null Data are dropped before matching their AllText.
		/// </summary>
		private static IEnumerable<Item> FilterItemsByText(IEnumerable<Item> items, string itemFilter)
		{
			var itemMatcher = new StringMatcher(itemFilter, 50);
			return items
				.Select(item => new { item, itemData = item.Data })
				.Where(a => a.itemData != null)
				.Where(a => itemMatcher.IsMatching(a.itemData.AllText))
				.Select(a => a.item)
			;
		}

		/// <summary>
		/// Created and Modified both sort newest first and group by month. The key Year*12+Month
		/// increases with time, and an item with zero seconds gets an empty label.
		/// </summary>
		private static IEnumerable<ItemGroupViewModel> GroupItems(
			IEnumerable<Item> items,
			SortBy sortBy
		)
		{
			switch (sortBy)
			{
			case SortBy.Created:
				{
					return items
						.Select(item => new { item, itemViewModel = new ItemViewModel(item.Id, item.Data) })
						.Select(a => new { a, seconds = a.item.Data?.CreatedAt ?? 0 })
						.OrderByDescending(a => a.seconds)
						.Select(a => new { a, dateTimeOffset = a.seconds.ToDateTimeOffset() })
						.Select(a => new { a, month = a.dateTimeOffset.HasValue ? a.dateTimeOffset.Value.Year * 12 + a.dateTimeOffset.Value.Month : 0 })
						.Select(a => new { a, monthLabel = ((a.a.a.seconds != 0) ? a.a.dateTimeOffset?.ToString("MMM yyyy") : "") ?? "" })
						.Select(a => new { month = a.a.month, monthLabel = a.monthLabel, itemViewModel = a.a.a.a.a.itemViewModel })
						.GroupBy(a => (a.month, a.monthLabel), a => a.itemViewModel)
						.OrderByDescending(g => g.Key.month)
						.Select(g => new ItemGroupViewModel(g.Key.monthLabel, g, ItemGroupRole.None))
					;
				}
			case SortBy.Modified:
				{
					return items
						.Select(item => new { item, itemViewModel = new ItemViewModel(item.Id, item.Data) })
						.Select(a => new {a, seconds = a.item.Data?.UpdatedAt ?? 0 })
						.OrderByDescending(a => a.seconds)
						.Select(a => new { a, dateTimeOffset = a.seconds.ToDateTimeOffset() })
						.Select(a => new { a, month = a.dateTimeOffset.HasValue ? a.dateTimeOffset.Value.Year * 12 + a.dateTimeOffset.Value.Month : 0 })
						.Select(a => new { a, monthLabel = ((a.a.a.seconds != 0) ? a.a.dateTimeOffset?.ToString("MMM yyyy") : "") ?? "" })
						.Select(a => new { month = a.a.month, monthLabel = a.monthLabel, itemViewModel = a.a.a.a.a.itemViewModel })
						.GroupBy(a => (a.month, a.monthLabel), a => a.itemViewModel)
						.OrderByDescending(g => g.Key.month)
						.Select(g => new ItemGroupViewModel(g.Key.monthLabel, g, ItemGroupRole.None))
					;
				}
			// Sorting by title before GroupBy keeps titles ordered inside each group, since
			// GroupBy preserves source order. The groups are then ordered by vault title, and
			// items with null Data fall under a null key.
			case SortBy.Vault:
				{
					return items
						.Select(item => new { item, vaultData = item.Data?.Vault.Data })
						.Select(a => new { a, itemViewModel = new ItemViewModel(a.item.Id, a.item.Data) })
						.OrderBy(a => a.itemViewModel.Title)
						.GroupBy(a => a.a.vaultData, a => a.itemViewModel)
						.Select(g => new { g, vaultTitle = g.Key?.TitleWithAccount })
						.OrderBy(a => a.vaultTitle)
						.Select(a => new ItemGroupViewModel(a.vaultTitle, a.g, ItemGroupRole.None))
					;
				}
			// Groups are keyed by both uuid and plural name, so two categories sharing a plural
			// name stay separate.
			case SortBy.Category:
				{
					return items
						.Select(item => new { item, category = item.Data?.Category })
						.Select(a => new { a, itemViewModel = new ItemViewModel(a.item.Id, a.item.Data) })
						.OrderBy(a => a.a.item.Data?.Category?.PluralName)
						.ThenBy(a => a.itemViewModel.Title)
						.GroupBy(a => (uuid: a.a.category?.Uuid, pluralName: a.a.category?.PluralName), a => a.itemViewModel)
						.OrderBy(a => a.Key.pluralName)
						.Select(g => new ItemGroupViewModel(g.Key.pluralName, g, ItemGroupRole.None));
					;
				}
			// Title, like any unlisted value, falls through to the alphabetical grouping below.
			case SortBy.Title:
				{
					break;
				}
			}

			return items
				.Select(item => new { item, itemViewModel = new ItemViewModel(item.Id, item.Data) })
				.OrderBy(a => a.itemViewModel.Title)
				.GroupBy(a =>
					{
						var s = a.itemViewModel.Title ?? "";
						// An empty or null title yields '\0', so such items form their own group.
						var c =  char.ToUpper(s.FirstOrDefault());
						return c;
					},
					a => a.itemViewModel
				)
				.Select(g => new ItemGroupViewModel(g.Key.ToString(), g, ItemGroupRole.None))
			;
		}

		/// <summary>
		/// Used for the "Show Login" group: text-matched items ordered by title alone.
		/// </summary>
		private static IEnumerable<ItemViewModel> GetItemViewModels(IEnumerable<Item> items)
		{
			return items
				.Select(item => new { item, itemViewModel = new ItemViewModel(item.Id, item.Data) })
				.OrderBy(a => a.itemViewModel.Title)
				.Select(a => a.itemViewModel)
			;
		}

		private static IEnumerable<(ItemViewModel, bool)> FilterByDomain(
			IEnumerable<Item> items,
			Uri browserUri,
			string[] pageDomains
		)
		{
			// Keeps non-trashed items in "001" or "005" with a non-negative rank. They are ordered
			// exact first, then by higher rank, then by title.
			return items
				.Select(item => new { item, itemData = item.Data })
				.Where(a => a.itemData != null)
				.Where(a =>
					!a.itemData.IsTrashed &&
					(a.itemData.Category?.Uuid == "001" || a.itemData.Category?.Uuid == "005")
				)
				.Select(a => new { a, suggestion = FindMatch(a.itemData, browserUri, pageDomains) })
				.Where(a => a.suggestion.Rank >= 0)
				.Select(a => new { a, itemViewModel = new ItemViewModel(a.a.item.Id, a.a.itemData) })
				.OrderByDescending(a => a.a.suggestion.IsExactMatch)
				.ThenByDescending(a => a.a.suggestion.Rank)
				.ThenBy(a => a.itemViewModel.Title)
				.Select(a => (a.itemViewModel, a.a.suggestion.IsExactMatch))
			;
		}

		private static IEnumerable<ItemGroupViewModel> GroupItemsFilteredByDomain(
			IEnumerable<Item> items,
			Uri browserUri,
			string[] pageDomains
		)
		{
			// The input is ordered exact first and GroupBy keeps first-seen key order, so "Exact
			// match" precedes "Close match" when both exist.
			return FilterByDomain(items, browserUri, pageDomains)
				.GroupBy(item => item.Item2, item => item.Item1)
				.Select(g => new ItemGroupViewModel(g.Key ? "Exact match" : "Close match", g, g.Key ? ItemGroupRole.Top : ItemGroupRole.Bottom));
		}
	}
}
