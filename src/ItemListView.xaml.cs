/*
 * Drives a list of items shown in either a large or a small host window, and chooses its behaviour
 * by which window contains it. Render sets the vault-icon visibility and reports through a
 * callback the first reason the selection can't be copied, or null if it can. Keyboard, mouse and
 * context-menu handlers move the selection, activate, trash, copy or open items. They all read the
 * list's current selection through shared filters that check each item's vault permissions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalroNix.OnePassword
{
  /// <summary>
  /// Dependency object held in the control's resources under the key "ItemListViewContext", which
  /// Render fetches to switch vault icons on or off; they start collapsed.
  /// </summary>
  internal sealed class ItemListViewContext : DependencyObject
  {
    public static readonly DependencyProperty VaultImagesVisibilityProperty =
      DependencyProperty.Register(
        nameof(VaultImagesVisibility), typeof(Visibility), typeof(ItemListViewContext),
        new PropertyMetadata(Visibility.Collapsed));

    public Visibility VaultImagesVisibility
    {
      get => (Visibility)GetValue(VaultImagesVisibilityProperty);
      set => SetValue(VaultImagesVisibilityProperty, value);
    }
  }

  /// <summary>
  /// Interaction logic for ItemListView.xaml
  /// </summary>
  internal partial class ItemListView
  {
    /// <summary>
    /// Ensures the activation wiring below is created once, on the first Render.
    /// </summary>
    private bool IsFirstDataRendered;
    /// <summary>
    /// Re-entry guard: if GetSearchText changes the text, the nested TextChanged it raises is
    /// ignored instead of recursing.
    /// </summary>
    private bool IsUpdatingSearchText;

    public SelectionMode SelectionMode
    {
      get => ListView.SelectionMode;
      set => ListView.SelectionMode = value;
    }

    public ItemListView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Renders both Maxi and Mini
    /// </summary>
    public void Render(Action<string> postRenderAction = null)
    {
      if (!IsFirstDataRendered)
      {
        IsFirstDataRendered = true;
        // Whether the host is the large window is evaluated once here, at first render.
        new ListViewItemActivation(ListView, ActivateSelectedItem, IsMaxi());
      }

      var itemListViewContext = (ItemListViewContext)Resources["ItemListViewContext"];

      ICompilation screen = App.Current.Workspace.Screen.ActiveCompilation;
      // Icons show only when the setting is on and the active compilation is AllVaults or
      // ScreenAccount; any other screen collapses them.
      itemListViewContext.VaultImagesVisibility = The.Settings.ShowVaultIconsInAllVaults && (screen is AllVaults || screen is ScreenAccount)
        ? Visibility.Visible
        : Visibility.Collapsed;

      // The checks run in order and the first failure sets the message; a null message means the
      // selection can be copied.
      var sourceVaultIds = this.GetCopySourceVaultIds();
      string statusMessage = null;

      if (!sourceVaultIds.Any())
      {
        // A selection with no item allowing CanSendItem gets the first message; no selection at
        // all gets the second.
        statusMessage = this.ListView.SelectedItem != null
          ? "None of selected items can be copied"
          : "Please select some items first";
      }
      else if (!App.Current.Workspace.Screen.Accounts.Select(a => a.Vaults).Any(v => v.Any(p => p.Permissions.CanImport)))
      {
        statusMessage = "You do not have permission to edit any vaults";
      }
      else
      {
        var itemsCount = 0;
        // Counts vaults across all accounts that hold none of the selected items. For example,
        // with accounts of 3 and 2 vaults and a selection from one vault, the count is 4.
        App.Current.Workspace.Screen.Accounts.ToList().ForEach(x =>
          itemsCount += x.Vaults.Count(vault => !sourceVaultIds.Contains(vault.VaultId)));

        if (!(itemsCount > 0))
        {
          statusMessage = "There are no other vaults to share items to";
        }
        else if (!this.ListView.SelectedItems.OfType<ScreenItem>().All(x => x.Vault.Permissions.CanSendItem))
        {
          statusMessage = "You do not have permission to copy or move this item";
        }
      }
      postRenderAction?.Invoke(statusMessage);
    }

    #region Maxi ListView Handlers

    /// <summary>
    /// A fresh menu is built for each click and placed under the clicked element.
    /// </summary>
    public void ShareButtonClick(object sender) {
      var contextMenu = new ContextMenu
      {
        PlacementTarget = (UIElement)sender,
        Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
      };
      ItemMenuBuilder itemMenuBuilder = new ItemMenuBuilder();
      itemMenuBuilder.BuildCopyItemSubMenu(contextMenu.Items, GetCopySourceVaultIds(), ListView.SelectedItem != null, CopyToVaultAsync, ListView.SelectedItems.OfType<ScreenItem>(), null);
      contextMenu.IsOpen = true;
    }

    public async Task CopyToVaultAsync(ScreenVault vault, bool isMoving)
    {
      // The item ids are read lazily, and RegisterUsage runs on each item as the activity
      // enumerates them.
      var activity = new CopyItemsActivity(
        GetItemIdsToCopy(),
        vault.GetWorkspace(),
        failedItems =>
        {
          // Walks backwards so that removing an entry doesn't shift the indices still to be
          // visited. Items that copied successfully leave the selection, and failed ones stay
          // selected.
          for (int i = ListView.SelectedItems.Count - 1; i >= 0; i--)
          {
            if (ListView.SelectedItems[i] is ScreenItem item && !failedItems.Contains(item.ItemId))
            {
              ListView.SelectedItems.RemoveAt(i);
            }
          }
        },
        isMoving);

      await activity.RunAsync();
    }
    #endregion

    private bool IsMaxi() => Window.GetWindow(this) is MaxiWindow;

    private bool IsMini() => Window.GetWindow(this) is MiniWindow;

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // Skipped in the designer and while hidden.
      if (DesignerProperties.GetIsInDesignMode(this) || !IsVisible)
      {
        return;
      }
      // The search box binds to the Maxi or Mini screen state by host window; any other host
      // leaves it unbound.
      switch (Window.GetWindow(this))
      {
        case MaxiWindow _:
          SearchBox.SetBinding(DataContextProperty, new Binding("Screen.Maxi") { Source = App.Current.Workspace, Mode = BindingMode.OneWay });
          break;
        case MiniWindow _:
          SearchBox.SetBinding(DataContextProperty, new Binding("Screen.Mini") { Source = App.Current.Workspace, Mode = BindingMode.OneWay });
          break;
      }
      // Focus waits until the application is idle and is taken only if the window is active.
      Dispatcher.InvokeAsync(() =>
      {
        if (Window.GetWindow(this)?.IsActive == true)
        {
          SearchBox.Focus();
        }
      }, DispatcherPriority.ApplicationIdle);
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.Return:
          ActivateSelectedItem(ListView.SelectedItem);
          e.Handled = true;
          break;
        // Ctrl+Delete trashes the selected items, and only in the large window.
        case Key.Delete when e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) && IsMaxi():
          e.Handled = true;
          MoveToTrash(trash: true);
          break;
        // Escape is consumed only when there is text to clear. SetCurrentValue clears the text
        // without replacing any binding on it.
        case Key.Escape when SearchBox.Text.Length > 0:
          SearchBox.SetCurrentValue(TextBox.TextProperty, string.Empty);
          e.Handled = true;
          break;
      }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (!IsUpdatingSearchText) {
        IsUpdatingSearchText = true;
        try {
          UiTools.GetSearchText(SearchBox, e);
        } finally {
          IsUpdatingSearchText = false;
        }
        // Only the outer, non-re-entrant call marks the event handled.
        e.Handled = true;
      }
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.Up:
          this.MoveSelectionUp();
          e.Handled = true;
          break;
        case Key.Down:
          this.MoveSelectionDown();
          e.Handled = true;
          break;
        // Left arrow at the start of the text moves focus out of the box instead of being ignored.
        case Key.Left when SearchBox.CaretIndex == 0:
          e.Handled = true;
          SearchBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Left));
          break;
      }
    }

    private void MoveSelectionUp() {
      if (ListView.ItemsSource is IReadOnlyList<object> items && items.Count > 0)
      {
        var itemIndex = ListView.SelectedIndex;
        if (itemIndex < 0)
        {
          // With nothing selected, the start is one past the end so the first step lands on the
          // last entry. For example, with 5 entries it steps from 5 to 4.
          itemIndex = items.Count;
        }
        // skip headers
        while (itemIndex > 0) {
          itemIndex--;
          if (!(items[itemIndex] is ImItemGroup)) {
            break;
          }
        }
        // If the walk stops on a header at index 0, nothing changes. For example, with entries
        // [group, A, B] and A selected, it steps to the group and stops there.
        if (itemIndex != ListView.SelectedIndex && !(items[itemIndex] is ImItemGroup))
        {
          ListView.SelectedIndex = itemIndex;
          ListView.ScrollIntoView(items[itemIndex]);
        }
      }
    }

    private void MoveSelectionDown()
    {
      if (ListView.ItemsSource is IReadOnlyList<object> items && items.Count > 0)
      {
        // SelectedIndex is -1 with no selection, so the first step lands on index 0.
        var itemIndex = ListView.SelectedIndex;

        // skip headers
        while (itemIndex < items.Count - 1) {
          itemIndex++;
          if (!(items[itemIndex] is ImItemGroup)) {
            break;
          }
        }
        // Guards against the walk ending on a trailing header.
        if (itemIndex != ListView.SelectedIndex && !(items[itemIndex] is ImItemGroup))
        {
          ListView.SelectedIndex = itemIndex;
          ListView.ScrollIntoView(items[itemIndex]);
        }
      }
    }

    /// <summary>
    /// Maxi: shows the selected item
    /// Mini: hides the window and activates the selected item
    /// </summary>
    private void ActivateSelectedItem(object selectedItem)
    {
      if (selectedItem is ScreenItem item)
      {
        // The small window is hidden first; the activation itself is deferred until idle.
        if (this.IsMini() && Window.GetWindow(this) is MiniWindow miniWindow) {
          miniWindow?.Hide();
        }
        // Do later, to leave time for the main window to close
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
        {
          WorkspaceData workspace = App.Current.Workspace;
          if (IsMaxi())
          {
            workspace.Screen.ActivateMaxiItem(item);
          }
          else if (IsMini())
          {
            workspace.RunFast(() =>
            {
              workspace.ActivateMiniItem(item.GetWorkspace());
            });
          }
        }));
      }
    }

    private void ViewItem(ScreenItem item) => OpenItemInMaxi(item, ItemDisplayModes.View);

    private void EditItem(ScreenItem item) => OpenItemInMaxi(item, ItemDisplayModes.Edit);

    private void OpenItemInMaxi(ScreenItem item, ItemDisplayModes itemDisplayMode)
    {
      // Hides the host window, then opens the large window on the item in the requested mode,
      // restoring its previous state.
      Window.GetWindow(this).Hide();
      The.AppHost.OpenMaxi(new MaxiContext(restorePreviousState: true, null, null, item, itemDisplayMode));
    }

    private async void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
      // The menu is rebuilt from scratch every time it opens.
      e.Handled = true;
      if (sender is ContextMenu contextMenu)
      {
        contextMenu.Items.Clear();

        // When the menu is not opened at the mouse pointer, it is anchored to the left of the
        // selected row, using the row's offset and its visual bounds.
        if (contextMenu.Placement != System.Windows.Controls.Primitives.PlacementMode.MousePoint &&
            ListView.ItemContainerGenerator.ContainerFromItem(ListView.SelectedItem) is FrameworkElement selectedListViewItem)
        {
          selectedListViewItem.BringIntoView();
          Vector offset = VisualTreeHelper.GetOffset(selectedListViewItem);
          Rect bounds = VisualTreeHelper.GetDescendantBounds(selectedListViewItem);
          contextMenu.PlacementRectangle = new Rect(offset.X, offset.Y, bounds.Width, bounds.Height);
          contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
        }

        var item = ListView.SelectedItem as ScreenItem;

        if (this.IsMaxi())
        {
          ItemMenuBuilder itemMenuBuilder = new ItemMenuBuilder();
          // Duplicate is offered only when exactly one item is selected.
          Action duplicate = ListView.SelectedItems.Count == 1
            ? App.Current.Workspace.Screen.DuplicateSelectedItem
            : null;
          await itemMenuBuilder.BuildAsync(item, contextMenu, ListView.SelectAll, GetCopySourceVaultIds(),
            CopyToVaultAsync, MoveToTrash, GetItemsToTrash().Count, GetItemsToRestore().Count, GetEditableItems(),
            ListView.SelectedItems.OfType<ScreenItem>(), duplicate);
        }
        else
        {
          if (item != null)
          {
            ItemMenuBuilder itemMenuBuilder = new ItemMenuBuilder();
            // In the small window, null actions and zero counts leave only item-level entries.
            await itemMenuBuilder.BuildAsync(item, contextMenu, null, null, null, null, 0, 0, GetEditableItems(), null, null);

            if (contextMenu.Items.Count == 0)
            {
              contextMenu.Items.Add(new MenuItem { Header = "no data to copy", IsEnabled = false });
            }
            contextMenu.Items.Add(new Separator());

            // This entry is added collapsed, so it is not visible.
            var stickyViewMenuItem = new MenuItem { Header = "Open sticky view", IsEnabled = true, Visibility = Visibility.Collapsed };
            stickyViewMenuItem.Click += (_, __) => ItemWindow.Show(item);
            contextMenu.Items.Add(stickyViewMenuItem);

            var viewMenuItem = new MenuItem { Header = "View in 1Password", IsEnabled = true };
            viewMenuItem.Click += (_, __) => ViewItem(item);
            contextMenu.Items.Add(viewMenuItem);

            var editMenuItem = new MenuItem { Header = "Edit in 1Password", IsEnabled = true };
            editMenuItem.Click += (_, __) => EditItem(item);
            contextMenu.Items.Add(editMenuItem);
          }

          // Closes the menu when nothing was added, which happens when no item is selected.
          if (contextMenu.Items.Count == 0)
          {
            contextMenu.IsOpen = false;
          }
        }
      }
    }

    /// <summary>
    /// Passing false restores trashed items instead; an empty filtered list does nothing.
    /// </summary>
    private void MoveToTrash(bool trash)
    {
      var selectedItems = trash ? GetItemsToTrash() : GetItemsToRestore();
      if (selectedItems.Any())
      {
        App.Current.Workspace.Screen.SetTrashed(trash, selectedItems);
      }
    }

    private List<ScreenItem> GetItemsToTrash()
    {
      return this.ListView.SelectedItems.OfType<ScreenItem>().Where(item => !item.IsTrashed && item.Vault.Permissions.CanMoveToTrash).ToList();
    }

    private List<ScreenItem> GetItemsToRestore()
    {
      return this.ListView.SelectedItems.OfType<ScreenItem>().Where(item => item.IsTrashed && item.Vault.Permissions.CanUpdateItem).ToList();
    }

    private List<ScreenItem> GetEditableItems()
    {
      return this.ListView.SelectedItems.OfType<ScreenItem>().Where(item => item.Vault.Permissions.CanUpdateItem).ToList();
    }

    private IEnumerable<ScreenItem> GetItemsToCopy()
    {
      return this.ListView.SelectedItems.OfType<ScreenItem>().Where(item => item.Vault.Permissions.CanSendItem);
    }

    /// <summary>
    /// Lazy: every enumeration calls RegisterUsage again on each item it yields.
    /// </summary>
    private IEnumerable<long> GetItemIdsToCopy()
    {
      foreach (var item in GetItemsToCopy())
      {
        item.RegisterUsage();
        yield return item.ItemId;
      }
    }

    /// <summary>
    /// Materialized so that repeated Any and Contains calls don't re-run the filter.
    /// </summary>
    private IEnumerable<long> GetCopySourceVaultIds() => GetItemsToCopy().Select(x => x.Vault.VaultId).Distinct().ToList();

    private void SearchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      if (sender is TextBox textBox)
      {
        textBox.SelectAll();
      }
    }

    private void ListView_TargetUpdated(object sender, DataTransferEventArgs e)
    {
      // Scrolls only when the SelectedValue binding target updates.
      if (sender is ListView lv && e.Property == System.Windows.Controls.Primitives.Selector.SelectedValueProperty)
      {
        e.Handled = true;
        lv.ScrollIntoView(lv.SelectedItem);
      }
    }

    private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Only items whose category uuid is "001" are handled here; other double-clicks stay
      // unhandled. If CreateViewDetails returns null, nothing opens.
      if (sender is DependencyObject dependencyObject && this.ListView.ContainerFromElement(dependencyObject) is ListViewItem item && item.DataContext is ScreenItem screenItem && screenItem.Category?.CategoryUuid == "001")
      {
        e.Handled = true;
        WorkspaceItem workspaceItem = screenItem.GetWorkspace();
        workspaceItem.WorkspaceVault.WorkspaceAccount.WorkspaceData.RunFast(() => workspaceItem.CreateViewDetails()?.OpenExternalBrowserAsync());
      }
    }
  }
}
