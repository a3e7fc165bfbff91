/*
 * Turns user gestures on a list view into calls to a supplied callback, which receives the list's
 * current selected item. The constructor picks the mouse mode once: either a double-click, or a
 * left-button press and release where the press must land on a list item. Return and Space
 * activate the selection in both modes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;


namespace TalroNix.OnePassword {
    internal sealed class ListViewItemActivation {
        private readonly ListView ListView;
        private readonly Action<Object> ActivateSelectedItem;

        /// <summary>
        /// Position of the last left press that landed on a list item, relative to the list. It is
        /// null when a press missed every item and is reset after each release, so a release
        /// without a matching press does nothing.
        /// </summary>
        private Point? LastLeftButtonDownPoint;

        public ListViewItemActivation(ListView listView, Action<Object> activateSelectedItem, Boolean reactToDoubleClick = false) {
            this.ListView = listView ?? throw new ArgumentNullException(nameof(listView));
            this.ActivateSelectedItem = activateSelectedItem ?? throw new ArgumentNullException(nameof(activateSelectedItem));
            if (reactToDoubleClick) {
                this.ListView.MouseDoubleClick += ListView_MouseDoubleClick;
            } else {
                this.ListView.PreviewMouseLeftButtonDown += ListView_PreviewMouseLeftButtonDown;
                this.ListView.PreviewMouseLeftButtonUp += ListView_PreviewMouseLeftButtonUp;
            }
            this.ListView.PreviewKeyDown += ListView_PreviewKeyDown;
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // Repeat buttons, such as scroll bar arrows, are excluded so that clicking them does
            // not activate the selection.
            if (!(e.OriginalSource is RepeatButton)) {
                e.Handled = true;
                this.ActivateSelectedItem(this.ListView.SelectedItem);
            }
        }

        private void ListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // ContainerFromElement walks up from the element that was hit to its ListViewItem, so
            // a press on blank space or outside any item stores no point.
            if ((e.OriginalSource is UIElement uiElement) && (ItemsControl.ContainerFromElement(this.ListView, uiElement) is ListViewItem)) {
                this.LastLeftButtonDownPoint = e.GetPosition(this.ListView);
            } else {
                this.LastLeftButtonDownPoint = null;
            }
        }

        private void ListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // The stored point is relative to the list and is tested against the
            // list's descendant bounds.
            if (!(e.OriginalSource is RepeatButton) && (LastLeftButtonDownPoint != null) && VisualTreeHelper.GetDescendantBounds(ListView).Contains(LastLeftButtonDownPoint.Value)) {
                this.ActivateSelectedItem(this.ListView.SelectedItem);
                e.Handled = true;
            }
            this.LastLeftButtonDownPoint = null;
        }

        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e) {
            if ((e.Key == Key.Return) || (e.Key == Key.Space)) {
                e.Handled = true;
                this.ActivateSelectedItem(this.ListView.SelectedItem);
            }
        }
    }
}
