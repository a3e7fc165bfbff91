/*
 * Lets the user pick an account or vault scope from a filterable list. Render copies the filter,
 * the scope values and the active scope from a MiniMaxiBase into the controls, then scrolls the
 * active entry into view later on the dispatcher. Typing in the search box sends the filter back
 * to the model. Up and Down in the box move the list selection. Return, Space or a click activates
 * the selected scope, which sets it on the model and raises ScopeSelected. IsRendering stops text
 * changes made by code from feeding back into the model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalroNix.OnePassword.UI.ViewModels;


namespace TalroNix.OnePassword.UI.Views
{
    internal partial class VaultListView: UserControl
    {
        /// <summary>
        /// Raised after the model's active scope has been set to the chosen one.
        /// </summary>
        internal event Action<AccountVaultScope> ScopeSelected;

        private MiniMaxiBase Data;
        private bool IsRendering;

        public VaultListView()
        {
            this.InitializeComponent();

            // Uses the single-click gesture (press and release at the same point), plus Return and
            // Space.
            new ListViewItemActivation(this.ListView, this.ActivateSelectedItem);
        }

        public void Render(MiniMaxiBase data)
        {
            if (this.Data != data)
            {
                this.Data = data ?? throw new ArgumentNullException(nameof(data));

                this.IsRendering = true;
                try
                {
                    // Setting Text raises TextChanged. IsRendering makes that handler skip sending
                    // the model's own filter back to it.
                    this.SearchBox.Text = this.Data.Scope.Filter ?? "";
                    this.ListView.ItemsSource = this.Data.Scope.Values;
                    this.ListView.SelectedValue = this.Data.Scope.Active;
                }
                finally
                {
                    this.IsRendering = false;
                }

                // Background priority runs the scroll after pending layout of the new items. The
                // check inside guards against Data having been cleared in the meantime.
                var _ = this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    if (this.Data != null)
                    {
                        this.ListView.ScrollIntoView(this.Data.Scope.Active);
                    }
                }));
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // Focusing the search box lets typing filter the list at once; this is skipped in
                // the designer.
                this.SearchBox.Focus();
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    // The UserControl's preview handler runs before the ListView's. Marking Return
                    // handled here keeps the ListViewItemActivation handler from activating the
                    // same item a second time.
                    this.ActivateSelectedItem(this.ListView.SelectedItem);
                    e.Handled = true;
                    break;

                case Key.Escape:
                    // Escape first clears a non-empty search. With empty text the key stays
                    // unhandled, so other handlers still receive it.
                    if (this.SearchBox.Text.Length > 0)
                    {
                        this.SearchBox.Text = "";
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this.IsRendering)
            {
                this.IsRendering = true;
                try
                {
                    // The flag stays raised during the update, so any TextChanged the update
                    // triggers is ignored instead of re-entering SetScopeFilter.
                    this.Data.SetScopeFilter(UiTools.GetSearchText(this.SearchBox, e));
                }
                finally
                {
                    this.IsRendering = false;
                }
                e.Handled = true;
            }
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    // At index 0, or with no selection (-1), Up is left to the TextBox.
                    if (this.ListView.SelectedIndex > 0)
                    {
                        this.ListView.SelectedIndex--;
                        this.ListView.ScrollIntoView(this.ListView.SelectedItem);
                        e.Handled = true;
                    }
                    break;

                case Key.Down:
                    // With 3 items, Down moves the selection from index -1 to 0, or from 1 to 2.
                    // At index 2 the check 2 < 2 fails, and the key goes to the TextBox.
                    if (this.ListView.SelectedIndex < (this.ListView.Items.Count - 1))
                    {
                        this.ListView.SelectedIndex++;
                        this.ListView.ScrollIntoView(this.ListView.SelectedItem);
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void ActivateSelectedItem(object selectedItem)
        {
            // Null or non-scope items are ignored, so neither the model nor ScopeSelected is
            // touched.
            if (selectedItem is AccountVaultScope scope)
            {
                this.Data.SetActiveScope(scope);
                this.ScopeSelected?.Invoke(scope);
            }
        }
    }
}
