/*
 * Code-behind for a sidebar that lists NavLink items, with two dependency properties, the links
 * and a collapsed flag, which XAML or callers can bind. Releasing the left mouse button or
 * pressing Return on a list item sends that item to one helper, which navigates through its
 * NavLink. Opening a link's context menu builds a new menu each time from that link's commands,
 * and each menu entry runs its command asynchronously when clicked.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword.UI
{
    public sealed partial class SidebarView
    {
        /// <summary>
        /// Reads false until a value is set or bound.
        /// </summary>
        public static readonly DependencyProperty IsCollapsedProperty = DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(SidebarView), new PropertyMetadata(default(bool)));

        /// <summary>
        /// Reads null until the link collection is set or bound.
        /// </summary>
        public static readonly DependencyProperty NavLinksProperty = DependencyProperty.Register(nameof(NavLinks), typeof(IEnumerable<NavLink>), typeof(SidebarView), new PropertyMetadata(default(IEnumerable<NavLink>)));

        public IEnumerable<NavLink> NavLinks
        {
            get => (IEnumerable<NavLink>)GetValue(NavLinksProperty);
            set => SetValue(NavLinksProperty, value);
        }

        public bool IsCollapsed
        {
            get => (bool)GetValue(IsCollapsedProperty);
            set => SetValue(IsCollapsedProperty, value);
        }

        public SidebarView()
        {
            InitializeComponent();
        }

        private void ListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ActivateItem(sender);
        }

        private void ListViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking Return as handled keeps it from also reaching handlers further up the
                // tree.
                e.Handled = true;
                ActivateItem(sender);
            }
        }

        private void ActivateItem(object sender)
        {
            // A sender that is not a ListViewItem, or an item whose content is not a NavLink, is
            // ignored.
            if ((sender as ListViewItem)?.Content is NavLink command)
            {
                command.Navigate();
            }
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = (ContextMenu)sender;
        }

        private void NavLink_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;

            if (element == null)
                return;

            NavLink navLink = element.DataContext as NavLink;

            // Links with no commands get no custom menu, and the event stays unhandled.
            if (navLink == null || navLink.Commands.Count == 0)
                return;

            // The menu is created at each opening, so it reflects the link's current command list,
            // and it is placed below the element that raised the event.
            ContextMenu menu = new ContextMenu
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                PlacementTarget = element
            };

            foreach (Command command in navLink.Commands)
            {
                MenuItem item = new MenuItem
                {
                    Header = command.Title,
                    IsEnabled = true
                };
                // Each foreach iteration has its own command variable, so each menu item runs its
                // own command.
                item.Click += async (_, __) => await command.ActionAsync();

                menu.Items.Add(item);
            }

            menu.IsOpen = true;

            // The menu was opened by hand, so the event is marked handled.
            e.Handled = true;
        }
    }
}
