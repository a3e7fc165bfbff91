/*
 * Code-behind for a compact item view that creates the mini screen, picks a default tab, maps each
 * tab to a category filter and handles Alt+digit tab switching. It also drags the host window by
 * its background, runs the settings menu and saves logins manually. The DataContext is expected to
 * be a ScreenMini; any other value closes the host window. Selecting a tab scrolls the tab strip
 * and copies selection state into the tab headers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TalroNix.OnePassword.UI.ViewModels;

namespace TalroNix.OnePassword
{
    partial class MiniView : UserControl
    {
        public MiniView()
        {
            InitializeComponent();

            // Does nothing until IsInitialized is true; the DataContext and vault handlers call it
            // again later.
            SelectDefaultItemsTab();

            App.Current.Workspace.Screen.CreateMini();
			// Registered with handledEventsToo set, so the drag handler also sees clicks that
			// children have already handled.
			AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(UserControl_MouseLeftButtonDown), true);
		}

        void SelectDefaultItemsTab()
        {
            // The else pairs with the inner if. Once the control is initialized, Logins is chosen
            // only for a ScreenMini at a browser with a URL, and All Items in every other case.
            if (IsInitialized)
                if (DataContext is ScreenMini screenMini && screenMini.IsAtBrowserWithUrl())
                {
                    LoginsTab.IsSelected = true;
                }
                else
                {
                    AllItemsTab.IsSelected = true;
                }
        }

        void This_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt+digit arrives as Key.System with the digit in SystemKey, and the digit is used
            // as a zero-based index. Alt+0 selects the first tab and Alt+3 the fourth; digits past
            // the last tab are left unhandled.
            if (e.Key == Key.System && e.SystemKey >= Key.D0 && e.SystemKey <= Key.D9)
            {
                int tabIndex = ((int)e.SystemKey - (int)Key.D0);
                if (tabIndex < TabControl.Items.Count)
                {
                    TabControl.SelectedIndex = tabIndex;
                    e.Handled = true;
                }
            }
        }

        void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        void GeneratePassword_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ScreenMini screen)
            {
                PasswordGeneratorWindow.ShowNew(screen.BrowserUri?.ToString());
            }
        }

        void LockMenuItem_Click(object sender, RoutedEventArgs e)
        {
            The.AppHost.Lock("lock button");
        }

        void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is TabControl tabControl)
            {
                // Scrolls the tab strip in proportion to the index: with 5 tabs and a scrollable
                // height of 100, each tab gets 20, so index 3 scrolls to 60.
                if (tabControl.Template.FindName("PART_TabsScroller", tabControl) is ScrollViewer scroller)
                {
                    var selectedIndex = (double)tabControl.SelectedIndex;
                    var itemHeight = scroller.ScrollableHeight / tabControl.Items.Count;
                    var position = selectedIndex * itemHeight;
                    scroller.ScrollToVerticalOffset(position);
                }
                // Mirrors each tab's IsSelected into its header view model, where the header is
                // one.
                foreach (TabItem tabItem in tabControl.Items)
                    if (tabItem.Header is MiniTabViewModel.Value miniTab)
                        miniTab.IsSelected = tabItem.IsSelected;
            }
        }

        void ShowMaxi_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
            The.AppHost.OpenMaxi(new MaxiContext(true, null, null, null, null));
        }

        void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drags the window only for clicks nothing else handled, or clicks on a ScrollViewer
            // itself, so controls keep their own clicks. DragMove needs the left button still
            // down, hence the check.
            if (e.Handled == false || e.OriginalSource is ScrollViewer)
            {
                if (sender is DependencyObject window)
                {
                    Window w = Window.GetWindow(window);
                    if (w != null)
                    {
                        if (Mouse.LeftButton == MouseButtonState.Pressed)
                        {
                            e.Handled = true;
                            w.DragMove();
                        }
                    }
                }
            }
        }

        void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement frameworkElement)
            {
                var contextMenu = (ContextMenu)Resources["SettingsContextMenu"];
                contextMenu.UpdateLayout();
                contextMenu.PlacementTarget = frameworkElement;
                contextMenu.Placement = PlacementMode.Custom;
                // Puts the menu's left edge at the button's right edge with both bottoms level, so
                // the menu opens to the right and upward.
                contextMenu.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                {
                    var point = new Point(targetSize.Width, targetSize.Height - popupSize.Height);
                    return new CustomPopupPlacement[]
                    {
                        new CustomPopupPlacement(point, PopupPrimaryAxis.None)
                    };
                };
                contextMenu.IsOpen = true;
            }
        }

        void SubmitLoginsMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
                menuItem.IsChecked = The.Settings.AutoSubmit;
        }

        void SubmitLoginsMenuItem_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
                The.Settings.SetAutoSubmit(menuItem.IsChecked);
        }

        void VaultList_VaultSelected(long vaultId)
        {
            SelectDefaultItemsTab();
        }

        void SaveLoginMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ScreenMini screen)
            {
                // The window closes first; form collection is queued at ApplicationIdle priority
                // so it runs later, outside this click handler.
                Window.GetWindow(this)?.Close();
                if (screen.Browser is BrowserSession browser)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
                    {
                        browser.CollectFormsForManualSave();
                    }));
                }
            }
        }

        void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var saveItem = ((ContextMenu)sender).Items.OfType<MenuItem>().FirstOrDefault(x => x.Name == "SaveLoginMenuItem");
            // Enabled only while the DataContext is a ScreenMini with a non-null Browser.
            saveItem.IsEnabled = (DataContext as ScreenMini)?.Browser != null;
        }

        void VaultListView_ScopeSelected(ICompilation scope)
        {
            SelectDefaultItemsTab();
        }

        void FavoritesTab_Selected(object sender, RoutedEventArgs e)
        {
            // Favorites sets the filter on the mini item list directly, while the other tabs go
            // through SetMiniCategoryFilter.
            App.Current.Workspace.Screen.Mini.ItemList.CategoryFilter = "~favorites";
        }

        void AllItemsTab_Selected(object sender, RoutedEventArgs e)
        {
            App.Current.Workspace.Screen.SetMiniCategoryFilter(null);
        }

        void LoginsTab_Selected(object sender, RoutedEventArgs e)
        {
            App.Current.Workspace.Screen.SetMiniCategoryFilter("001");
        }

        void CreditCardsTab_Selected(object sender, RoutedEventArgs e)
        {
            App.Current.Workspace.Screen.SetMiniCategoryFilter("002");
        }

        void IdentitiesTab_Selected(object sender, RoutedEventArgs e)
        {
            App.Current.Workspace.Screen.SetMiniCategoryFilter("004");
        }

        void PasswordsTab_Selected(object sender, RoutedEventArgs e)
        {
            App.Current.Workspace.Screen.SetMiniCategoryFilter("005");
        }

        void Mini_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Re-renders the label's target item list when the label's data is a ScreenMini, both
            // on change and on load.
            if (sender is Label label && label.Target is ItemListView itemListView && label.DataContext is ScreenMini)
                itemListView.Render(null);
        }

        void Mini_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is Label label && label.Target is ItemListView itemListView && label.DataContext is ScreenMini)
                itemListView.Render(null);
        }

        void This_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is ScreenMini)
            {
                // The default tab is picked only on the first assignment, so later changes keep
                // the user's tab; any value that is not a ScreenMini, including null, closes the
                // host window.
                if (e.OldValue == null)
                    SelectDefaultItemsTab();
            }
            else if (Window.GetWindow(this) is Window window)
            {
                window.Close();
            }
        }
    }
}
