/*
 * Turns mouse and keyboard input on a ListView into calls of a supplied callback, which receives
 * the list's current SelectedItem. The constructor flag chooses the mouse gesture: either a double
 * click, or a left press and release at the same position. Return or Space activates in both
 * modes. The press position is kept between the two preview mouse handlers and is cleared on every
 * release, so a press-and-drag does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


namespace TalroNix.OnePassword.UI.Views
{
    internal sealed class ListViewItemActivation
    {
        private readonly ListView ListView;
        private readonly Action<object> ActivateSelectedItem;
        /// <summary>
        /// Position of the pending left press, relative to the ListView. It is set by the down
        /// handler and reset to null by the up handler.
        /// </summary>
        private Point? LastLeftButtonDownPoint;

        /// <summary>
        /// The event subscriptions are never removed, so this object lives as long as the ListView
        /// does, and callers need not keep a reference to it.
        /// </summary>
        public ListViewItemActivation(ListView listView, Action<object> activateSelectedItem, bool reactToDoubleClick = false)
        {
            this.ListView = listView ?? throw new ArgumentNullException(nameof(listView));
            this.ActivateSelectedItem = activateSelectedItem ?? throw new ArgumentNullException(nameof(activateSelectedItem));

            if (reactToDoubleClick)
            {
                this.ListView.MouseDoubleClick += this.ListView_MouseDoubleClick;
            }
            else
            {
                this.ListView.PreviewMouseLeftButtonDown += this.ListView_PreviewMouseLeftButtonDown;
                this.ListView.PreviewMouseLeftButtonUp += this.ListView_PreviewMouseLeftButtonUp;
            }

            this.ListView.PreviewKeyDown += this.ListView_PreviewKeyDown;
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(e.OriginalSource is RepeatButton))
            {
                e.Handled = true;
                this.ActivateSelectedItem(this.ListView.SelectedItem);
            }
        }

        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the preview event handled keeps the ListView from also processing the key.
            if ((e.Key == Key.Return) || (e.Key == Key.Space))
            {
                e.Handled = true;
                this.ActivateSelectedItem(this.ListView.SelectedItem);
            }
        }

        private void ListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if ((!(e.OriginalSource is RepeatButton)) &&
                this.LastLeftButtonDownPoint == e.GetPosition(this.ListView))
            {
                this.ActivateSelectedItem(this.ListView.SelectedItem);
                e.Handled = true;
            }

            // Cleared even when nothing activates, so a later release cannot match a stale press.
            this.LastLeftButtonDownPoint = null;
        }

        private void ListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.LastLeftButtonDownPoint = e.GetPosition(this.ListView);
        }
    }
}
