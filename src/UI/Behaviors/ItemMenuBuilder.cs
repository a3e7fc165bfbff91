/*
 * Fills an item list's context menu with copy-value entries, a "Copy item" submenu of target
 * vaults, move to trash and select all. BuildAsync clears the menu and adds these groups in that
 * order, with separators between some of them. FindValuesAsync decrypts the item and sorts its
 * values into two instance lists that are refilled on every build. Hot values such as username,
 * password and TOTP fields appear directly in the menu. Cold values go into one submenu, grouped
 * under section titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.UI.Behaviors
{
	sealed class ItemMenuBuilder
	{
		public async Task BuildAsync(Item item,
									 ContextMenu contextMenu,
									 Action       selectAllAction,
									 IEnumerable<long> sourceVaultIds,       // the vault(s) in the current selection
									 Func<VaultData, Task>   copyToVaultAction,
									 Func<Task>   moveToTrashAsyncAction)
		{
			// Clearing first keeps repeated builds on the same menu from piling up entries.
			contextMenu.Items.Clear();

			if (item != null)
			{
				await BuildCopyValuesAsync(item, contextMenu);

				if (copyToVaultAction != null && sourceVaultIds != null)
				{
					// A separator is added only when copy-value entries already sit above it.
					if (contextMenu.Items.Count > 0)
						contextMenu.Items.Add(new Separator());

					var copyItemMenu = new MenuItem { Header = "Copy item", IsEnabled = true };
					// The third argument is true here, so an empty sourceVaultIds shows "None of
					// selected items can be copied".
					BuildCopyItemSubMenu(copyItemMenu.Items,
										 sourceVaultIds,
										 item != null,
										 copyToVaultAction);

					if (copyItemMenu.Items.Count > 0)
						contextMenu.Items.Add(copyItemMenu);
				}

				if (moveToTrashAsyncAction != null)
				{ 
					var moveToTrashMenuItem = new MenuItem { Header = "Move to trash", IsEnabled = true };
					moveToTrashMenuItem.Click += async (_, __) => await moveToTrashAsyncAction();
					contextMenu.Items.Add(moveToTrashMenuItem);
				}
			}

			// Select all is appended even when item is null.
			if (selectAllAction != null)
				contextMenu.Items.Add("Select all", selectAllAction);
		}

		/// <summary>
		/// Adds a flat list: each account header is followed by its vaults that allow import and
		/// are not source vaults, indented by two spaces. For example, if account A has vaults 1
		/// and 2 and the sources are {1}, the list shows A and then vault 2. Accounts left with no
		/// target vault are removed again.
		/// </summary>
		public void BuildCopyItemSubMenu(ItemCollection items,
										 IEnumerable<long> sourceVaultIds,
										 bool anySelection,
										 Func<VaultData, Task> copyToVaultAction)
		{
			if (copyToVaultAction == null)
				return;

			if (!sourceVaultIds.Any())
			{
				items.Add(new MenuItem
				{
					Header = anySelection ?
						"None of selected items can be copied" :
						"Please select some items first",
					IsEnabled = false
				});
				return;
			}

			// One snapshot is taken and shared by all accounts' vault lookups.
			var vaults = The.VaultManager.GetVaultDataSnapshot();
			foreach (var account in The.AccountManager.GetSortedAccountsSnapshot())
			{
				var accountMenu = new MenuItem
				{
					DataContext = account
				};
				// The header is bound to the account's Data.Title rather than copied.
				accountMenu.SetBinding(MenuItem.HeaderProperty, "Data.Title");
				var targetVaultCount = 0;
				items.Add(accountMenu);
				foreach (var vault in account.GetSortedVaultData(vaults)
											 .Where(vault => vault.Permissions.CanImport &&
															 !sourceVaultIds.Contains(vault.Id)))
				{
					var menu = new MenuItem
					{
						IsEnabled = true,
						Header    = "  " + vault.Title,
						Tag       = vault
					};
					menu.Click += async (_, __) => await copyToVaultAction(vault);
					items.Add(menu);
					++targetVaultCount;
				}

				if (targetVaultCount == 0)
					items.Remove(accountMenu);
			}

			// The list can only be empty here if every account header was removed.
			if (items.Count == 0)
			{
				items.Add(new MenuItem
				{
					Header    = "There are no other vaults to share items to",
					IsEnabled = false
				});
			}
		}


		#region Copy Values

		/// <summary>
		/// Filled by FindValuesAsync; both lists are cleared there at the start of each build, so
		/// neither carries entries from earlier builds of this instance.
		/// </summary>
		readonly List<ValueToCopy> HotValues  = new List<ValueToCopy>();
		readonly List<ValueToCopy> ColdValues = new List<ValueToCopy>();

		/// <summary>
		/// Hot values follow a disabled "Copy" label. The cold submenu is titled "more" when hot
		/// values exist and "Copy" otherwise.
		/// </summary>
		async Task BuildCopyValuesAsync(Item item, ContextMenu contextMenu)
		{
			var itemData = item.Data;
			if (itemData == null)
				return;

			await FindValuesAsync(item.Id, itemData);
			if (HotValues.Any())
			{
				contextMenu.Items.Add(new MenuItem
				{
					Header    = "Copy",
					IsEnabled = false
				});

				foreach (var valueToCopy in HotValues)
				{
					contextMenu.Items.Add(valueToCopy.Title,
										  () => The.AppHost.CopyToClipboard(valueToCopy.GetValue()));
				}
			}

			if (ColdValues.Any())
			{
				var copyValuesMenuItem = new MenuItem
				{
					Header    = HotValues.Any() ?
						"more" :
						"Copy",
					IsEnabled = true
				};
				contextMenu.Items.Add(copyValuesMenuItem);

				for (var i = 0; i < ColdValues.Count; ++i)
				{
					var valueToCopy = ColdValues[i];
					// FindValuesAsync inserts section titles as entries with a null getter.
					if (valueToCopy.GetValue == null)                   // this is a section title
					{
						// A separator goes before every section title except one at the very
						// start.
						if (i > 0)
							copyValuesMenuItem.Items.Add(new Separator());

						copyValuesMenuItem.Items.Add(new MenuItem
						{
							Header    = valueToCopy.Title,
							IsEnabled = false
						});
						continue;
					}

					copyValuesMenuItem.Add(valueToCopy.Title,
										   () => The.AppHost.CopyToClipboard(valueToCopy.GetValue()));
				}
			}
		}

		/// <summary>
		/// Holds a menu title and a getter for the clipboard text; a null getter marks a section
		/// title.
		/// </summary>
		readonly struct ValueToCopy
		{
			public readonly string       Title;
			public readonly Func<string> GetValue;

			public ValueToCopy(string title, Func<string> getValue)
			{
				Title    = title;
				GetValue = getValue;
			}
		}

		/// <summary>
		/// Both lists stay empty if the vault data is missing, reading is not permitted or
		/// decryption fails.
		/// </summary>
		async Task FindValuesAsync(long id, ItemData itemData)
		{
			HotValues.Clear();
			ColdValues.Clear();
			var vaultData = itemData.Vault.Data;
			// The comparison with true treats null vault data as having no read permission.
			if (vaultData?.Permissions.CanRead != true)
				return;

			DecryptItemResult decryptedItem;

			decryptedItem = await vaultData.DecryptItemAsync(id);
			if (!decryptedItem.IsSuccessfull)
				return;

			var fields = decryptedItem.Details.GetArray<JObject>("fields");

			var usernameField = fields.FirstOrDefault(x => x.GetString("designation") == "username");
			AddHotValue("username", usernameField?.GetString("value"));

			if (vaultData.Permissions.CanRevealPassword)
			{
				var passwordField = fields.FirstOrDefault(x => x.GetString("designation") == "password");
				// AddHotValue returns false for a missing or empty value, which triggers the
				// fallback below.
				var hadHotPassword = AddHotValue("password", passwordField?.GetString("value"));

				var isLogin = (itemData.Category?.Uuid == "005");
				// For category Uuid "005", the top-level "password" value is used when no password
				// field supplied one.
				if (!hadHotPassword && isLogin)
					AddHotValue("password", decryptedItem.Details.GetString("password"));
			}

			var category = await vaultData.Account.LoadCategoryAsync(itemData.Category?.Uuid);
			var sections = decryptedItem.Details.GetArray<JObject>("sections");
			foreach (var section in sections)
			{
				// The current count marks where this section's title goes if the section adds cold
				// values.
				var coldCount = ColdValues.Count;

				var builder = new PartFactory(vaultData.Permissions.CanRevealPassword,  category);

				// This empty SectionPart only serves as the parent that builder.Create needs.
				var sectionPart = new SectionPart(builder,  new System.Collections.ObjectModel.ObservableCollection<Part>(), new JObject(), new JObject());

				foreach (var field in section.GetArray<JObject>("fields").Where(x => x != null))
				{
					var part = builder.Create(field, sectionPart);
					// TOTP parts are listed as hot values, and every other part as a cold value.
					if (part is SectionTotpFieldPart)
					{
						AddValue(part, HotValues);
					}
					else
					{
						AddValue(part, ColdValues);
					}
				}

				// For example, if the count was 3 and the section added two values, its title is
				// inserted at index 3 and the values move to 4 and 5.
				if (ColdValues.Count != coldCount)
				{
					var title = section.GetString("title");
					if (!string.IsNullOrEmpty(title))
						ColdValues.Insert(coldCount, new ValueToCopy(title, null));
				}
			}
		}

		/// <summary>
		/// The value is read at build time, so the menu copies what the part held then. Parts
		/// without IHaveValueForClipboard, and empty values, are skipped.
		/// </summary>
		void AddValue(SectionFieldPart part, List<ValueToCopy> list)
		{
			if (part is IHaveValueForClipboard haveValueForClipboard)
			{
				var value = haveValueForClipboard.ValueForClipboard;
				if (!value.IsNullOrEmpty())
					list.Add(new ValueToCopy(part.Title,
											 () => value));
			}
		}

		bool AddHotValue(string title, string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				HotValues.Add(new ValueToCopy(title, () => value));
				return true;
			}

			return false;
		}
		#endregion
	}
}
