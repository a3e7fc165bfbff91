/*
 * MiniViewModel is an immutable snapshot of the compact item picker. Each change to a filter,
 * scope, selection or refresh builds a new instance and passes it to the onUpdate callback instead
 * of mutating this one. Create starts the chain. The instance setters copy the current Scope and
 * ItemList settings and swap in the value that changed. Most of them go through CreateNext, which
 * reloads items from The.ItemManager, applies the active scope and groups the items against the
 * browser URI. Activation either drives the attached browser, or opens a URL or the maxi window
 * when there is no browser.
 */
using System;
using System.Linq;
using TalroNix.OnePassword.Browsers;
using TalroNix.OnePassword.Models.Infrastructure;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.Rams;
using TalroNix.OnePassword.UI.Models;

namespace TalroNix.OnePassword.UI.ViewModels
{
    using System.Collections.Generic;

    using TalroNix.OnePassword.Utilities;

    sealed class MiniViewModel : MiniMaxiBase
    {
        /// <summary>
        /// Receives every successor view model; it is passed unchanged into each instance created
        /// from this one, so all snapshots report to the same callback.
        /// </summary>
        private readonly Action<MiniViewModel> OnUpdate;

        public MiniContext MiniContext
        {
            get;
        }

        /// <summary>
        /// With a browser and a URI this gives "Filling in &lt;process name&gt; for
        /// &lt;authority&gt;", where Authority is the host plus any non-default port; a browser
        /// alone drops the "for" part; no browser yields the default-browser text.
        /// </summary>
        public string Context
        {
            get
            {
                if (MiniContext.Browser != null)
                {
                    if (MiniContext.BrowserUri != null)
                    {
                        return $"Filling in {MiniContext.Browser.Connection.ProcessInformation.ProcessName} for {MiniContext.BrowserUri.Authority}";
                    }
                    else
                    {
                        return $"Filling in {MiniContext.Browser.Connection.ProcessInformation.ProcessName}";
                    }
                }
                else
                {
                    return "Opening in default browser.";
                }
            }
        }

        /// <summary>
        /// True only when both a browser and its URI are known, which is the same pair
        /// TryGetAutoSubmitAction requires.
        /// </summary>
        public bool ShowLoginsByDefault
        {
            get
            {
                return (MiniContext.Browser != null) && (MiniContext.BrowserUri != null);
            }
        }

        // Create the first (root) MiniViewModel.
        public static void Create(Action<MiniViewModel> onUpdate, MiniContext miniContext)
        {
            // Both arguments are checked here, so a null fails before CreateNext loads any items.
            if (onUpdate == null)
            {
                throw new ArgumentNullException(nameof(onUpdate));
            }

            if (miniContext == null)
            {
                throw new ArgumentNullException(nameof(miniContext));
            }

            // Start with the default ScopeViewModel active scope.
            onUpdate(
                CreateNext(
                    onUpdate: onUpdate,
                    miniContext: miniContext,
                    scopes: new ScopeViewModel(),
                    categoryFilter: null,
                    itemFilter: null,
                    selectedItemId: 0));
        }

        public void SetCategoryFilter(string categoryFilter)
        {
            // Plain string equality; an unchanged category produces no new instance and no
            // callback.
            if (categoryFilter != ItemList.CategoryFilter)
            {
                OnUpdate(
                    CreateNext(
                        onUpdate: OnUpdate,
                        miniContext: MiniContext,
                        scopes: Scope,
                        categoryFilter: categoryFilter,
                        itemFilter: ItemList.ItemFilter,
                        selectedItemId: ItemList.SelectedItemId));
            }
        }

        /// <summary>
        /// Only the filter text changes; the active scope carries over through a new ScopeViewModel
        /// built from Scope.Active.
        /// </summary>
        public override void SetScopeFilter(string scopeFilter)
        {
            if (scopeFilter != Scope.Filter)
            {
                OnUpdate(
                    CreateNext(
                        onUpdate: OnUpdate,
                        miniContext: MiniContext,
                        scopes: new ScopeViewModel(scopeFilter, Scope.Active),
                        categoryFilter: ItemList.CategoryFilter,
                        itemFilter: ItemList.ItemFilter,
                        selectedItemId: ItemList.SelectedItemId));
            }
        }

