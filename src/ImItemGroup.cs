/*
 * Describes a titled group of screen items with a role, and supplies a comparer under which two
 * groups are equal when role, title and item sequence all match in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.OnePassword
{
    internal sealed class ImItemGroup
    {
        public string Title { get; }

        [Obsolete("fix SelectDisplayList() and kill it")]
        public IEnumerable<ScreenItem> Items { get; }

        public ItemGroupRole Role { get; }

        public ImItemGroup(string title, IEnumerable<ScreenItem> items, ItemGroupRole role = ItemGroupRole.None)
        {
            Title = title;
            Items = items;
            Role = role;
        }
    }

    internal sealed class ItemGroupComparer : IEqualityComparer<ImItemGroup>
    {
        public static readonly IEqualityComparer<ImItemGroup> Instance = new ItemGroupComparer();

        private ItemGroupComparer()
        {
        }

        /// <summary>
        /// Items are compared element by element in order, so the same items in a different order
        /// make two groups unequal.
        /// </summary>
        public bool Equals(ImItemGroup x, ImItemGroup y) => x.Role == y.Role && x.Title == y.Title && x.Items.SequenceEqual(y.Items);

        public int GetHashCode(ImItemGroup obj) => obj.GetHashCode();
    }
}
