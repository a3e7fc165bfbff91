using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    internal static class MenuItemExtensions
    {
        public static void Add(this MenuItem parent, string text, Func<Task> actionAsync)
        {
            var item = new MenuItem {Header = text};
            // The async handler is void-returning, so an exception from actionAsync is not
            // observed by the caller of Click.
            item.Click += async (_, __) =>
            {
                await actionAsync();
            };
            parent.Items.Add(item);
        }

        /// <summary>
        /// Forwards to the ItemCollection overload, so both place the new item in the same
        /// collection.
        /// </summary>
        public static void Add(this MenuItem parent, string text, Action action) =>
            Add(parent.Items, text, action);

        public static void Add(this ItemCollection items, string text, Action action)
        {
            var item = new MenuItem {Header = text, IsEnabled = true};
            item.Click += (_, __) => action();
            items.Add(item);
        }
    }
}