        /// <summary>
        /// No equality check: choosing the already active scope still reloads the items and invokes
        /// the callback.
        /// </summary>
        public override void SetActiveScope(AccountVaultScope scope)
        {
            OnUpdate(
                CreateNext(
                    onUpdate: OnUpdate,
                    miniContext: MiniContext,
                    scopes: new ScopeViewModel(Scope.Filter, scope),
                    categoryFilter: ItemList.CategoryFilter,
                    itemFilter: ItemList.ItemFilter,
                    selectedItemId: ItemList.SelectedItemId));
        }

        public override void SetItemFilter(string itemFilter)
        {
            // A new search text regroups all items through CreateNext, while the category filter
            // and selection carry over.
            if (itemFilter != ItemList.ItemFilter)
            {
                OnUpdate(
                    CreateNext(
                        onUpdate: OnUpdate,
                        miniContext: MiniContext,
                        scopes: Scope,
                        categoryFilter: ItemList.CategoryFilter,
                        itemFilter: itemFilter,
                        selectedItemId: ItemList.SelectedItemId));
            }
        }

        public override void SetSelectedItemId(long selectedItemId)
        {
            // Performance optimization toward avoiding pointless recreation of the selected ItemViewModel.
            if (selectedItemId != ItemList.SelectedItemId)
            {
                // Unlike the other setters this skips CreateNext: the existing Groups and SortBy
                // are reused, so The.ItemManager is not queried again and only the selection
                // differs.
                OnUpdate(
                    new MiniViewModel(
                        onUpdate: OnUpdate,
                        miniContext: MiniContext,
                        scopes: Scope,
                        itemList: new ItemListViewModel(
                            sortBy: ItemList.SortBy,
                            groups: ItemList.Groups,
                            categoryFilter: ItemList.CategoryFilter,
                            itemFilter: ItemList.ItemFilter,
                            selectedItemId: selectedItemId)));
            }
        }

        public void Refresh()
        {
            // Reruns CreateNext with every current setting, so the new snapshot reflects whatever
            // The.ItemManager holds now.
            OnUpdate(
                CreateNext(
                    onUpdate: OnUpdate,
                    miniContext: MiniContext,
                    scopes: new ScopeViewModel(Scope.Filter, Scope.Active),
                    categoryFilter: ItemList.CategoryFilter,
                    itemFilter: ItemList.ItemFilter,
                    selectedItemId: ItemList.SelectedItemId));
        }

        public override void ActivateItem(Item item)
        {
            // Items whose Data is not an ItemData are ignored; otherwise the presence of a browser
            // picks the path.
            if (item.Data is ItemData itemData)
            {
                if (MiniContext.Browser != null)
                {
                    ActivateWithBrowser(item.Id, itemData);
                }
                else
                {
                    ActivateWithoutBrowser(item.Id, itemData);
                }
            }
        }

        public Action TryGetAutoSubmitAction()
        {
            // Exact-match groups are checked first, and close-match groups only when there is no
            // exact match; Take(2) is enough to tell one candidate from several. For example, two
            // exact matches give a count of 2 and a null result, even if there is a single close
            // match.
            if (MiniContext.CanAutoFill && MiniContext.Browser != null && MiniContext.BrowserUri != null)
            {
                var itemsList = ItemList.Groups
                    .Where(g => g.Role == ItemGroupRole.ExactMatch)
                    .SelectMany(g => g.Items, (g, i) => i)
                    .Take(2)
                    .ToList();

                if (itemsList.Count == 0)
                {
                    itemsList = ItemList.Groups
                        .Where(g => g.Role == ItemGroupRole.CloseMatch)
                        .SelectMany(g => g.Items, (g, i) => i)
                        .Take(2)
                        .ToList();
                }
                if (itemsList.Count == 1)
                {
                    // The item is looked up by Id in The.ItemManager when the action runs, not
                    // when it is created.
                    return () => ActivateItem(The.ItemManager[itemsList[0].Id]);
                }
            }
            return null;
        }

        public override string ToString()
        {
            // Diagnostic dump; the browser name is blank when none is attached, and the base class
            // output follows.
            return $"{nameof(MiniViewModel)} #{Id}\n" +
                   $"Browser {MiniContext.Browser?.Connection.Name}\n" +
                   $"Browser URI {MiniContext.BrowserUri}\n" +
                   $"CanAutoSubmit {MiniContext.CanAutoFill}\n" +
                   $"Context {Context}\n" +
                   base.ToString();
        }

