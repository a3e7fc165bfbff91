/*
 * Drives a searchable list of compilations from the keyboard. Up and Down in the search box move
 * the list selection, Return activates the selected item, and Escape clears the search text.
 * Activating an item makes it the workspace screen's active compilation and then raises
 * ScopeSelected. When the bound selected value changes, the list scrolls the new value into view.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace TalroNix.OnePassword
{
	partial class VaultListView : UserControl
	{
		private bool IsUpdatingSearchText = false;
		internal event Action<ICompilation> ScopeSelected;
		
		public VaultListView()
		{
			InitializeComponent();
			// The instance isn't kept; it is given ActivateSelectedItem as its activation
			// callback.
			new ListViewItemActivation(ListView, ActivateSelectedItem);
		}
		
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				SearchBox.Focus();
			}
		}
		
		private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Return:                    ActivateSelectedItem(ListView.SelectedItem);  e.Handled = true; break;
				
				// Escape is handled only when there is text to clear, so with an empty box it
				// reaches other handlers.
				case Key.Escape: if (SearchBox.Text.Length > 0) { e.Handled = true;          SearchBox.SetCurrentValue(TextBox.TextProperty, ""); } break;
			}
		}
		
		private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (!IsUpdatingSearchText)
			{
				// Guards against re-entry if GetSearchText changes the box text and raises
				// TextChanged again.
				IsUpdatingSearchText = true;
				
				try
				{
					UiTools.GetSearchText(SearchBox, e);
				}
				finally
				{
					IsUpdatingSearchText = false;
				}
				
				e.Handled = true;
			}
		}
		
		private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				// With nothing selected the index is -1: Up does nothing and Down selects item 0;
				// the checks keep the index within 0 to Count-1.
				case Key.Up:    if (ListView.SelectedIndex > 0)                        { ListView.SelectedIndex -= 1; ListView.ScrollIntoView(ListView.SelectedItem); e.Handled = true; } break;
				case Key.Down:  if (ListView.SelectedIndex < ListView.Items.Count - 1) { ListView.SelectedIndex += 1; ListView.ScrollIntoView(ListView.SelectedItem); e.Handled = true; } break;
			}
		}
		
		private void ActivateSelectedItem(object selectedItem)
		{
			// Null or non-compilation items are ignored.
			if (selectedItem is ICompilation compilation)
			{
				App.Current.Workspace.Screen.SetActiveCompilation(compilation);
				
				ScopeSelected?.Invoke(compilation);
			}
		}
		
		private void ListView_TargetUpdated(object sender, DataTransferEventArgs e)
		{
			if (e.Property == Selector.SelectedValueProperty)
			{
				// Deferred to Background priority so the scroll runs after the binding update; the
				// returned operation is discarded.
				var _ = Dispatcher.InvokeAsync(() =>
				{
					ListView.ScrollIntoView(ListView.SelectedValue);
				}, DispatcherPriority.Background);
			}
		}
	}
}
