namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// How a list of items is ordered and grouped.
	/// </summary>
	internal abstract class SortRule
	{
		public abstract int CompareItems(ItemData a, ItemData b);

		/// <summary>
		/// The label of the item's group, and in groupKey the key the groups are ordered by.
		/// </summary>
		public abstract string GetGroupKey(ItemData item, out object groupKey);

		public abstract int CompareGroupKey(object a, object b);

		/// <summary>
		/// The rule a "sort" value names, as the settings write it ("created", "modified"); null
		/// for any other value, which leaves items in title order.
		/// </summary>
		public static SortRule Get(string value)
		{
			switch (value?.ToLowerInvariant())
			{
				case "created":
					return new TimeCreatedSortRule();
				case "modified":
					return new TimeUpdatedSortRule();
				default:
					return null;
			}
		}
	}
}
