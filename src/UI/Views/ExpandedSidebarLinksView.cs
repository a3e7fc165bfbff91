/*
 * Shows four sidebar link lists (pinned, category, tag and security), each bound to a collection
 * of the view model passed to Render, and handles what the user does with them. Activating a list
 * item calls that link's Activate with the same view model, and selecting an item in one list
 * clears the selection in the other three. Right-clicking a link builds a context menu from its
 * commands; the empty-trash command asks for confirmation, empties trash for each eligible team
 * vault, queues a sync and resets the items. Loading the XAML fills in the list fields and
 * attaches the selection and context-menu handlers through styles, so InitializeComponent must run
 * before the lists are used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.ViewModels;

namespace TalroNix.OnePassword.UI.Views
{
    internal class ExpandedSidebarLinksView : UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
	{
		/// <summary>
		/// Only Render sets this; ActivateSelectedItem and EmptyTrashAsync read it, so both rely on
		/// Render having run first.
		/// </summary>
		private MaxiViewModel Data;

		internal ListView PinnedLinksListView;

		internal ListView CategoryLinksListView;

		internal ListView TagLinksListView;

		internal ListView SecurityLinksListView;

		/// <summary>
		/// Makes InitializeComponent load the XAML at most once per instance.
		/// </summary>
		private bool _contentLoaded;

		public ExpandedSidebarLinksView()
		{
			// This must come first, because the list fields stay null until the XAML is loaded and
			// connected.
			this.InitializeComponent();
            new ListViewItemActivation(this.PinnedLinksListView, ActivateSelectedItem, false);
            new ListViewItemActivation(this.CategoryLinksListView, ActivateSelectedItem, false);
            new ListViewItemActivation(this.TagLinksListView, ActivateSelectedItem, false);
            new ListViewItemActivation(this.SecurityLinksListView, ActivateSelectedItem, false);
		}

		public void Render(MaxiViewModel data)
		{
			// If the instance is the same there is nothing to rebind. Data starts out null, so a
			// first call with null returns here without throwing.
			if (!(this.Data == data))
			{
				this.Data = (data ?? throw new ArgumentNullException("data"));
				// Collections are compared by reference, so a list is rebound only when the new
				// view model exposes a different collection instance.
				if (!(this.PinnedLinksListView.ItemsSource == this.Data.Links.Pinned))
				{
					this.PinnedLinksListView.ItemsSource = this.Data.Links.Pinned;
				}
				if (!(this.CategoryLinksListView.ItemsSource == this.Data.Links.Category))
				{
					this.CategoryLinksListView.ItemsSource = this.Data.Links.Category;
				}
				if (!(this.TagLinksListView.ItemsSource == this.Data.Links.Tag))
				{
					this.TagLinksListView.ItemsSource = this.Data.Links.Tag;
				}
				if (!(this.SecurityLinksListView.ItemsSource == this.Data.Links.Security))
				{
					this.SecurityLinksListView.ItemsSource = this.Data.Links.Security;
				}
				DispatcherOperation dispatcherOperation = this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
				{}));
			}
		}

        private void ActivateSelectedItem(object selectedItem)
        {
            // Items that are not a LinkViewModel are ignored.
            if (selectedItem is LinkViewModel linkViewModel)
            {
                linkViewModel.Activate(this.Data);
            }
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            object sender2 = sender;
            // Clearing another list's selection raises SelectionChanged on that list with only
            // removed items, and this check keeps the handlers from cascading. The result is at
            // most one selected link across all four lists.
            if (e.AddedItems.Count > 0)
            {
                UnselectItemsExcept(this.PinnedLinksListView);
                UnselectItemsExcept(this.CategoryLinksListView);
                UnselectItemsExcept(this.TagLinksListView);
                UnselectItemsExcept(this.SecurityLinksListView);
            }
            void UnselectItemsExcept(ListView listView)
            {
                if (listView != sender2)
                {
                    listView.SelectedItem = null;
                }
            }
        }

		private void LinksListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			// The event is marked handled even when no menu gets built, so no default context menu
			// opens for link items.
			e.Handled = true;

			FrameworkElement source;
			LinkViewModel linkViewModel = null;
			// The link comes from the DataContext of the element under the pointer. If that is not
			// a LinkViewModel, or the link has no commands, no menu appears.
			if ((source = (e.OriginalSource as FrameworkElement)) != null && (linkViewModel = (source.DataContext as LinkViewModel)) != null)
			{
				if (linkViewModel.Commands != null)
				{
					ContextMenu contextMenu = new ContextMenu
					{
						PlacementTarget = source,
						Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
					};
					using (IEnumerator<LinkCommand> enumerator = linkViewModel.Commands.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							// This is declared inside the loop, so each Click handler captures its
							// own command rather than the last one.
							LinkCommand command = enumerator.Current;
							MenuItem menuItem = new MenuItem
							{
								Header = command.Title,
								IsEnabled = true
							};
							menuItem.Click += delegate (object _, RoutedEventArgs __)
                            {
                                ExecuteLinkAction(linkViewModel, command.Action);
							};
							contextMenu.Items.Add(menuItem);
						}
					}
					// A new menu is built on every opening and shown at once below the clicked
					// element.
					contextMenu.IsOpen = true;
				}
			}
		}

        private void ExecuteLinkAction(LinkViewModel linkViewModel, LinkAction action)
        {
            // Only EmptyTrash is handled; any other action does nothing.
            switch (action)
            {
                case LinkAction.EmptyTrash:
                    // The task is started but not awaited, so the click handler returns while the
                    // confirmation and the emptying go on.
                    _ = this.EmptyTrashAsync();
                    break;
            }
        }

		private async Task EmptyTrashAsync()
		{
			// A vault is eligible only if it has the empty-trash permission and lies in the active
			// scope of the current view model.
			var vaultsWhereCanEmptyTrash = The.VaultManager.GetVaultDataSnapshot().Where(x => x.Permissions.CanEmptyTrash && Data.Scope.Active.ContainsVault(x)).ToList();
			if (vaultsWhereCanEmptyTrash.Count == 0)
			{
				return;
			}
			// No is the default button, so pressing Enter cancels.
			if (MessageBox.Show("Are you sure you want to empty the trash?", App.Current.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
			{
				// One banner shows progress for each vault in turn and is removed at the end. Each
				// failure adds its own error banner, which stays.
				Banner banner = new Banner();
				The.BannerManager.Banners.Add(banner);
				List<Account> accountsToSync = new List<Account>();
				foreach (VaultData vault in vaultsWhereCanEmptyTrash)
				{
					// Only vaults of team accounts with a session are processed; other eligible
					// vaults are skipped.
					if (vault.Account.Data is TeamAccountData teamAccountData && teamAccountData.Session != null)
					{
						accountsToSync.Add(vault.Account);
						banner.Content = $"Emptying trash for {vault.TitleWithAccount}...";
						banner.Style = BannerStyle.Information;
						// The vault row is read from the local database on a worker thread to get
						// its ContentVersion. If no row exists, the vault is skipped with no error
						// banner; if the session returns false, an error banner is added.
						if (await Task.Run(() => { using LocalContext localContext = new LocalContext(); return localContext.Vaults.FirstOrDefault(x => x.Id == vault.Id); }) is VaultRow vaultRow && !await teamAccountData.Session.EmptyTrashAsync(vault.VaultUuid, vaultRow.ContentVersion))
						{
							The.BannerManager.Banners.Add(new Banner { Content = $"Error while emptying trash for {vault.TitleWithAccount}.", Style = BannerStyle.Error });
						}
					}
				}
				// Distinct uses Account's default equality, so two vaults of the same account
				// object queue only one sync.
				foreach (Account account in accountsToSync.Distinct())
				{
					account.QueueSync();
				}
				The.BannerManager.Banners.Remove(banner);
				The.ItemManager.Reset();
			}
		}
		[System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			if (!this._contentLoaded)
			{
				this._contentLoaded = true;
				Uri resourceLocator = new Uri("/TalroNix.OnePassword.Desktop;component/ui/views/expandedsidebarlinksview.xaml", UriKind.Relative);
				Application.LoadComponent(this, resourceLocator);
			}
		}
		[System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		internal Delegate _CreateDelegate(Type delegateType, string handler)
		{
			return Delegate.CreateDelegate(delegateType, this, handler);
		}
		[System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
		{
			// Ids 3 to 6 bind the named lists; any other id marks the content as loaded.
			switch (connectionId)
			{
			case 3:
				this.PinnedLinksListView = (ListView)target;
				return;
			case 4:
				this.CategoryLinksListView = (ListView)target;
				return;
			case 5:
				this.TagLinksListView = (ListView)target;
				return;
			case 6:
				this.SecurityLinksListView = (ListView)target;
				return;
			default:
				this._contentLoaded = true;
				return;
			}
		}
		[System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
		{
			// Ids 1 and 2 attach the context-menu and selection handlers to styles declared in
			// XAML, which is how the lists receive these events.
			switch (connectionId)
			{
			case 1:
				((Style)target).Setters.Add(new EventSetter
				{
					Event = FrameworkElement.ContextMenuOpeningEvent,
					Handler = new ContextMenuEventHandler(this.LinksListView_ContextMenuOpening)
				});
				return;
			case 2:
				((Style)target).Setters.Add(new EventSetter
				{
					Event = System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
					Handler = new SelectionChangedEventHandler(this.ListView_SelectionChanged)
				});
				return;
			default:
				return;
			}
		}
	}
}
