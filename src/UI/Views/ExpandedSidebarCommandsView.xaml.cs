/*
 * Code-behind for a sidebar control that opens a help menu, a settings menu listing accounts and
 * vaults, import and export, and app locking. ShowSettingsMenu rebuilds the accounts submenu on
 * every call. It reads last sign-in times from the local database, takes snapshots of vaults and
 * sorted accounts, and inserts menu items for each. Export depends on the host assigning
 * GetItemsToExport beforehand. Render keeps the workspace passed by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Desktop;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.ViewModels;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.UI.Views
{
	internal partial class ExpandedSidebarCommandsView : UserControl
	{
		private static ILogger Logger = The.LoggerFactory.CreateLogger<ExpandedSidebarCommandsView>();

		/// <summary>
		/// Supplied by the host; while it is null, Export does nothing.
		/// </summary>
		public Func<List<Item>> GetItemsToExport;
		private WorkspaceMaxi Data;

		public ExpandedSidebarCommandsView() : base() { InitializeComponent(); }

		public void Render(WorkspaceMaxi data)
		{
			// The workspace is replaced only when the reference differs, so passing null throws
			// only if a workspace is already stored.
			if (Data != data) { Data = data ?? throw new ArgumentNullException(nameof(data)); }
		}

		private void GetHelpButton_Click(object sender, RoutedEventArgs e)
		{
			// The menu is opened from a queued dispatcher callback rather than directly inside the
			// click handler.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
			{
				ContextMenu menu = (ContextMenu)this.Resources["GetHelpMenu"];
				// The help menu is anchored to the settings button, not to the help button that
				// raised the click.
				menu.PlacementTarget = SettingsButton;
				menu.IsOpen = true;
			}));
		}

		private void VersionIndicator_Loaded(object sender, RoutedEventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			item.Header = string.Format("{0} {1}", App.Current.Title, App.Current.VersionString);
		}

		private void VersionIndicator_Click(object sender, RoutedEventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			// The "as" cast yields null if the header is not a string.
			The.AppHost.CopyToClipboard(item.Header as string);
		}

		internal void ShowSettingsMenu()
		{
			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate()
			{
				var settingsMenu = (ContextMenu) this.Resources["SettingsMenu"];
				settingsMenu.PlacementTarget = SettingsButton;
				var accountsMenuItem = (MenuItem)LogicalTreeHelper.FindLogicalNode(settingsMenu, "AccountsMenuItem");
				// Cleared first so that reopening the menu does not duplicate account entries.
				accountsMenuItem.Items.Clear();

				var lastAuthDict = new Dictionary<long, long?>();

				using (var localContext = new LocalContext())
				{
					var records = localContext.Accounts.Where(a => a.AccountType == "B" || a.AccountType == "F" || a.AccountType == "I").Select(a => new { a.Id, a.LastAuthAt }).ToDictionary(x => x.Id, x => x.LastAuthAt);
					foreach (var a in records)
					{
						lastAuthDict[a.Key] = a.Value;
					}
				}

				var vaults = The.VaultManager.GetVaultsSnapshot();
				var accounts = The.AccountManager.GetSortedAccountsSnapshot().ToList();

				// Accounts are walked from last to first because each one is inserted at index 0.
				// For sorted accounts A and B, B is placed first, then A goes above it, giving A,
				// A's vaults, separator, B, B's vaults.
				for (var i = accounts.Count - 1; i >= 0; i--)
				{
					var account = accounts[i];
					var data = account.Data;

					// Folder accounts are hidden when no vault in the snapshot belongs to them.
					if (data.AccountType == "#Folder" && vaults.All(x => x.Data?.Account.Id != account.Id))
					{
						continue;
					}

					var accountItem = new MenuItem
					{
						DataContext = account
					};
					accountItem.SetBinding(MenuItem.HeaderProperty, "Data.Title");

					if (data is TeamAccountData)
					{
						var info = new MenuItem { IsEnabled = false };
						info.SetBinding(MenuItem.HeaderProperty, "Data.Uri");
						accountItem.Items.Add(info);
						var email = new MenuItem { IsEnabled = false };
						email.SetBinding(MenuItem.HeaderProperty, "Data.Email");
						accountItem.Items.Add(email);

						// A missing entry leaves val null, which selects the "not recorded"
						// header.
						lastAuthDict.TryGetValue(account.Id, out var val);

						accountItem.Items.Add(
							new MenuItem
							{
								Header = val.HasValue ? $"Last Signed In {UnixSeconds.GeneralDateShortTime(val.Value)}" : "Last Signed In is not recorded",
								IsEnabled = false
							});
					}

					// The separator is added only when team detail rows were added above the
					// actions.
					if (accountItem.Items.Count > 0) {
						accountItem.Items.Add(new Separator());
					}					

					if (data != null)
					{
						if (data is TeamAccountData teamData)
						{
							var copySecretKey = new MenuItem {Header = "Copy Secret Key"};
							copySecretKey.Click += (_, __) => account.CopySecretKey();
							accountItem.Items.Add(copySecretKey);
						}

						if (data is TeamAccountData teamAccountData1)
						{
							var signOut = new MenuItem { Header = "Sign out" };
							signOut.Click += async (_, __) =>
							{
								var signOutAct = new AccountSignOutAct(account.Id);
								await signOutAct.RunAsync();
							};

							accountItem.Items.Add(signOut);
						}
					}

					// Separates this account's block from the blocks already inserted below it.
					if (accountsMenuItem.Items.Count > 0)
					{
						accountsMenuItem.Items.Insert(0, new Separator());
					}

					accountsMenuItem.Items.Insert(0, accountItem);

					var vaultsInAccount = account.GetSortedVaults(vaults);
					for (var vi = 0; vi < vaultsInAccount.Count; vi++)
					{
						var vault = vaultsInAccount[vi];
						var vaultData = vault.Data;
						var vaultItem = new MenuItem { DataContext = vault, Padding = new Thickness(20, 0, 0, 0) };
						vaultItem.SetBinding(MenuItem.HeaderProperty, "Data.Title");

						if (vault.Data is FolderVaultData)
						{
							var signOut = new MenuItem { Header = "Remove" };
							signOut.Click += async (_, __) =>
							{
								// The confirmation defaults to No, so the vault closes only on an
								// explicit Yes.
								var dialogResult = MessageBox.Show($"You are about to close {vault.Data?.Title}. Your data stays intact, but to access it you will need to open the vault, and enter the vault password again.", null,
													 MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
								if (dialogResult == MessageBoxResult.Yes)
								{
									await vault.CloseAsync();
								}
							};
							vaultItem.Items.Add(signOut);
						}

						// Inserting at vi + 1 keeps the vaults directly under their account item
						// and in sorted order.
						accountsMenuItem.Items.Insert(vi + 1, vaultItem);
					}
				}

				// Adds a trailing separator only when at least one account block exists.
				if (accountsMenuItem.Items.Count > 0) {
					accountsMenuItem.Items.Add(new Separator());
				}
				
				var signInMenuItem = new MenuItem { Header = "Sign in to another account", InputGestureText = "Ctrl+O" };
				// The Ctrl+O text only labels the item and binds no shortcut here.
				signInMenuItem.Click += (a, _) => The.AppHost.ShowTeamSignIn(null, null, null, null, null);
				accountsMenuItem.Items.Add(signInMenuItem);

				settingsMenu.IsOpen = true;
			}));
		}

		private void OptionsMenuItem_Click(object sender, RoutedEventArgs e)
		{
			The.AppHost.ShowSettings(SettingsTabs.General);
		}

		private void ImportMenuItem_Click(object sender, RoutedEventArgs e)
		{
			((System.Windows.Input.ICommand)new ImportCommand()).Execute(null);
		}

		private async void Export_ClickAsync(object sender, RoutedEventArgs e)
		{
			if (GetItemsToExport == null) return;

			// The delegate's result is copied into a list so the count check and the export use
			// one snapshot.
			var itemsToExport = GetItemsToExport().ToList();

			if (itemsToExport.Count == 0)
			{
				MessageBox.Show("No exportable items selected");
				return;
			}

			var selectFileDialog = new Microsoft.Win32.SaveFileDialog
			{
				AddExtension = true,
				DefaultExt = ".csv",
				Filter = "Text files|*.txt|Comma-separated values|*.csv|All files|*.*",
				InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
			};

			var result = selectFileDialog.ShowDialog();
			if (result != true)
				return;

			// The export runs on the thread pool so the file write does not block the UI thread,
			// and the chosen file name is captured after the dialog closes.
			await Task.Run(async () =>
			{
				var activity = new ExportItemsActivity(itemsToExport, selectFileDialog.FileName);
				await activity.RunAsync();
			});
		}

		private void LockButton_Click(Object sender, RoutedEventArgs e)
		{
			// The string passed to Lock names the source of the lock request.
			The.AppHost.Lock("lock button");
		}

		private void SettingsButton_Click(Object sender, RoutedEventArgs e)
		{
			ShowSettingsMenu();
		}
	}
}
