/*
 * Orders item list entries newest first by a Unix-seconds timestamp, breaks ties by title, and
 * puts them into month groups labelled like "MMM yyyy". Subclasses pick the timestamp (creation or
 * update time), and the base turns it into an integer month key whose groups sort in descending
 * order.
 */
using System;

namespace TalroNix.OnePassword.ObjectModel
{
    /// <summary>
    ///     Sorts ItemData ListItems using a fixed time conceptually bucketed into fixed months and years.
    /// </summary>
    internal abstract class TimeSortRule : SortRule
    {
        protected abstract long GetDateTimeOffset(ItemData item);

        /// <summary>
        /// The group key counts months as Year*12+Month, so December of year Y (Y*12+12) and
        /// January of Y+1 (Y*12+13) sit one apart. A null converted time gives key 0, and a zero
        /// timestamp gets an empty label.
        /// </summary>
        public override string GetGroupKey(ItemData item, out object groupKey)
        {
            var dateTimeOffset = GetDateTimeOffset(item);
            var dateTime = UnixSeconds.ToDateTimeOffset(dateTimeOffset);
            groupKey = dateTime?.Year * 12 + dateTime?.Month ?? 0;
            return dateTimeOffset == 0 ? string.Empty : dateTime?.ToString("MMM yyyy") ?? string.Empty;
        }

        public override int CompareGroupKey(object a, object b)
        {
            // The reversed comparison puts later months first, and any key that is not an int
            // compares as equal.
            return a is int x && b is int y ? y.CompareTo(x) : 0;
        }
    }

    /// <summary>
    ///     Sorts ListItems by the time they were created.
    /// </summary>
    internal class TimeCreatedSortRule : TimeSortRule
    {
        public override int CompareItems(ItemData a, ItemData b)
        {
            var x = b.CreatedAt.CompareTo(a.CreatedAt);
            if (x == 0)
            {
                x = string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase);
            }

            return x;
        }

        protected override long GetDateTimeOffset(ItemData item)
        {
            return item?.CreatedAt ?? 0;
        }
    }

    /// <summary>
    ///     Sorts ListItems by the time they were updated.
    /// </summary>
    internal class TimeUpdatedSortRule : TimeSortRule
    {
        public override int CompareItems(ItemData a, ItemData b)
        {
            var x = b.UpdatedAt.CompareTo(a.UpdatedAt);
            if (x == 0)
            {
                x = string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase);
            }

            return x;
        }

        protected override long GetDateTimeOffset(ItemData item)
        {
            return item?.UpdatedAt ?? 0;
        }
    }
}
