/*
 * Mirrors workspace-layer objects into bindable screen objects that raise PropertyChanged. Each
 * screen class holds a readonly reference to its workspace counterpart. Its Refresh pulls values
 * across and mostly notifies only for values that differ. Setters and commands push in the other
 * direction: filter and sidebar changes are forwarded to the workspace, and edits, item creation
 * and usage registration run as workspace calls through WorkspaceData.RunSlow. ScreenMaxi and
 * ScreenMini refresh their item list before their own links, browser state or details. Item and
 * vault images are chosen from a fallback chain, and each candidate is refreshed before its
 * ImageSource is tested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.ComponentModel;

#pragma warning disable CS0618

namespace TalroNix.OnePassword
{
  /// <summary>
  /// Screen counterpart of one WorkspaceItem. All its settable properties stay at their defaults
  /// (null strings, zero, false, null Urls) until the first IRefresh.Refresh copies them over.
  /// </summary>
  internal sealed class ScreenItem : NotifyPropertyChanged, IRefresh
  {
    /// <summary>
    /// Cached event args are reused for every notification; each string must match the property
    /// name exactly, or bound views will not update.
    /// </summary>
    private static readonly PropertyChangedEventArgs _IdChangedEventArgs = new PropertyChangedEventArgs("ItemId");
    private static readonly PropertyChangedEventArgs _ItemUuidChangedEventArgs = new PropertyChangedEventArgs("ItemUuid");
    private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs("Title");
    private static readonly PropertyChangedEventArgs _SubtitleChangedEventArgs = new PropertyChangedEventArgs("Subtitle");
    private static readonly PropertyChangedEventArgs _IsChangedEventArgs = new PropertyChangedEventArgs("IsChanged");
    private static readonly PropertyChangedEventArgs _IsRefusedEventArgs = new PropertyChangedEventArgs("IsRefused");
    private static readonly PropertyChangedEventArgs _IsTrashedEventArgs = new PropertyChangedEventArgs("IsTrashed");
    private static readonly PropertyChangedEventArgs _FavoriteIndexChangedEventArgs = new PropertyChangedEventArgs("IsFavorite");
    private static readonly PropertyChangedEventArgs _WatchtowerMessageChangedEventArgs = new PropertyChangedEventArgs("WatchtowerMessage");
    private static readonly PropertyChangedEventArgs _PasswordAgeDaysChangedEventArgs = new PropertyChangedEventArgs("PasswordAgeDays");    
    private static readonly PropertyChangedEventArgs _IsPasswordOlderThan3YearsChangedEventArgs = new PropertyChangedEventArgs("IsPasswordOlderThan3Years");
    private static readonly PropertyChangedEventArgs _IsPassword1To3YearsOldChangedEventArgs = new PropertyChangedEventArgs("IsPassword1To3YearsOld");
    private static readonly PropertyChangedEventArgs _IsPassword6To12MonhtsOldChangedEventArgs = new PropertyChangedEventArgs("IsPassword6To12MonthsOld");
    private static readonly PropertyChangedEventArgs _IsWeakPasswordChangedEventArgs = new PropertyChangedEventArgs("IsWeakPassword");
    private static readonly PropertyChangedEventArgs _PasswordHashChangedEventArgs = new PropertyChangedEventArgs("PasswordHash");
    private static readonly PropertyChangedEventArgs _PasswordHintChangedEventArgs = new PropertyChangedEventArgs("PasswordHint");
    private static readonly PropertyChangedEventArgs _TagsChangedEventArgs = new PropertyChangedEventArgs("Tags");
    private static readonly PropertyChangedEventArgs _UrlsChangedEventArgs = new PropertyChangedEventArgs("Urls");
    /// <summary>
    /// The item this object mirrors, fixed at construction; refresh values and commands are all
    /// read or routed through it.
    /// </summary>
    private readonly WorkspaceItem WorkspaceItem;
    private static readonly PropertyChangedEventArgs _CreatedAtChangedEventArgs = new PropertyChangedEventArgs("CreatedAt");
    private static readonly PropertyChangedEventArgs _UpdatedAtChangedEventArgs = new PropertyChangedEventArgs("UpdatedAt");
    private static readonly PropertyChangedEventArgs _ItemImageChangedEventArgs = new PropertyChangedEventArgs("ItemImage");

    [Obsolete("we should not have need for id at screen level")]
    public long ItemId { get; private set; }

    public string ItemUuid { get; private set; }
    public long  CreatedAt { get; private set; }
    public long  UpdatedAt { get; private set; }
    public string Title { get; private set; }
    public string Subtitle { get; private set; }
    public bool IsTrashed { get; private set; }
    public bool IsChanged { get; private set; }
    public bool IsRefused { get; private set; }
    public bool IsFavorite { get; private set; }
    public Watchtower.Message WatchtowerMessage { get; private set; }

    /// <summary>
    /// Vault and Category are not stored: each read walks the workspace links to the current screen
    /// object, so they have no change notification of their own.
    /// </summary>
    public ScreenVault Vault {
      get { return WorkspaceItem.WorkspaceVault.ScreenVault; }
    }

    public ScreenCategory Category {
      get { return WorkspaceItem.WorkspaceCategory.ScreenCategory; }
    }

    /// <summary>
    /// The three age flags are computed from the day count. For example, 400 days sets only
    /// IsPassword1To3YearsOld, 1095 days sets only IsPasswordOlderThan3Years, and 0 to 181 days
    /// sets none of them.
    /// </summary>
    public short PasswordAgeDays  { get; private set; }   
    public bool IsPasswordOlderThan3Years => PasswordAgeDays >= 3 * 365;          // 3y
    public bool IsPassword1To3YearsOld => PasswordAgeDays >= 1 * 365 && PasswordAgeDays < (3 * 365);        // 1y to 3y
    public bool IsPassword6To12MonthsOld => PasswordAgeDays >= 182 && PasswordAgeDays < 365;        // 6m to 12m

    public bool IsWeakPassword { get; private set; }
    public int PasswordHash { get; private set; }
    public string PasswordHint { get; private set; }
    public string[] Tags { get; private set; }
    public List<ItemUrl> Urls { get; private set; }

    public ScreenItem(WorkspaceItem workspaceItem) => WorkspaceItem = workspaceItem;

    [Obsolete("for transition period only")]
    public WorkspaceItem GetWorkspace() => WorkspaceItem;
    /// <summary>
    /// Both commands hand the real work to the workspace item inside WorkspaceData.RunSlow; the
    /// screen item keeps no state for them.
    /// </summary>
    public void RegisterUsage() => GetWorkspaceData().RunSlow(() => WorkspaceItem.RegisterUsage());
    public void         Edit() => GetWorkspaceData().RunSlow(() => WorkspaceItem.Edit());

    private WorkspaceData GetWorkspaceData() => WorkspaceItem.WorkspaceVault.WorkspaceAccount.WorkspaceData;

    /// <summary>
    /// Compares each workspace value with the current one and assigns and notifies only on a
    /// difference, so repeated calls with unchanged data raise nothing.
    /// </summary>
    void IRefresh.Refresh()
    {
      var x = WorkspaceItem;

      // Reading the [Obsolete] ItemId would warn with CS0618; that warning is disabled at the top
      // of the file.
      if (ItemId != x.ItemId)               { ItemId           = x.ItemId;               OnPropertyChanged(_IdChangedEventArgs); }
      if (CreatedAt != x.CreatedAt) { CreatedAt = x.CreatedAt; OnPropertyChanged(_CreatedAtChangedEventArgs); }
      if (UpdatedAt != x.UpdatedAt) { UpdatedAt = x.UpdatedAt; OnPropertyChanged(_UpdatedAtChangedEventArgs); }

      if (ItemUuid != x.ItemUuid) { ItemUuid = x.ItemUuid; OnPropertyChanged(_ItemUuidChangedEventArgs); }
      if (this.Title != x.Title) { Title = x.Title; OnPropertyChanged(_TitleChangedEventArgs); }
      if (Subtitle != x.Subtitle)
      {
        Subtitle = x.Subtitle; OnPropertyChanged(_SubtitleChangedEventArgs);
      }
      if (IsChanged != x.IsChanged) { IsChanged = x.IsChanged; OnPropertyChanged(_IsChangedEventArgs); }
      if (IsRefused != x.IsRefused) { IsRefused = x.IsRefused; OnPropertyChanged(_IsRefusedEventArgs); }
      if (IsTrashed != x.IsTrashed) { IsTrashed = x.IsTrashed; OnPropertyChanged(_IsTrashedEventArgs); }
      if (IsFavorite != x.IsFavorite) { IsFavorite = x.IsFavorite; OnPropertyChanged(_FavoriteIndexChangedEventArgs); }
      if (WatchtowerMessage != x.WatchtowerMessage) { WatchtowerMessage = x.WatchtowerMessage; OnPropertyChanged(_WatchtowerMessageChangedEventArgs); }
      // The age flags have no setters, so they are notified together with PasswordAgeDays;
      // otherwise bindings would keep showing the old flag values.
      if (PasswordAgeDays != x.PasswordAgeDays)
      {
        PasswordAgeDays = x.PasswordAgeDays;
        OnPropertyChanged(_PasswordAgeDaysChangedEventArgs);
        OnPropertyChanged(_IsPasswordOlderThan3YearsChangedEventArgs);
        OnPropertyChanged(_IsPassword6To12MonhtsOldChangedEventArgs);
        OnPropertyChanged(_IsPassword1To3YearsOldChangedEventArgs);
      }
      if (IsWeakPassword != x.IsWeakPassword) { IsWeakPassword = x.IsWeakPassword; OnPropertyChanged(_IsWeakPasswordChangedEventArgs); }
      if (PasswordHash != x.PasswordHash) { PasswordHash = x.PasswordHash; OnPropertyChanged(_PasswordHashChangedEventArgs); }
      if (PasswordHint != x.PasswordHint) { PasswordHint = x.PasswordHint; OnPropertyChanged(_PasswordHintChangedEventArgs); }
      // Tags is an array, so != compares references. A new array with identical contents still
      // raises Tags, and changes made inside the same array raise nothing.
      if (Tags != x.Tags) {Tags = x.Tags; OnPropertyChanged(_TagsChangedEventArgs);}

      // On the first refresh Urls is null, so the list is always copied. After that, SequenceEqual
      // compares element by element, and ToList keeps a separate list from the workspace's.
      if(Urls == null || !this.Urls.SequenceEqual(x.Urls)) { Urls = x.Urls.ToList(); OnPropertyChanged(_UrlsChangedEventArgs); }

      // The image is re-chosen on every refresh because it depends on the Urls and category just
      // copied.
      RefreshItemImage();
    } 

    public ScreenImage ItemImage { get; private set; }
    /// <summary>
    /// Picks the first image with a source from this chain: the item's custom image, then, if rich
    /// icons are enabled, a per-domain image for logins or a per-software image, and finally the
    /// category image.
    /// </summary>
    public void RefreshItemImage()
    {
      ScreenImage itemImage = WorkspaceItem.CustomItemImage?.ScreenImage;

      // The custom image is refreshed before its ImageSource is tested; a missing custom image or
      // a null source falls through to the fallbacks.
      itemImage?.Refresh();

      if (itemImage?.ImageSource == null)
      {
        if (The.Settings.UseRichIcons)
        {
          switch (Category.CategoryUuid)
          {
            case "001": // login
              foreach (var url in this.Urls)
              {
                Uri uri;
                if (Uri.TryCreate(url.Url, UriKind.Absolute, out uri) || Uri.TryCreate("https://" + url.Url, UriKind.Absolute, out uri))
                {
                  itemImage = WorkspaceItem.WorkspaceVault.WorkspaceAccount.WorkspaceData.TryGetDomainScreenImage(uri.Host);
                  if (itemImage != null)
                  {
                    itemImage.Refresh();
                    // This break leaves only the foreach. If no URL yields a sourced image,
                    // itemImage keeps the last lookup result, and the category fallback below
                    // replaces it.
                    if (itemImage.ImageSource != null)
                      break;
                  }
                }
              }
              break;

            case "100": // software
              // Software items get a single lookup, keyed by the name GetSoftwareNameForRichIcons
              // returns.
              itemImage = WorkspaceItem.WorkspaceVault.WorkspaceAccount.WorkspaceData.TryGetSoftwareScreenImage(WorkspaceItem.GetSoftwareNameForRichIcons());
              if (itemImage != null)
                itemImage.Refresh();
              break;

            default:
              break;
          }
        }
        // The category image is not refreshed here; that happens below once it becomes ItemImage.
        if (itemImage == null || itemImage.ImageSource == null)
          itemImage = Category.CategoryImage;
      }

      // Reference comparison: the change is raised only when a different image object is chosen.
      if (ItemImage != itemImage)
      {
        ItemImage = itemImage;
        OnPropertyChanged(_ItemImageChangedEventArgs);
      }

      // The chosen image is refreshed on every call, including a category fallback that was not
      // refreshed on the way.
      if (this.ItemImage != null)
        this.ItemImage.Refresh();
    }
  }

  /// <summary>
  /// Screen side of WorkspaceMaxi: item filter, sidebar tab, link lists, selected link and details.
  /// Setters forward user changes to the workspace, and Refresh pulls the workspace state back.
  /// </summary>
  internal sealed class ScreenMaxi : NotifyPropertyChanged
  {
    private static readonly PropertyChangedEventArgs _ItemFilterChangedEventArgs = new PropertyChangedEventArgs("ItemFilter");
    private static readonly PropertyChangedEventArgs _SidebarTabChangedEventArgs = new PropertyChangedEventArgs("SidebarTab");
    private static readonly PropertyChangedEventArgs _SelectedLinkChangedEventArgs = new PropertyChangedEventArgs("SelectedLink");
    private static readonly PropertyChangedEventArgs _DetailsChangedEventArgs = new PropertyChangedEventArgs("Details");
    /// <summary>
    /// The lists start as Empty so bindings see a non-null list before the first Refresh.
    /// </summary>
    public VersionedReadOnlyList<ScreenLink> PinnedLinks { get; private set; } = VersionedReadOnlyList<ScreenLink>.Empty;
    public VersionedReadOnlyList<ScreenLink> CategoryLinks { get; private set; } = VersionedReadOnlyList<ScreenLink>.Empty;
    public VersionedReadOnlyList<ScreenLink> TagLinks { get; private set; } = VersionedReadOnlyList<ScreenLink>.Empty;
    private static readonly PropertyChangedEventArgs _PinnedLinksChangedEventArgs = new PropertyChangedEventArgs("PinnedLinks");
    private static readonly PropertyChangedEventArgs _CategoryLinksChangedEventArgs = new PropertyChangedEventArgs("CategoryLinks");
    private static readonly PropertyChangedEventArgs _TagLinksChangedEventArgs = new PropertyChangedEventArgs("TagLinks");
    private readonly WorkspaceMaxi Workspace;

    /// <summary>
    /// Ensures the selected link is restored from the item list's category filter once only, on the
    /// first Refresh.
    /// </summary>
    private bool IsSelectedLinkRestored;

    private string _ItemFilter;
    /// <summary>
    /// Field initializers run before the constructor, so the starting tab comes from the settings,
    /// not from the workspace.
    /// </summary>
    private SidebarTabs _SidebarTab = The.Settings.SidebarTab;

  
    /// <summary>
    /// Equal strings (value comparison) do nothing; on a real change the property is notified first
    /// and the workspace told after.
    /// </summary>
    public string ItemFilter
    {
      get
      {
        return _ItemFilter;
      }
      set
      {
        if (_ItemFilter != value)
        {
          _ItemFilter = value;
          OnPropertyChanged(_ItemFilterChangedEventArgs);
          Workspace.NotifyItemFilterChanged(_ItemFilter);
        }
      }
    }

    public SidebarTabs SidebarTab
    {
      get
      {
        return _SidebarTab;
      }
      set
      {
        if (_SidebarTab != value)
        {
          _SidebarTab = value;
          OnPropertyChanged(_SidebarTabChangedEventArgs);
          Workspace.NotifySidebarTabChanged(_SidebarTab);
        }
      }
    }

    private ScreenLink _SelectedLink;
    /// <summary>
    /// A non-null link pushes its CategoryFilter into the item list; setting null clears the
    /// selection but leaves the list's filter as it was.
    /// </summary>
    public ScreenLink SelectedLink
    {
      get
      {
        return _SelectedLink;
      }
      set
      {
        if (_SelectedLink != value)
        {
          _SelectedLink = value;
          OnPropertyChanged(_SelectedLinkChangedEventArgs);
          if (_SelectedLink != null) ItemList.CategoryFilter = _SelectedLink.CategoryFilter;
        }
      }
    }

    public ItemModel Details { get; private set; }
    public void SaveUnfinishedEdit()
    {
      Workspace.SaveUnfinishedEdit();
    }

    /// <summary>
    /// Details is a reference copy of the workspace's current details, notified only when a
    /// different object appears.
    /// </summary>
    private void RefreshDetails()
    {
      if (Details != Workspace.Details)
      {
        Details = Workspace.Details;
        OnPropertyChanged(_DetailsChangedEventArgs);
      }
    }

    /// <summary>
    /// Each link list hands RefreshList the current screen list, the workspace list, the map from a
    /// workspace link to its Screen object, a setter for replacing the property and the event to
    /// raise.
    /// </summary>
    private void RefreshPinnedLinks() => RefreshList(PinnedLinks, Workspace.PinnedLinks, x => x.Screen, x => PinnedLinks = x, _PinnedLinksChangedEventArgs);
    private void RefreshCategoryLinks() => RefreshList(CategoryLinks, Workspace.CategoryLinks, x => x.Screen, x => CategoryLinks = x, _CategoryLinksChangedEventArgs);
    private void RefreshTagLinks() => RefreshList(TagLinks, Workspace.TagLinks, x => x.Screen, x => TagLinks = x, _TagLinksChangedEventArgs);

    /// <summary>
    /// Fixed at construction; the set of security links never changes, and its links are only
    /// refreshed in place.
    /// </summary>
    public IEnumerable<ScreenLink> SecurityLinks { get; }

    private void RefreshSecurityLinks()
    {
      // The typed foreach casts each link to IRefresh, so every security link must implement it or
      // the loop throws InvalidCastException.
      foreach (IRefresh y in SecurityLinks)
        y.Refresh();
    }

    public ScreenItemList ItemList => Workspace.ItemList.Screen;

    /// <summary>
    /// The filter is written to the field, bypassing the setter, so the workspace is not notified
    /// of its own value. ToArray keeps the same screen link objects instead of re-running the
    /// Select on every enumeration.
    /// </summary>
    public ScreenMaxi(WorkspaceMaxi workspaceMaxi)
    {
      this.Workspace = workspaceMaxi;
      _ItemFilter = Workspace.ItemFilter;
      this.SecurityLinks = Workspace.SecurityLinks.Select(workspaceLink => workspaceLink.Screen).ToArray();
    }

    /// <summary>
    /// Selection restore runs last because it searches the link lists just refreshed; before the
    /// first refresh they are Empty, so nothing would match.
    /// </summary>
    public void Refresh()
    {
      ItemList.Refresh();

      RefreshPinnedLinks();
      RefreshCategoryLinks();
      RefreshTagLinks();
      RefreshSecurityLinks();
      RefreshDetails();

      if (!IsSelectedLinkRestored)
      {
        IsSelectedLinkRestored = true;
        // Search order is pinned, category, tag, then security links, and the first link whose
        // CategoryFilter equals the item list's filter wins. If none matches, SelectedLink is set
        // to null.
        var categoryFilter = ItemList.CategoryFilter;
        this.SelectedLink = PinnedLinks.FirstOrDefault(x => x.CategoryFilter == categoryFilter)
          ?? CategoryLinks.FirstOrDefault(x => x.CategoryFilter == categoryFilter)
          ?? TagLinks.FirstOrDefault(x => x.CategoryFilter == categoryFilter)
          ?? SecurityLinks.FirstOrDefault(x => x.CategoryFilter == categoryFilter);
      }
    }
  }
  /// <summary>
  /// Screen side of WorkspaceMini: the item filter is pushed to the workspace, the browser session
  /// and URI are pulled back, and Context text is built from both.
  /// </summary>
  internal sealed class ScreenMini : NotifyPropertyChanged
  {
    private static readonly PropertyChangedEventArgs _ItemFilterChangedEventArgs = new PropertyChangedEventArgs("ItemFilter");
    private static readonly PropertyChangedEventArgs _BrowserChangedEventArgs = new PropertyChangedEventArgs("Browser");
    private static readonly PropertyChangedEventArgs _BrowserUriChangedEventArgs = new PropertyChangedEventArgs("BrowserUri");
    private readonly WorkspaceMini Workspace;

    private string _ItemFilter;

    public string ItemFilter
    {
      get
      {
        return _ItemFilter;
      }
      set
      {
        if (_ItemFilter != value)
        {
          _ItemFilter = value;
          OnPropertyChanged(_ItemFilterChangedEventArgs);
          Workspace.SetItemFilter(_ItemFilter);
        }
      }
    }

    public ScreenItemList ItemList => Workspace.ItemList.Screen;
    public BrowserSession Browser { get; private set; }

    /// <summary>
    /// Context is computed from Browser and BrowserUri, so it is notified whenever either one
    /// changes.
    /// </summary>
    private void RefreshBrowser()
    {
      if (Browser != Workspace.Browser)
      {
        Browser = Workspace.Browser;
        OnPropertyChanged(_BrowserChangedEventArgs);
        OnPropertyChanged(_ContextChangedEventArgs);
      }
    }
    private static readonly PropertyChangedEventArgs _ContextChangedEventArgs = new PropertyChangedEventArgs("Context");

    public Uri BrowserUri { get; private set; }

    private void RefreshBrowerUri()
    {
      if (BrowserUri != Workspace.BrowserUri)
      {
        BrowserUri = Workspace.BrowserUri;
        OnPropertyChanged(_BrowserUriChangedEventArgs);
        OnPropertyChanged(_ContextChangedEventArgs);
      }
    }

    public string Context
    {
      get
      {
        if (Browser != null)
        {
          if (BrowserUri != null) return $"Filling in {Browser.Connection.ProcessInformation.ProcessName} for {BrowserUri.Authority}";
          else return $"Filling in {Browser.Connection.ProcessInformation.ProcessName}";
        }
        else return "Opening in default browser.";
      }
    }

    /// <summary>
    /// As in ScreenMaxi, the filter field is seeded directly so the workspace is not told about its
    /// own value.
    /// </summary>
    public ScreenMini(WorkspaceMini workspaceMini)
    {
      Workspace = workspaceMini;
      _ItemFilter = Workspace.ItemFilter;
    }

    public void Refresh()
    {
      ItemList.Refresh();

      RefreshBrowser();
      RefreshBrowerUri();
    }

    /// <summary>
    /// True in exactly the case where Context names both a process and a site.
    /// </summary>
    public bool IsAtBrowserWithUrl() => Browser != null && BrowserUri != null;
  }
  /// <summary>
  /// Screen counterpart of a WorkspaceVault. It also acts as an ICompilation that narrows items to
  /// those in this vault, and it offers item decryption with the vault key.
  /// </summary>
  internal sealed class ScreenVault : NotifyPropertyChanged, IRefresh, ICompilation
  {
    private static readonly PropertyChangedEventArgs _IdChangedEventArgs = new PropertyChangedEventArgs("VaultId");
    private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs("Title");
    private static readonly PropertyChangedEventArgs _TitleWithAccountChangedEventArgs = new PropertyChangedEventArgs("TitleWithAccount");
    private static readonly PropertyChangedEventArgs _VaultUuidChangedEventArgs = new PropertyChangedEventArgs("VaultUuid");
    private static readonly PropertyChangedEventArgs _PermissionsChangedEventArgs = new PropertyChangedEventArgs("Permissions");
    private static readonly PropertyChangedEventArgs _VaultTypeChangedEventArgs = new PropertyChangedEventArgs("VaultType");
    private static readonly PropertyChangedEventArgs _ShowInAllVaultsChangedEventArgs = new PropertyChangedEventArgs("ShowInAllVaults");
    private readonly WorkspaceVault WorkspaceVault;
    private static readonly PropertyChangedEventArgs _IsLocalChangedEventArgs = new PropertyChangedEventArgs("IsLocal");
    private static readonly PropertyChangedEventArgs _CanRemoveChangedEventArgs = new PropertyChangedEventArgs("CanRemove");
    public VersionedReadOnlyList<ScreenItem> Items { get; private set; } = VersionedReadOnlyList<ScreenItem>.Empty;
    private static readonly PropertyChangedEventArgs _ItemsChangedEventArgs = new PropertyChangedEventArgs("Items");
    private static readonly PropertyChangedEventArgs _VaultImageChangedEventArgs = new PropertyChangedEventArgs("VaultImage");

    [Obsolete("we should not have need for id at screen level")]
    public long  VaultId { get; private set; }
    public string  Title { get; private set; }
    public string  TitleWithAccount { get; private set; }

    public string  VaultUuid { get; private set; }
    public VaultPermissions Permissions { get; private set; }
    public bool ShowInAllVaults { get; private set; }

    [Obsolete("for transition period only")]
    public SymmetricKey VaultKey { get; private set; }

    public int SortRank { get; private set; }
    public string VaultType { get; private set; }

    public ScreenAccount       Account { get => WorkspaceVault.WorkspaceAccount.ScreenAccount; }

    public bool   IsLocal => VaultType == "L";
    public bool CanRemove => IsLocal;

    public ScreenImage VaultImage { get; private set; }

    /// <summary>
    /// A null workspace throws ArgumentNullException here, not on first use.
    /// </summary>
    public ScreenVault(WorkspaceVault workspace) => this.WorkspaceVault = workspace ?? throw new ArgumentNullException("workspace");

    [Obsolete("for transition period only")]
    public WorkspaceVault GetWorkspace() => WorkspaceVault;

    [Obsolete("move to workspace")]
    public ImDecryptedItem DecryptItemRow(ItemRow itemRow)
    {
      if (itemRow != null && VaultKey != null)
      {
        Stopwatch stopwatch = Stopwatch.StartNew();
        var result = new ImDecryptedItem(VaultKey.DecryptToJson(new Jwe(itemRow.Overview)), VaultKey.DecryptToJson(new Jwe(itemRow.Details)));
        stopwatch.Stop();
        App.Current.Workspace.ItemDecryptTime.Increment(stopwatch.ElapsedMilliseconds);
        App.Current.Workspace.ItemDecryptCount.Increment(1);

        return result;
      }
      else return ImDecryptedItem.Empty;
    }
    
    [Obsolete("move to workspace")]
    public async Task<ImDecryptedItem> DecryptItemAsync(long id)
    {
      var row = await The.Database.GetItemRowAsync($"decrypting item {id}", id);
      return row is null ? ImDecryptedItem.Empty : DecryptItemRow(row);
    }

    /// <summary>
    /// Writes the workspace first, then the local copy, and always raises the change, even for the
    /// same value. A later Refresh then sees equal values and raises nothing.
    /// </summary>
    public void SetShowInAllVaults(bool show)
    {
      WorkspaceVault.SetShowInAllVaults(show);
      ShowInAllVaults = show;
      OnPropertyChanged(_ShowInAllVaultsChangedEventArgs);
    }

    /// <summary>
    /// The returned task is discarded, so callers do not wait for the vault to finish closing.
    /// </summary>
    public void Close() => _ = WorkspaceVault.CloseAsync();

    private WorkspaceData WorkspaceData => WorkspaceVault.WorkspaceAccount.WorkspaceData;
    /// <summary>
    /// The screen category is turned into its workspace counterpart before the call runs under
    /// RunSlow.
    /// </summary>
    public void AddItem(ScreenCategory category) => WorkspaceData.RunSlow(() => WorkspaceVault.AddItem(category.GetWorkspace()));
    /// <summary>
    /// Most values notify only on change. SortRank, Permissions and VaultKey are copied every time,
    /// SortRank without notification and Permissions always with one.
    /// </summary>
    void IRefresh.Refresh()
    {
      var x = WorkspaceVault;
      if (VaultId != x.VaultId) { VaultId = x.VaultId; OnPropertyChanged(_IdChangedEventArgs); }
      if (Title != x.Title) { Title = x.Title; OnPropertyChanged(_TitleChangedEventArgs); }
      if (TitleWithAccount != x.TitleWithAccount) { TitleWithAccount = x.TitleWithAccount; OnPropertyChanged(_TitleWithAccountChangedEventArgs); }
      if (VaultUuid != x.VaultUuid) { VaultUuid = x.VaultUuid; OnPropertyChanged(_VaultUuidChangedEventArgs); }
      // RefreshVaultImage reads VaultType from the workspace directly, so running it before
      // VaultType is copied still uses the current type.
      RefreshVaultImage();
      // IsLocal and CanRemove are computed from VaultType, so they are notified with it.
      if (VaultType != x.VaultType) { VaultType = x.VaultType; OnPropertyChanged(_VaultTypeChangedEventArgs); OnPropertyChanged(_IsLocalChangedEventArgs); OnPropertyChanged(_CanRemoveChangedEventArgs); }
      SortRank = x.SortRank;
      Permissions = x.Permissions;
      OnPropertyChanged(_PermissionsChangedEventArgs);
      VaultKey = x.VaultKey;
      if (ShowInAllVaults != x.ShowInAllVaults) { ShowInAllVaults = x.ShowInAllVaults; OnPropertyChanged(_ShowInAllVaultsChangedEventArgs); }
      RefreshList(Items, x.Items, workspace => workspace.ScreenItem, screen => Items = screen, _ItemsChangedEventArgs);
    }
    /// <summary>
    /// Fallback chain: the vault's own image, then a type-based account image for "P" or "E", then
    /// the default vault image. Each candidate is refreshed before its ImageSource is tested.
    /// </summary>
    public void RefreshVaultImage()
    {
      var vaultImage = WorkspaceVault.VaultImage?.ScreenImage;
      vaultImage?.Refresh();
      if (vaultImage?.ImageSource == null)
      {
        switch (WorkspaceVault.VaultType) 
        {
          case "P":
            vaultImage = Account.UserImage;
            break;
          case "E":
            vaultImage = Account.AccountImage;
            break;
          default:
            break;
        }
        vaultImage?.Refresh();
      }
      if (vaultImage?.ImageSource == null)
      {
        // The default image is taken without testing its ImageSource.
        vaultImage = WorkspaceVault.WorkspaceAccount.WorkspaceData.GetDefaultVaultImage().ScreenImage;
        vaultImage.Refresh();
      }
      if (VaultImage != vaultImage)
      {
        VaultImage = vaultImage;
        OnPropertyChanged(_VaultImageChangedEventArgs);
      }
    }

    string ICompilation.Title => Title;
    /// <summary>
    /// Reference comparison: an item belongs here only if its workspace vault's ScreenVault is this
    /// very instance.
    /// </summary>
    IEnumerable<ScreenItem> ICompilation.Filter(IEnumerable<ScreenItem> items) => items.Where(item => item.Vault == this);
    bool ICompilation.ContainsVault(ScreenVault vault) => vault == this;
  }
}
