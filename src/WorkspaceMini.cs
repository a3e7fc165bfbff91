/*
 * Holds the state of the compact window: a text filter, an item list built from non-trashed items
 * whose scope is not Never, and the current browser session and page URI. SetBrowser records the
 * browser context and rebuilds the list for that URI. It then either auto-fills a single
 * unambiguous login match and hides the compact windows, or refreshes the screen and shows the
 * compact window. Work is queued through WorkspaceData's RunFast and RunSlow, and UI actions are
 * posted to the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;

namespace TalroNix.OnePassword
{
	internal sealed class WorkspaceMini
	{
		private readonly WorkspaceData WorkspaceData;

        #region Filter

        public string ItemFilter { get; private set; } = "";

        /// <summary>
        /// Null becomes an empty string; an unchanged filter triggers no refresh.
        /// </summary>
        public void SetItemFilter(string itemFilter)
        {
            itemFilter = itemFilter ?? "";
            WorkspaceData.RunFast(
                delegate
                {
                    if (ItemFilter != itemFilter)
                    {
                        ItemFilter = itemFilter;
                        WorkspaceData.RefreshScreen("item filter changed");
                    }
                });
        }
        #endregion

        #region items

        public WorkspaceItemList ItemList { get; }

        /// <summary>
        /// Always sorts by title and passes BrowserUri, so the display list can take the current
        /// page into account; ReplaceWhenDifferent leaves the list alone if nothing differs.
        /// </summary>
        public void RefreshItemList()
        {
            var items = WorkspaceData.ActiveCompilation.Filter(GetUnscopedMiniItems());

            ItemList.DisplayList.ReplaceWhenDifferent(WorkspaceData.CreateDisplayList(items, SortBy.Title, ItemList.CategoryFilter, ItemFilter, BrowserUri, ItemList.DisplayList));
        }

        private IEnumerable<ScreenItem> GetUnscopedMiniItems()
        {
            return WorkspaceData.Screen.GetAllItems().Where(x => !x.IsTrashed).Where(item => item.GetWorkspace().Scope != Scopes.Never);
        }
        #endregion

        #region Browser

        public BrowserSession Browser { get; private set; }
        public Uri BrowserUri { get; private set; }
        public bool CanAutoFill { get; private set; }

        
        /// <summary>
        /// The list is rebuilt before the auto-fill check because TryGetAutoSubmitAction reads the
        /// freshly built display list.
        /// </summary>
        public void SetBrowser(BrowserSession browser, string browserUrl, bool canAutoFill)
        {
            WorkspaceData.RunFast(
               delegate
               {
                   Browser = browser;
                   if (!Uri.TryCreate(browserUrl, UriKind.Absolute, out var appUri) && !Uri.TryCreate("https://" + browserUrl, UriKind.Absolute, out appUri))
                   {
                       BrowserUri = null;
                   }
                   else
                   {
                       BrowserUri = appUri;
                   }
                   CanAutoFill = canAutoFill;
                   RefreshItemList();

                   Application.Current.Dispatcher.InvokeAsync(delegate
                   {
                       ItemList.Screen.SelectedItem = null;
                   });

                   Action auto = TryGetAutoSubmitAction();

                   // Auto-fill never runs while the app lock is engaged; the window is shown
                   // instead.
                   if (!The.AppLock.IsLocked && auto != null)
                   {
                       auto();
                       Application.Current.Dispatcher.InvokeAsync(() =>
                       {
                           foreach (MiniWindow w in Application.Current.Windows.OfType<MiniWindow>())
                           {
                               w.Hide();
                           }
                       });
                   }
                   else
                   {
                       WorkspaceData.RefreshScreen("updating browser information in mini");
                       Application.Current.Dispatcher.InvokeAsync(
                          delegate
                          {
                              MiniWindow.ShowAndFocus();
                          });
                   }
               });
        }

        /// <summary>
        /// Returns an action only when exactly one login (category 001) is found. Exact-match
        /// groups are searched first, and close-match groups only when they hold no login. Taking
        /// two items is enough to tell one from many. Example: one exact login plus three close
        /// logins picks the exact one; two exact logins give null without looking at close matches.
        /// </summary>
        private Action TryGetAutoSubmitAction()
        {
            if (CanAutoFill && Browser != null && BrowserUri != null)
            {
                var exactMatchGroups = ItemList.DisplayList.OfType<ImItemGroup>().Where(g => g.Role == ItemGroupRole.ExactMatch);
                var loginItemsFromExactMatchGroups = exactMatchGroups.SelectMany(g => g.Items, (g, i) => new { g, i }).Where(a => a.i.Category.CategoryUuid == "001").Select(a => a.i);
                var first2 = loginItemsFromExactMatchGroups.Take(2).ToList();

                if (first2.Count == 0)
                {
                    var closeMatchGroups = ItemList.DisplayList.OfType<ImItemGroup>().Where(g => g.Role == ItemGroupRole.CloseMatch);
                    var loginItemsFromCloseMatchGroups = closeMatchGroups.SelectMany(g => g.Items, (g, i) => new { g, i }).Where(a => a.i.Category.CategoryUuid == "001").Select(a => a.i);
                    first2 = loginItemsFromCloseMatchGroups.Take(2).ToList();
                }
                
                if (first2.Count == 1)
                {
                    return () => App.Current.Workspace.ActivateMiniItem(first2[0].GetWorkspace());
                }
            }
            return null;
        }
        #endregion

        public ScreenMini Screen { get; }

        #region Events

        /// <summary>
        /// Unlike the full window, the category filter is not saved to settings here; only the
        /// screen is refreshed.
        /// </summary>
        private void OnCategoryFilterChanged()
        {
            WorkspaceData.RunSlow(
                delegate
                {
                    WorkspaceData.RefreshScreen("mini category filter changed");
                });
        }

        public WorkspaceData GetWorkspaceData() => WorkspaceData;

        public WorkspaceMini(WorkspaceData workspaceData)
        {
            WorkspaceData = workspaceData ?? throw new ArgumentNullException(nameof(workspaceData));
            // Selection and sort handlers are null; the compact list reacts only to
            // category-filter changes.
            ItemList = new WorkspaceItemList(null, null, OnCategoryFilterChanged);

            Screen = new ScreenMini(this);
        }
        #endregion
    }
}
