/*
 * Code-behind for a compact popup view that renders a MiniViewModel, turns tab selection into
 * category filters and handles window dragging, Alt+digit tab switching, the settings menu and
 * auto-submit. The view model pushes itself back through RenderFromAnyThread, which moves to the
 * UI thread and hands it to Render, the only place Data is assigned. While loaded, the view
 * listens for item manager resets so it can refresh the model and retry auto-submit, and it
 * unsubscribes on unload. Choosing a vault or scope sends the view back to its default items tab.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TalroNix.OnePassword.UI.ViewModels;

namespace TalroNix.OnePassword.UI.Views
{
    internal partial class MiniView
    {
        private MiniViewModel Data;
        /// <summary>
        /// Set once an auto-submit action has started, so neither the Loaded handler nor a later
        /// reset can start a second one.
        /// </summary>
        private bool HasAutoSubmitted;

        public MiniView(MiniContext miniContext)
        {
            InitializeComponent();
            MiniViewModel.Create(RenderFromAnyThread, miniContext);
            // SelectDefaultItemsTab dereferences Data, so Data must already have been assigned
            // through the render callback by this point.
            this.SelectDefaultItemsTab();
            // Passing true for handledEventsToo lets the drag handler see clicks that child
            // controls have already marked handled.
            this.AddHandler(
                ContentControl.MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(this.UserControl_MouseLeftButtonDown),
                true
            );
        }

        private void RenderFromAnyThread(MiniViewModel data)
        {
            // The view model may call back from a worker thread; BeginInvoke queues the render
            // asynchronously instead of blocking that thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Render(data)));
            }
            else
            {
                Render(data);
            }
        }

        private void Render(MiniViewModel data)
        {
            // A reference comparison skips work when the same model instance is rendered again,
            // while a null model throws.
            if (Data != data)
            {
                Data = data ?? throw new ArgumentNullException(nameof(data));

                var icon = Data.Scope.Active.Icon;
                if (VaultTab.Header is MiniTabViewModel.Value tabHeader)
                {
                    tabHeader.IconBytes = icon;
                }

                // A non-empty icon byte array selects the image header template, and a null or
                // zero-length array falls back to the glyph template.
                VaultTab.HeaderTemplate = (DataTemplate) Resources[
                    icon != null && icon.Length > 0 ? "TabImageDataTemplate" : "TabGlyphDataTemplate"];

                VaultListView.Render(Data);
                DataContext = Data;
            }
        }

        private void SelectDefaultItemsTab()
        {
            if (Data.ShowLoginsByDefault)
            {
                LoginsTab.IsSelected = true;
            }
            else
            {
                AllItemsTab.IsSelected = true;
            }
        }

        private void This_Loaded(object sender, RoutedEventArgs e)
        {
            The.ItemManager.Resetted += ItemManager_Resetted;
            TryAutoSubmit();
        }

        private void This_Unloaded(object sender, RoutedEventArgs e)
        {
            The.ItemManager.Resetted -= ItemManager_Resetted;
        }

        private void This_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt+digit arrives as Key.System with the digit in SystemKey. For example, Alt+3
            // gives index 3 and selects the fourth tab, but only when there are at least four
            // tabs.
            if (e.Key == Key.System && e.SystemKey >= Key.D0 && e.SystemKey <= Key.D9)
            {
                int index = e.SystemKey - Key.D0;
                if (index < TabControl.Items.Count)
                {
                    TabControl.SelectedIndex = index;
                    e.Handled = true;
                }
            }
        }

        private void ItemManager_Resetted(object sender, EventArgs e)
        {
            // After a reset the model is refreshed first, so the auto-submit retry reads the
            // updated data.
            Data.Refresh();
            TryAutoSubmit();
        }

        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox) sender).SelectAll();
        }

        private void GeneratePassword_Click(object sender, RoutedEventArgs e)
        {
            PasswordGeneratorWindow.ShowNew();
        }

        private void LockMenuItem_Click(object sender, RoutedEventArgs e)
        {
            The.AppHost.Lock("lock button");
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is TabControl tabControl)
            {
                if (tabControl.Template.FindName("PART_TabsScroller", tabControl) is ScrollViewer scrollViewer)
                {
                    double selectedIndex = tabControl.SelectedIndex;
                    // Scrolls the tab strip in proportion to the selected index. For example, a
                    // ScrollableHeight of 200 with 5 tabs gives steps of 40, so index 2 scrolls to
                    // offset 80.
                    double offset = selectedIndex * (scrollViewer.ScrollableHeight / tabControl.Items.Count);
                    scrollViewer.ScrollToVerticalOffset(offset);
                }

                // Copies each tab's selection state into its header model so the header templates
                // can reflect it.
                foreach (TabItem item in tabControl.Items)
                {
                    if (item.Header is MiniTabViewModel.Value tabHeader)
                    {
                        tabHeader.IsSelected = item.IsSelected;
                    }
                }
            }
        }

        private void ShowMaxi_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
            The.AppHost.OpenMaxi(new MaxiContext
            {
                BringToForeground = true
            });
        }

        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts for unhandled clicks, and also for handled clicks that came from a
            // ScrollViewer.
            if (!e.Handled || e.OriginalSource is ScrollViewer)
            {
                if (sender is DependencyObject source)
                {
                    var window = Window.GetWindow(source);
                    // DragMove requires the left button to be held down, so the current mouse
                    // state is checked again before calling it.
                    if (window != null && Mouse.LeftButton == MouseButtonState.Pressed)
                    {
                        e.Handled = true;
                        window.DragMove();
                    }
                }
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                var contextMenu = (ContextMenu) Resources["SettingsContextMenu"];

                // force recalculation of the ContextMenu size, because
                // MenuItem in extendable ComboBox adds wrong margins
                contextMenu.UpdateLayout();

                contextMenu.PlacementTarget = element;
                contextMenu.Placement = PlacementMode.Custom;
                // Places the menu's top-left corner at the button's right edge, shifted up so the
                // bottom of the menu lines up with the bottom of the button.
                contextMenu.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                    new[]
                    {
                        new CustomPopupPlacement(
                            new Point(targetSize.Width, targetSize.Height - popupSize.Height),
                            PopupPrimaryAxis.None)
                    };
                contextMenu.IsOpen = true;
            }
        }

        private void SubmitLoginsMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // Initializes the check mark from the stored option each time the item loads; the
                // Checked handler writes changes back.
                item.IsChecked = The.Options.AutoSubmit;
            }
        }

        private void SubmitLoginsMenuItem_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                The.Options.SetAutoSubmit(item.IsChecked);
            }
        }

        private void VaultList_VaultSelected(long vaultId)
        {
            SelectDefaultItemsTab();
        }

        private void SaveLoginMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Close window focus to reselect last active program
            Window.GetWindow(this)?.Close();

            // The pattern captures the browser in a local so the deferred lambda uses the value
            // seen at click time.
            if (Data.MiniContext.Browser is var browser && browser != null)
            {
                // ApplicationIdle priority delays form collection until the window close and the
                // focus change have been processed.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    browser.CollectFormsForManualSave();
                }));
            }
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var item = ((ContextMenu) sender).Items.OfType<MenuItem>().FirstOrDefault(x => x.Name == "SaveLoginMenuItem");
            // Saving a login is offered only when the mini context carries a browser.
            item.IsEnabled = Data.MiniContext.Browser != null;
        }

        private void VaultListView_ScopeSelected(AccountVaultScope scope)
        {
            SelectDefaultItemsTab();
        }

        private void FavoritesTab_Selected(object sender, RoutedEventArgs e)
        {
            Data.SetCategoryFilter("~favorites");
        }

        private void AllItemsTab_Selected(object sender, RoutedEventArgs e)
        {
            // Passing null clears the category filter so that all items show.
            Data.SetCategoryFilter(null);
        }

        private void LoginsTab_Selected(object sender, RoutedEventArgs e)
        {
            Data.SetCategoryFilter("001");
        }

        private void CreditCardsTab_Selected(object sender, RoutedEventArgs e)
        {
            Data.SetCategoryFilter("002");
        }

        private void IdentitiesTab_Selected(object sender, RoutedEventArgs e)
        {
            Data.SetCategoryFilter("004");
        }

        private void PasswordsTab_Selected(object sender, RoutedEventArgs e)
        {
            Data.SetCategoryFilter("005");
        }

        private void TryAutoSubmit()
        {
            // Auto-submit waits until the view is loaded and runs at most once per view instance.
            if (!HasAutoSubmitted && IsLoaded)
            {
                var autoSubmitAction = Data.TryGetAutoSubmitAction();
                if (autoSubmitAction != null)
                {
                    // The flag is set before the action runs, so a re-entrant call cannot start a
                    // second submit.
                    HasAutoSubmitted = true;

                    // Ignore item manager resets during the auto submit process
                    // to not cancel the submit process.
                    The.ItemManager.Resetted -= ItemManager_Resetted;

                    // Close window to reaquire focus to the last active application,
                    // so that the login can be submitted
                    Window.GetWindow(this)?.Hide();

                    autoSubmitAction();
                }
            }
        }

        /// <summary>
        /// The item list is rendered with the current model both when its DataContext changes and
        /// when it loads.
        /// </summary>
        private void ItemListView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is ItemListView listView)
            {
                listView.Render(Data);
            }
        }

        private void ItemListView_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ItemListView listView)
            {
                listView.Render(Data);
            }
        }
    }
}
