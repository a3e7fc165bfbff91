/*
 * Mirrors workspace state into objects a WPF view can bind to, and forwards user actions back to
 * the workspace. ScreenData's Refresh copies accounts, compilations, lock state and the vault for
 * new items from a WorkspaceData. It raises change notifications for values it finds changed, then
 * refreshes the mini and maxi screens and finally its counters. Its command methods mostly turn
 * screen items into their workspace counterparts and hand them to the workspace, often scheduling
 * a sync or a database refresh afterwards. WorkspaceImage loads image bytes through an ImageStore
 * cache and drops bytes that do not decode to a frame. ScreenImage turns those bytes into an
 * ImageSource whenever its Refresh sees a different array.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TalroNix.OnePassword
{
  /// <summary>
  /// Every property with a private setter changes only inside IRefresh.Refresh. Each is paired with
  /// a cached PropertyChangedEventArgs, so raising notifications allocates nothing.
  /// </summary>
  internal sealed class ScreenData : NotifyPropertyChanged, IRefresh
  {
    /// <summary>
    /// Set once in the constructor and never null. Refresh reads its state from here, and every
    /// forwarded command is sent here.
    /// </summary>
    private readonly WorkspaceData Workspace;

    public VersionedReadOnlyList<ScreenAccount> Accounts { get; private set; } = VersionedReadOnlyList<ScreenAccount>.Empty;
    private static readonly PropertyChangedEventArgs _AccountsChangedEventArgs = new PropertyChangedEventArgs(nameof(Accounts));

    /// <summary>
    /// Built from the same workspace accounts as Accounts, keeping only those whose IsCloud is
    /// true.
    /// </summary>
    public VersionedReadOnlyList<ScreenAccount> CloudAccounts { get; private set; } = VersionedReadOnlyList<ScreenAccount>.Empty;
    private static readonly PropertyChangedEventArgs _CloudAccountsChangedEventArgs = new PropertyChangedEventArgs(nameof(CloudAccounts));

    public bool IsAccountsMenuVisible { get; private set; }
    private static readonly PropertyChangedEventArgs _IsAccountsMenuVisibleChangedEventArgs = new PropertyChangedEventArgs(nameof(IsAccountsMenuVisible));

    public bool CanLock { get; private set; }
    private static readonly PropertyChangedEventArgs _CanLockChangedEventArgs = new PropertyChangedEventArgs(nameof(CanLock));

    public VersionedReadOnlyList<ICompilation> Compilations { get; private set; } = VersionedReadOnlyList<ICompilation>.Empty;
    private static readonly PropertyChangedEventArgs _CompilationsChangedEventArgs = new PropertyChangedEventArgs(nameof(Compilations));

    private static readonly PropertyChangedEventArgs _ActiveCompilationChangedEventArgs = new PropertyChangedEventArgs(nameof(ActiveCompilation));

    /// <summary>
    /// Stays AllVaults.Instance until the first Refresh copies the workspace's active compilation.
    /// </summary>
    public ICompilation ActiveCompilation { get; private set; } = AllVaults.Instance;

    public ScreenVault VaultToAddItems { get; private set; }
    private static readonly PropertyChangedEventArgs _VaultToAddItemsChangedEventArgs = new PropertyChangedEventArgs(nameof(VaultToAddItems));

    /// <summary>
    /// Read through the workspace on every access, so it reflects whichever maxi screen the
    /// workspace currently holds.
    /// </summary>
    public ScreenMaxi Maxi => Workspace.Maxi.Screen;

    public ScreenMini Mini => Workspace.Mini.Screen;

    /// <summary>
    /// Has no setter of its own, so Refresh raises its notification together with VaultToAddItems.
    /// </summary>
    public bool CanAddItem => VaultToAddItems != null;
    private static readonly PropertyChangedEventArgs _CanAddItemChangedEventArgs = new PropertyChangedEventArgs(nameof(CanAddItem));

    public IEnumerable<ScreenCounter> Counters { get; }

    private string _CompilationFilter = "";
    public string CompilationFilter
    {
      get => _CompilationFilter;
      set
      {
        // Notifies and pushes to the workspace only on a real change. Assigning the same string
        // twice does nothing, but going from "" to null counts as a change.
        if (_CompilationFilter != value)
        {
          _CompilationFilter = value;
          OnPropertyChanged(_CompilationFilterChangedEventArgs);
          Workspace.SetCompilationFilter(_CompilationFilter);
        }
      }
    }
    private static readonly PropertyChangedEventArgs _CompilationFilterChangedEventArgs = new PropertyChangedEventArgs(nameof(CompilationFilter));

    public ScreenData(WorkspaceData workspaceData)
    {
      Workspace = workspaceData ?? throw new ArgumentNullException(nameof(workspaceData));
      // The counter screens are gathered once here. RefreshCounters visits them in this array
      // order.
      Counters = new ScreenCounter[]
        {
          Workspace.RefreshDatabaseCount.Screen,
          Workspace.RefreshDatabaseTime.Screen,
          Workspace.RefreshScreenCount.Screen,
          Workspace.RefreshScreenTime.Screen,
          Workspace.SelectDatabaseCount.Screen,
          Workspace.UpdateDatabaseCount.Screen,
          Workspace.DatabaseTime.Screen,
          Workspace.HttpCount.Screen,
          Workspace.HttpBytes.Screen,
          Workspace.HttpTime.Screen,
          Workspace.ItemIndexCount.Screen,
          Workspace.ItemIndexTime.Screen,
          Workspace.ItemDecryptCount.Screen,
          Workspace.ItemDecryptTime.Screen,
          Workspace.RichIconDatabaseCount.Screen,
          Workspace.RichIconDatabaseBytes.Screen,
          Workspace.RichIconDatabaseTime.Screen,
          Workspace.RichIconWebCount.Screen,
          Workspace.RichIconWebBytes.Screen,
          Workspace.RichIconWebTime.Screen,
          Workspace.AuthSucceeded.Screen,
          Workspace.AuthFailed.Screen,
          Workspace.AuthTime.Screen,
          Workspace.NotifierConnects.Screen,
          Workspace.NotifierFailures.Screen,
          Workspace.NotifierMessages.Screen,
          Workspace.ExceptionsThrown.Screen,
          Workspace.ExceptionsUnhandled.Screen,
        };
    }

    /// <summary>
    /// Scans every item of every vault linearly and returns the first match, or null when none has
    /// the id.
    /// </summary>
    public ScreenItem TryGetItem(long id) => GetAllItems().Where(i => i.ItemId == id).FirstOrDefault();

    /// <summary>
    /// Collects every match instead of only the first. It returns an empty list when no item has
    /// the uuid.
    /// </summary>
    public List<ScreenItem> FindItemsByUuid(string uuid) => GetAllItems().Where(item => item.ItemUuid == uuid).ToList();

    // Get all the items in all vaults of all accounts.
    public IEnumerable<ScreenItem> GetAllItems()
    {
      // Flattens accounts into vaults into items. The second selector drops the account, so only
      // items come out, in account then vault order. The query is lazy and reads Accounts when it
      // is enumerated.
      return Accounts.SelectMany(a => a.Vaults, (a, v) => new { a, v }).SelectMany(a => a.v.Items, (a, i) => i);
    }

    public void GotoItem(ScreenItem item)
    {
      if (item != null)
      {
        // Switches to the item's own vault only when the current compilation lacks it, so a wider
        // compilation that already shows the item is kept.
        if (!ActiveCompilation.ContainsVault(item.Vault))
        {
          Workspace.SetActiveCompilation(item.Vault);
        }

        var categoryFilter = Maxi.ItemList.CategoryFilter;
        // A filter for a different category would hide the item, so it is cleared. A filter
        // matching the item's category is left in place.
        if (categoryFilter != null && categoryFilter != item.Category.CategoryUuid)
        {
          Maxi.ItemList.CategoryFilter = null;
        }

        Maxi.ItemFilter = null;

        // The maxi refresh is handed to the workspace. The selection below is assigned directly,
        // without waiting for it.
        Workspace.SetMaxi(() => Maxi.Refresh());
      }

      // This runs even when item is null, which clears the current selection.
      if (Maxi != null)
      {
        Maxi.ItemList.SelectedItem = item;
      }
    }

    public void ActivateMaxiItem(ScreenItem item)
    {
      // Only items whose category uuid is "001" react; null items and other categories are
      // ignored. On the UI thread the item is decrypted, and only a successful decryption leads to
      // opening it in an external browser.
      if (item?.Category?.CategoryUuid == "001")
      {
        The.AppHost.RunOnUIThread(async () =>
          {
            var decryptedItem = await item.GetWorkspace().DecryptAsync();
            if (decryptedItem.IsSuccessfull)
            {
              var viewModel = new ItemViewModel(item, decryptedItem);
              if (viewModel != null)
              {
                await viewModel.OpenExternalBrowserAsync();
              }
            }
          });
      }
    }

    public void SetFavorite(bool isFavorite, IEnumerable<ScreenItem> items)
    {
      if (items == null)
      {
        throw new ArgumentNullException(nameof(items));
      }

      // The projection to workspace items is passed unevaluated, so it runs only when the
      // workspace enumerates it.
      Workspace.SetFavorite(isFavorite, items.Select(item => item.GetWorkspace()));
    }

    public void SetTrashed(bool isTrashed, IEnumerable<ScreenItem> itemsToDelete)
    {
      if (itemsToDelete == null)
      {
        throw new ArgumentNullException(nameof(itemsToDelete));
      }

      Workspace.SetTrashed(isTrashed, itemsToDelete.Select(i => i.GetWorkspace()));
    }

    public async Task EmptyTrashAsync(IEnumerable<ScreenVault> vaults)
    {
      if (vaults == null)
      {
        throw new ArgumentNullException(nameof(vaults));
      }

      // Starts at 0, and each later Post receives the id returned by the previous one, so all
      // vaults report through that id.
      var bannerId = 0;
      var accountsToSync = new HashSet<WorkspaceAccount>();
      foreach (ScreenVault vault in vaults)
      {
        // Vaults of non-cloud accounts are skipped entirely: no banner, no session call and no
        // sync.
        if (vault.Account.IsCloud)
        {
          // The account is added before the content version lookup, so it still syncs even if no
          // vault row version is found.
          accountsToSync.Add(vault.GetWorkspace().WorkspaceAccount);
          bannerId = The.Banners.Post($"Emptying trash for {vault.TitleWithAccount}...", BannerStyle.Information, bannerId);
          var vaultContentVersion = await The.Database.GetVaultContentVersionAsync($"getting vault row {vault.VaultId} for emptying trash", vault.VaultId);
          // Without a stored content version the vault is skipped, and no empty-trash call is made
          // for it.
          if (vaultContentVersion.HasValue)
          {
            var operationHistory = new OperationHistory("empty trash", null);
            var isErrorFree = await vault.GetWorkspace().WorkspaceAccount.Session.EmptyTrashAsync(operationHistory, vault.VaultUuid, vaultContentVersion.Value);
            if (!isErrorFree)
            {
              The.Banners.Post($"Error while emptying trash for {vault.TitleWithAccount}.", BannerStyle.Error);
            }

            // The history is flushed whether or not the session reported errors.
            operationHistory.Flush(true);
          }
        }
      }

      // The set syncs each account once, even when several of the chosen vaults belong to it, and
      // only after all vaults are processed.
      foreach (WorkspaceAccount account in accountsToSync)
      {
        account.StartSync();
      }

      The.Banners.Post(null, BannerStyle.Information, bannerId);
    }

    public void SetActiveCompilation(ICompilation compilation)
    {
      // ActiveCompilation here only reflects the change after the next Refresh.
      Workspace.SetActiveCompilation(compilation);
    }

    public void SetMiniCategoryFilter(string categoryFilter)
    {
      if (Mini != null)
      {
        Mini.ItemList.CategoryFilter = categoryFilter;
      }
    }

    public void DeleteEditedItem()
    {
      if (Maxi != null)
      {
        // The selection is cleared at once. The details and the maxi refresh go through SetMaxi.
        Maxi.ItemList.SelectedItem = null;
      }

      Workspace.SetMaxi(() =>
      {
        Workspace.Maxi.Details = null;
        Workspace.Maxi.Refresh();
      });
    }

    public void DuplicateSelectedItem()
    {
      if (Maxi?.ItemList.SelectedItem != null)
      {
        ScreenItem sourceItem = Maxi.ItemList.SelectedItem;
        if (sourceItem?.Category != null && sourceItem.Vault != null)
        {
          // Makes a fresh item with a new short uuid in the same vault and category as the source.
          // The copy's contents come later from CreateDetailsEditViewModel.
          var item = new WorkspaceItem(sourceItem.Vault.GetWorkspace(), sourceItem.Category.GetWorkspace(), Uuid.CreateShort());
          ((IRefresh)item.ScreenItem).Refresh();
          // The permission is read from the new item's workspace vault. If it denies creation,
          // nothing is saved or shown.
          if (item.WorkspaceVault.Permissions.CanCreateItem)
          {
            // An edit still in progress is saved before the copy replaces the details pane.
            Maxi?.SaveUnfinishedEdit();
            sourceItem.RegisterUsage();
            Workspace.SetMaxi(() =>
              {
                ItemEditModel viewModel = item.CreateDetailsEditViewModel(sourceItem.GetWorkspace());
                if (viewModel != null)
                {
                  // Appends a suffix to the source title, so a title of "Bank" becomes "Bank -
                  // copy".
                  viewModel.OverviewJson["title"] = Json.GetString(viewModel.OverviewJson, "title") + " - copy";
                }

                Workspace.Maxi.Details = viewModel;
                Workspace.Maxi.Refresh();
              });
          }
        }
      }
    }

    public void RestoreTrashedItem()
    {
      var itemId = Maxi?.Details?.Item?.ItemId ?? 0;
      // An id of 0 means no item is shown. After that check, Details and Item are known to be
      // non-null, so the inner accesses need no null guard.
      if (itemId != 0 && (Maxi?.Details.Item.Vault.Permissions.CanUpdateItem ?? false))
      {
        using (var db = new Db($"restoring trashed item {itemId}"))
        {
          // A raw SQL update bypasses the EF change tracker. It stamps updated_at with the current
          // Unix seconds, bumps local_edit_count, clears the trash flag and the rejection fields,
          // then lets sync and a scheduled refresh pick up the change.
          db.Database.ExecuteSqlRaw(
              "update items set updated_at={0}, local_edit_count=local_edit_count+1, trashed=0, rejected_build_version=null, rejection_reason=null where id={1}",
              DateTimeOffset.Now.ToUnixTimeSeconds(),
              itemId);
        }

        The.Console.Info($"Restored item {itemId}.");
        Maxi?.Details.Item.Vault.GetWorkspace().WorkspaceAccount.StartSync();
        App.Current.Workspace.ScheduleRefreshFromDatabase($"restored item {itemId} from trash");
      }
    }

    public void CancelEdit()
    {
      Workspace.SetMaxi(() =>
      {
        // Falls back to the view details of the selected item. With no selection, the details
        // become null.
        Workspace.Maxi.Details = Maxi.ItemList.SelectedItem?.GetWorkspace().CreateViewDetails();
        Workspace.Maxi.Refresh();
      });
    }

    public void CreateMini()
    {
      // Applies the category filter "001" only when the mini screen reports being at a browser
      // with a URL. Otherwise no category filter is set.
      Mini.ItemList.CategoryFilter = Mini.IsAtBrowserWithUrl() ? "001" : null;
      Mini.ItemFilter = null;
    }

    public void CreateMaxi(MaxiContext maxiContext)
    {
      // Opening the maxi screen drops any shown details and restores the category filter saved in
      // settings.
      Workspace.SetMaxi(() =>
      {
        Workspace.Maxi.Details = null;
        Maxi.ItemList.CategoryFilter = The.Settings.CategoryFilter;
        Maxi.ItemFilter = null;
        Workspace.Maxi.Refresh();
      });
    }

    public void SaveEdit(Action afterSave = null)
    {
      Workspace.SaveEdit(afterSave);
    }

    public void Export(IEnumerable<ScreenItem> items, string fileName)
    {
      if (items == null)
      {
        throw new ArgumentNullException(nameof(items));
      }

      if (fileName == null)
      {
        throw new ArgumentNullException(nameof(fileName));
      }

      Workspace.Export(items.Select(i => i.GetWorkspace()), fileName);
    }

    public void UpdateTag(IEnumerable<ScreenItem> screenItems, string tag, bool add)
    {
      // Materialised with ToList so the items are resolved before the slow work runs. A null
      // sequence throws from Select, and an empty one does nothing.
      var workspaceItems = screenItems.Select(screenItem => screenItem.GetWorkspace()).ToList();

      if (workspaceItems.Count > 0)
      {
        Workspace.RunSlow(() =>
          {
            foreach (var workspaceItem in workspaceItems)
            {
              workspaceItem.UpdateTag(tag, add);
            }

            // One refresh is scheduled after all tags are updated. Then each distinct account of
            // the touched items starts syncing once.
            Workspace.ScheduleRefreshFromDatabase("tags are updated");

            foreach (var workspaceAccount in workspaceItems.Select(workspaceItem => workspaceItem.WorkspaceVault.WorkspaceAccount).Distinct())
            {
              workspaceAccount.StartSync();
            }
          });
      }
    }

    [Obsolete("use properties on ScreenData")]
    public static ScreenVault SelectVaultToAddItem(List<ScreenVault> vaults, bool lookAtSettings = true)
    {
      if (vaults.Count == 0)
      {
        return null;
      }

      if (vaults.Count == 1)
      {
        return vaults[0];
      }

      if (lookAtSettings)
      {
        ScreenVault vaultToAddItem = vaults.FirstOrDefault(v => v.VaultId == The.Settings.VaultIdForSaving);
        if (vaultToAddItem != null)
        {
          return vaultToAddItem;
        }
      }

      ScreenVault defaultVault = vaults.FirstOrDefault(x => x.VaultType == "P");
      if (defaultVault != null)
      {
        return defaultVault;
      }

      return vaults.Count == 1 ? vaults[0] : null;
    }

    void IRefresh.Refresh()
    {
      // The stopwatch covers the list updates through the maxi refresh but not the counter
      // refresh.
      var stopwatch = Stopwatch.StartNew();

      // Accounts.
      this.RefreshList(Accounts, Workspace.Accounts, x => x.ScreenAccount, x => Accounts = x, _AccountsChangedEventArgs);
      // Runs after Accounts so both lists come from the same workspace snapshot.
      this.RefreshList(CloudAccounts, Workspace.Accounts, x => x.ScreenAccount, x => CloudAccounts = x, _CloudAccountsChangedEventArgs, x => x.IsCloud);
      this.RefreshList(Compilations, Workspace.Compilations, x => Compilations = x, _CompilationsChangedEventArgs);

      if (ActiveCompilation != Workspace.ActiveCompilation)
      {
        ActiveCompilation = Workspace.ActiveCompilation;
        OnPropertyChanged(_ActiveCompilationChangedEventArgs);
      }

      // The accounts menu shows only when the app is unlocked and at least one account exists,
      // using the Accounts list refreshed just above.
      bool isAccountsMenuVisible = !The.AppLock.IsLocked && Accounts.Count > 0;
      if (IsAccountsMenuVisible != isAccountsMenuVisible)
      {
        IsAccountsMenuVisible = isAccountsMenuVisible;
        OnPropertyChanged(_IsAccountsMenuVisibleChangedEventArgs);
      }

      bool canLock = !The.AppLock.IsLocked && The.AppLock.Exists();
      if (CanLock != canLock)
      {
        CanLock = canLock;
        OnPropertyChanged(_CanLockChangedEventArgs);
      }

      // CanAddItem is true if a vault is available.
      bool oldCanAddItem = CanAddItem;
      // oldCanAddItem is taken before the change, so CanAddItem notifies only on a switch between
      // null and a vault. Moving from vault A to vault B raises only the VaultToAddItems
      // notification.
      if (VaultToAddItems != Workspace.VaultToAddItems?.ScreenVault)
      {
        VaultToAddItems = Workspace.VaultToAddItems?.ScreenVault;
        OnPropertyChanged(_VaultToAddItemsChangedEventArgs);
        if (CanAddItem != oldCanAddItem)
        {
          OnPropertyChanged(_CanAddItemChangedEventArgs);
        }
      }

      // Refresh windows.
      Mini.Refresh();
      Maxi.Refresh();

      stopwatch.Stop();
      Workspace.RefreshScreenCount.Increment(1L);
      // The elapsed milliseconds go into the time counter, while the count counter gains 1 per
      // refresh.
      Workspace.RefreshScreenTime.Increment(stopwatch.ElapsedMilliseconds);

      // Finally refresh all the counters.
      RefreshCounters();
    }

    private void RefreshCounters()
    {
      foreach (IRefresh counter in Counters)
      {
        counter.Refresh();
      }
    }
  }

  /// <summary>
  /// Holds the bytes of one image, chosen by uuid, plus the ScreenImage built on top of it. The
  /// ScreenImage reads Content on its own Refresh.
  /// </summary>
  internal sealed class WorkspaceImage
  {
    public string Uuid { get; internal set; }
    public byte[] Content { get; set; }
    public bool RequiresBorder { get; private set; }
    public ScreenImage ScreenImage { get; }

    public WorkspaceImage(bool requiresBorder = false)
    {
      RequiresBorder = requiresBorder;
      this.ScreenImage = new ScreenImage(this);
    }

    /// <summary>
    /// Does nothing when the uuid is unchanged, even if requiresBorder differs. A null or empty
    /// uuid clears Content and leaves RequiresBorder as it was. Otherwise a cache hit is used as
    /// is, and a miss calls getContent.
    /// </summary>
    public void Refresh(string uuid, ImageStore imageStore, Func<string, byte[]> getContent, bool requiresBorder = false)
    {
      if (Uuid != uuid)
      {
        Uuid = uuid;

        if (!string.IsNullOrEmpty(Uuid))
        {
          Content = imageStore.Get(Uuid);
          RequiresBorder = requiresBorder;
          if (Content == null)
          {
            Content = getContent(Uuid);
            if (Content != null)
            {
              using (var stream = new System.IO.MemoryStream(Content))
              {
                BitmapDecoder decoder;
                try
                {
                  // Decoding serves only as a check. An unsupported format or a decoder with no
                  // frames makes Content null.
                  decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
                }
                catch (NotSupportedException)
                {
                  decoder = null;
                }

                BitmapFrame frame = decoder?.Frames.FirstOrDefault();
                if (frame == null)
                {
                  Content = null;
                }
              }
            }

            // A null Content removes the cache entry, so a failed load is not cached and the
            // loader runs again the next time this uuid is newly set.
            imageStore.Update(Uuid, Content);
          }
        }
        else
        {
          Content = null;
        }
      }
    }
  }

  /// <summary>
  /// Builds a WPF image from the bytes of its WorkspaceImage and notifies bindings when the image
  /// or its border flag changes.
  /// </summary>
  internal sealed class ScreenImage : NotifyPropertyChanged
  {
    private readonly WorkspaceImage Workspace;
    private byte[] Content;

    public System.Windows.Media.ImageSource ImageSource { get; private set; }
    public bool RequiresBorder { get; private set; }

    public ScreenImage(WorkspaceImage workspace)
    {
      Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
    }

    public void Refresh()
    {
      // The arrays are compared by reference. A new array with identical bytes still rebuilds the
      // image, and changed bytes in the same array are not noticed.
      if (Content != Workspace.Content)
      {
        Content = Workspace.Content;
        if ((Workspace.Content == null) || (Workspace.Content.Length == 0))
        {
          ImageSource = null;
        }
        else
        {
          var image = new BitmapImage();
          var stream = new System.IO.MemoryStream(Workspace.Content);
          image.BeginInit();
          image.StreamSource = stream;

          try
          {
            // EndInit decodes the stream. The failures listed below leave ImageSource null instead
            // of throwing.
            image.EndInit();
            ImageSource = image;
          }
          catch (Exception ex) when ((ex is NotSupportedException) || (ex is InvalidOperationException) || (ex is OutOfMemoryException))
          {
            ImageSource = null;
          }
        }

        // Raised on every content change, even from an empty array to null, where ImageSource
        // stays null.
        OnPropertyChanged(_ImageSourceChangedEventArgs);

        // RequiresBorder is copied only when the content also changed.
        if (RequiresBorder != Workspace.RequiresBorder)
        {
          RequiresBorder = Workspace.RequiresBorder;
          OnPropertyChanged(_RequiresBorderChangedEventArgs);
        }
      }
    }

    /// <summary>
    /// Returns the bytes copied at the last Refresh, which can lag behind the workspace image.
    /// </summary>
    public byte[] GetContent() => Content;

    private static readonly PropertyChangedEventArgs _ImageSourceChangedEventArgs = new PropertyChangedEventArgs(nameof(ImageSource));
    private static readonly PropertyChangedEventArgs _RequiresBorderChangedEventArgs = new PropertyChangedEventArgs(nameof(RequiresBorder));
  }

  /// <summary>
  /// An in-memory cache of image bytes keyed by uuid. Get throws on a null uuid because Dictionary
  /// rejects null keys, and it returns null for unknown ones.
  /// </summary>
  internal sealed class ImageStore
  {
    private sealed class StoreEntry
    {
      public byte[] Content;
    }

    private readonly Dictionary<string, StoreEntry> Entries = new Dictionary<string, StoreEntry>();

    public byte[] Get(string uuid)
    {
      return Entries.TryGetValue(uuid, out StoreEntry entry) ? entry.Content : null;
    }

    public void Update(string uuid, byte[] content)
    {
      // A null uuid is ignored. Null content removes the entry, and otherwise the existing entry
      // object is reused and its bytes replaced.
      if (uuid != null)
      {
        if (content != null)
        {
          if (!Entries.TryGetValue(uuid, out StoreEntry entry))
          {
            entry = new StoreEntry();
            Entries[uuid] = entry;
          }

          entry.Content = content;
        }
        else
        {
          Entries.Remove(uuid);
        }
      }
    }
  }
}
