/*
 * Code-behind for an editable tag list bound to a TagsPart, where each row edits one EditableTag
 * in a text box. Return in a row inserts a new tag with the trimmed text before that row and
 * empties the box. Delete, Backspace and the row delete buttons remove tags, and a nearby row is
 * reselected once layout has caught up. Selecting a row focuses its text box, and focusing a box
 * selects its row, so selection and keyboard focus follow each other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace TalroNix.OnePassword {
    public partial class TagsPartView : UserControl {
        /// <summary>
        /// Defaults to true, so the list stays read-only unless a binding or setter turns it off.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(TagsPartView.IsReadOnly), typeof(Boolean), typeof(TagsPartView), new PropertyMetadata(true));

        public Boolean IsReadOnly { get => (Boolean)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

        public TagsPartView() {
            this.InitializeComponent();
        }

        private void DeleteTagButton_Loaded(object sender, RoutedEventArgs e) {
            if (sender is Button deleteTagButton) {
                // Visibility is decided once, when each button loads; placeholder rows never show
                // a delete button.
                if (this.IsReadOnly || ((deleteTagButton.DataContext is EditableTag item) && item.IsPlaceholder)) {
                    deleteTagButton.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void DeleteTagButton_Click(object sender, RoutedEventArgs e) {
            if ((sender is Button deleteTagButton) && (deleteTagButton.DataContext is EditableTag tag) && (this.DataContext is TagsPart tagsPart)) {
                e.Handled = true;
                this.DeleteTag(tagsPart, tag);
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e) {
            if (this.DataContext is TagsPart tagsPart) {
                switch (e.Key) {
                case Key.Delete:
                    e.Handled = true;
                    if ((this.ListView.SelectedIndex < tagsPart.Tags.Count) && (this.ListView.SelectedIndex >= 0)) {
                        e.Handled = true;
                        this.DeleteTag(tagsPart, tagsPart.Tags[this.ListView.SelectedIndex]);
                    }
                    break;
                case Key.Back:
                    // Backspace removes the tag before the selected row: selected index 2 deletes
                    // Tags[1], and at index 0 nothing precedes the row, so nothing happens.
                    if ((this.ListView.SelectedIndex < tagsPart.Tags.Count) && (this.ListView.SelectedIndex > 0)) {
                        e.Handled = true;
                        this.DeleteTag(tagsPart, tagsPart.Tags[this.ListView.SelectedIndex - 1]);
                    }
                    break;
                }
            }
        }

        private void DeleteTag(TagsPart tagsPart, EditableTag tag) {
            if ((tag != null) && !this.IsReadOnly) {
                var selectedIndex = tagsPart.Tags.IndexOf(tag);
                tagsPart.Tags.Remove(tag);
                // Reselection is deferred to background priority so the list has updated its
                // containers before an item is selected.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                    var count = tagsPart.Tags.Count;
                    // Example: removing index 3 of 5 leaves 4 tags and selects the new index 3;
                    // removing the last of 4 leaves 3 and selects index 2; an empty list clears
                    // the selection.
                    this.ListView.SelectedItem = (count > 0) ? tagsPart.Tags[(selectedIndex < count) ? selectedIndex : (count - 1)] : null;
                }));
            }
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e) {
            // Focusing a row's text box by mouse or Tab selects that row, which keeps the Delete
            // and Backspace keys aimed at it.
            if ((sender is TextBox textBox) && (this.ListView.ContainerFromElement(textBox) is ListViewItem container) && !container.IsSelected) {
                container.IsSelected = true;
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (sender is TextBox textBox) {
                switch (e.Key) {
                case Key.Home:
                case Key.Left:
                    // Left or Home leaves the box and selects the previous row only when the caret
                    // is at the very start with nothing selected; otherwise the key edits the text
                    // as usual.
                    if ((textBox.SelectionStart == 0) && (textBox.SelectionLength == 0) && (this.DataContext is TagsPart tagsPart) && (textBox.DataContext is EditableTag tag)) {
                        var index = tagsPart.Tags.IndexOf(tag);
                        if (index > 0) {
                            if (this.ListView.ItemContainerGenerator.ContainerFromIndex(index - 1) is ListViewItem container) {
                                e.Handled = true;
                                container.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => container.IsSelected = true));
                            }
                        }
                    }
                    break;
                case Key.Up:
                    e.Handled = true;
                    this.ListView.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                    break;
                case Key.Down:
                    e.Handled = true;
                    textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    break;
                case Key.Return:
                    // Return is consumed only when a tag was created, so a blank box lets the key
                    // pass on.
                    e.Handled = this.TryCreateTag(textBox);
                    break;
                case Key.Right: {
                        break;
                    }
                }
            }
        }

        private Boolean TryCreateTag(TextBox textBox) {
            if (!String.IsNullOrWhiteSpace(textBox.Text) && (this.DataContext is TagsPart tagsPart) && (textBox.DataContext is EditableTag tag)) {
                var index = tagsPart.Tags.IndexOf(tag);
                if (index >= 0) {
                    // The new tag goes before the row being typed in, so that row stays in place
                    // and is cleared for the next entry.
                    tagsPart.Tags.Insert(index, new EditableTag(tag.Text.Trim(), false));
                    tag.Text = "";
                    return true;
                }
            }
            return false;
        }

        private void ListViewItem_Selected(object sender, RoutedEventArgs e) {
            if (sender is ListViewItem listViewItem) {
                // The row's TagTextBox is found through the item template and then the content
                // template; when it is not found, the item itself takes focus instead, also
                // deferred.
                if ((listViewItem.Template.FindName("Content", listViewItem) is ContentPresenter contentPresenter) && (contentPresenter.ContentTemplate.FindName("TagTextBox", contentPresenter) is TextBox textBox)) {
                    if (!textBox.IsFocused) {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => textBox.Focus()));
                    }
                } else {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => listViewItem.Focus()));
                }
            }
        }
    }
}