        /// <summary>
        /// Private, so instances arise only through Create, CreateNext and SetSelectedItemId.
        /// </summary>
        private MiniViewModel(
            Action<MiniViewModel> onUpdate,
            MiniContext miniContext,
            ScopeViewModel scopes,
            ItemListViewModel itemList) : base(scopes, itemList)
        {
            OnUpdate = onUpdate ?? throw new ArgumentNullException(nameof(onUpdate));
            MiniContext = miniContext ?? throw new ArgumentNullException(nameof(miniContext));
        }

        private static MiniViewModel CreateNext(
            Action<MiniViewModel> onUpdate,
            MiniContext miniContext,
            ScopeViewModel scopes,
            string categoryFilter,
            string itemFilter,
            long selectedItemId)
        {
            // Items are narrowed to the active scope, then grouped by title with both filters; the
            // browser URI, which may be null, is passed for grouping.
            var activeScopedItems = scopes.Active.Filter(GetUnscopedMiniItems());
            var groups = CreateItemGroups(
                activeScopedItems,
                SortBy.Title,
                categoryFilter,
                itemFilter,
                miniContext.BrowserUri);
            var cv = new MiniViewModel(
                onUpdate: onUpdate,
                miniContext: miniContext,
                scopes: scopes,
                itemList: new ItemListViewModel(SortBy.Title, groups, categoryFilter, itemFilter, selectedItemId));
            return cv;
        }

        private static IEnumerable<Item> GetUnscopedMiniItems()
        {
            return The.ItemManager.GetAllItems().Where(
                item =>
                    {
                        // Items with null Data pass both tests; trashed items and those scoped
                        // Scopes.Never are dropped.
                        return item.Data?.IsTrashed != true &&
                               (item.Data == null || item.Data.Scope != Scopes.Never);
                    });
        }

        private void ActivateWithoutBrowser(long itemId, ItemData itemData)
        {
            // Category "001" items with a parsable URL open in the default browser with fill
            // parameters added; everything else falls through to the maxi window.
            if (itemData.Category.Uuid == "001")
            {
                foreach (UrlRam ram in itemData.Urls)
                {
                    string url = itemData.Urls.FirstOrDefault()?.Url;
                    if (url != null)
                    {
                        url += (url.Contains('?') ? '&' : '?')
                            + $"onepasswdfill={itemData.Uuid}"
                            + $"&onepasswdvault={itemData.Vault.Data?.VaultUuid}";

                        if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ||
                            Uri.TryCreate("https://" + url, UriKind.Absolute, out uri))
                        {
                            // The returned task is discarded, so activation does not wait for the
                            // browser to open.
                            var __ = The.AppHost.OpenUriAsync(uri);
                            return;
                        }
                    }
                }
            }

            // Opens the item in view mode in the maxi window and brings it to the foreground.
            The.AppHost.OpenMaxi(new MaxiContext { BringToForeground = true, ItemId = itemId, ItemDisplayMode = ItemDisplayModes.View });
        }

        private void ActivateWithBrowser(long itemId, ItemData itemData)
        {
            // For category "001" or "005", the item's URL is opened instead of filling when the
            // page has no naked domains, has at most one, or FindMatch ranks the item below zero
            // for the current URI.
            if (itemData.Category.Uuid == "001" ||
                itemData.Category.Uuid == "005")
            {
                string[] nakedDomains = MiniContext.BrowserUri?.GetNakedDomains();
                if (nakedDomains == null ||
                    nakedDomains.Length <= 1 ||
                    FindMatch(itemData, MiniContext.BrowserUri, nakedDomains).Rank < 0)
                {
                    string url = itemData.Urls.FirstOrDefault()?.Url;
                    if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ||
                        Uri.TryCreate("https://" + url, UriKind.Absolute, out uri))
                    {
                        // Although some login items contain a target="blank" attribute in the data
                        // we never programatically open a new tab.  If the user wants a new tab they
                        // can use the OpenInNewTab WebExtension command.
                        MiniContext.Browser.OpenUrl(itemId, "CurrentTab", uri.ToString(), itemData.Uuid,
                            itemData.Urls.Select(x => x.NakedDomain));
                    }

                    // Returns even when the URL did not parse, so CollectDocuments is never called
                    // on this path.
                    return;
                }
            }
            
            // Reached for other categories, or when the page matched the item; asks the browser to
            // collect documents for this item.
            MiniContext.Browser.CollectDocuments(itemId);
        }
    }
}
