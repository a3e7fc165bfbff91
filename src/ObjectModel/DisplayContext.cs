using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// What the item list shows: the filters and order its screen sets, the items they leave,
	/// and the current item. A change of filter takes effect at the next RefreshIfPending.
	/// </summary>
	internal sealed class DisplayContext
	{
		private bool IsRefreshPending = true;
		private List<Item> _Items = new List<Item>();

		public DisplayContext()
		{
			FilterByVaultId.CollectionChanged += (sender, e) => IsRefreshPending = true;
		}

		public ItemDisplayModes DisplayMode { get; set; }

		/// <summary>
		/// The vaults whose items are shown; all vaults when empty.
		/// </summary>
		public ObservableCollection<long> FilterByVaultId { get; } = new ObservableCollection<long>();

		private bool _ShowFavoritesOnly;
		public bool ShowFavoritesOnly { get => _ShowFavoritesOnly; set => Set(ref _ShowFavoritesOnly, value); }

		private bool _ShowTrashed;
		/// <summary>
		/// Shows the trashed items instead of the others.
		/// </summary>
		public bool ShowTrashed { get => _ShowTrashed; set => Set(ref _ShowTrashed, value); }

		private bool _ShowRefused;
		public bool ShowRefused { get => _ShowRefused; set => Set(ref _ShowRefused, value); }

		private bool _ShowChanged;
		public bool ShowChanged { get => _ShowChanged; set => Set(ref _ShowChanged, value); }

		private string _CategoryUuid;
		public string CategoryUuid { get => _CategoryUuid; set => Set(ref _CategoryUuid, value); }

		private string _FilterByTag;
		public string FilterByTag { get => _FilterByTag; set => Set(ref _FilterByTag, value); }

		private string _FilterText;
		public string FilterText { get => _FilterText; set => Set(ref _FilterText, value); }

		private SortRule _SortRule;
		/// <summary>
		/// Null orders the items by title.
		/// </summary>
		public SortRule SortRule { get => _SortRule; set => Set(ref _SortRule, value); }

		public IEnumerable<Item> Items => _Items;

		public Item CurrentItem { get; set; }

		/// <summary>
		/// Filters and orders the items of the item manager again when a filter has changed since
		/// the last time.
		/// </summary>
		public void RefreshIfPending()
		{
			if (!IsRefreshPending)
			{
				return;
			}
			IsRefreshPending = false;

			var items = The.ItemManager.GetAllItems().Where(x => x.Data != null && IsShown(x.Data)).ToList();
			items.Sort((a, b) => SortRule?.CompareItems(a.Data, b.Data) ?? string.Compare(a.Data.Title, b.Data.Title, StringComparison.CurrentCultureIgnoreCase));
			_Items = items;
		}

		private bool IsShown(ItemData item)
		{
			return item.IsTrashed == ShowTrashed
				&& (!ShowFavoritesOnly || item.FavoriteIndex != 0)
				&& (!ShowRefused || item.IsRefused)
				&& (!ShowChanged || item.IsChanged)
				&& (CategoryUuid == null || item.Category.Uuid == CategoryUuid)
				&& (FilterByTag == null || (item.Tags?.Contains(FilterByTag) ?? false))
				&& (string.IsNullOrEmpty(FilterText) || (item.AllText ?? item.Title ?? "").IndexOf(FilterText, StringComparison.CurrentCultureIgnoreCase) >= 0)
				&& (FilterByVaultId.Count == 0 || FilterByVaultId.Contains(item.Vault.Id));
		}

		private void Set<T>(ref T field, T value)
		{
			if (!EqualityComparer<T>.Default.Equals(field, value))
			{
				field = value;
				IsRefreshPending = true;
			}
		}
	}
}
