/*
 * Keeps one vault's decrypted details and item list in step with its database row. Refresh takes
 * the first vault access entry and unwraps the vault key, through the account's encryption for
 * synced accounts or through the app key for local ones. It then decrypts the row's attributes for
 * title, description and avatar, and rebuilds Items from the row's item rows, reusing existing
 * item objects matched by id. Other methods act on this state: changing the show-in-all-vaults
 * flag, starting a new item in the edit view, and closing the vault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
	sealed class WorkspaceVault
	{
		public ScreenVault ScreenVault { get; }
		public WorkspaceAccount WorkspaceAccount { get; }
		public long VaultId { get; private set; }
		public string VaultType { get; private set; } // Personal (P), Everyone (E), or Local (L).
		public string VaultUuid { get; private set; }
		public bool ShowInAllVaults { get; private set; }
		public string Title { get; private set; }
		public string Subtitle { get; private set; }
		public string TitleWithAccount { get; private set; }
		public WorkspaceImage VaultImage { get; private set; }
		public VaultPermissions Permissions { get; private set; }
		public VersionedList<WorkspaceItem> Items { get; } = new VersionedList<WorkspaceItem>();
		public SymmetricKey VaultKey { get; private set; }

		public bool IsLocal { get { return VaultType == "L"; } }
		/// <summary>Orders personal vault first (0), everyone last (2), all other vaults in between (1).</summary>
		public int SortRank { get { return VaultType == "P" ? 0 : VaultType == "E" ? 2 : 1; } }

		public WorkspaceVault(WorkspaceAccount account)
		{
			ScreenVault = new ScreenVault(this);
			if (account == null)
				throw new ArgumentNullException(nameof(account));
			WorkspaceAccount = account;
		}

		/// <summary>Update details from the database row.</summary>
		public void Refresh(VaultRow vaultRow, bool isMultipleAccounts)
		{
			VaultId = vaultRow.Id;

			var currentVaultType = vaultRow.Type;
			if (VaultType != currentVaultType) VaultType = currentVaultType;

			var currentVaultUuid = vaultRow.Uuid;
			if (VaultUuid != currentVaultUuid) VaultUuid = currentVaultUuid;
			ShowInAllVaults = vaultRow.ShowInAllVaults;

			// Only the first access entry is read. With none, VaultKey and Permissions keep
			// whatever an earlier Refresh set.
			var vaultAccess = vaultRow.VaultAccess.FirstOrDefault();
			if (vaultAccess != null)
			{
				if (WorkspaceAccount.AccountEncryption != null)
				{
					// Syncced account.
					var jweVaultKeyRaw = new Jwe(vaultAccess.EncVaultKey);
					VaultKey = WorkspaceAccount.AccountEncryption.DecryptSymmetricKey(jweVaultKeyRaw);
					// Permissions come from the entry's ACL combined with the account's frozen
					// flag.
					Permissions = new VaultPermissions(vaultAccess.Acl, WorkspaceAccount.IsFrozen);
				}
				else
				{
					// Local account.
					var jweVaultKey = new Jwe(vaultAccess.EncVaultKey);
					var appKey = The.AppLock.AppKey;
					// With no app key the null-conditional leaves the raw key null instead of
					// throwing.
					var rawVaultKey = appKey?.DecryptToBytes(jweVaultKey);
					VaultKey = SymmetricKey.FromJson(Json.TryParse(rawVaultKey), requireKid: false);
					var jsonAttributes = VaultKey?.DecryptToJson(new Jwe(vaultRow.EncAttrs));
					if (jsonAttributes != null)
						Title = Json.GetString(jsonAttributes, "name", null);
					// Local accounts get one fixed permission mask for type "L" vaults and another
					// for every other type, never marked frozen.
					Permissions = VaultType == "L" ? new VaultPermissions(14682096L, false) : new VaultPermissions(12583984L, false);
				}
			}
			if (VaultKey != null)
			{
				var attributes = new VaultAttributes(VaultKey.DecryptToJson(new Jwe(vaultRow.EncAttrs)));
				// This overwrites any title set from the local-account branch above, with a
				// fallback for empty titles on personal and everyone vaults.
				Title = OverrideVaultTitle(VaultType, attributes.Title);
				Subtitle = attributes.Description;
				VaultImage = WorkspaceAccount.GetAvatarWorkspaceImage(attributes.Avatar, ScreenVault.RefreshVaultImage);
			}
			else
				VaultImage = null;
			// The placeholder shows when no key decrypted a title, for example when the app key is
			// absent.
			Title = Title ?? "...";
			// Example: title "Work" on account "Home" gives "Vault Work - Account Home".
			TitleWithAccount = isMultipleAccounts ? $"Vault {Title} - Account {WorkspaceAccount.Title}" : Title;

			// Items are rebuilt even when no vault key could be obtained.
			RefreshItems(vaultRow.Items);
			The.IndexerThread.Require();
		}

		public void SetShowInAllVaults(bool show)
		{
			// Skips the database post when the flag is unchanged.
			if (ShowInAllVaults != show)
			{
				ShowInAllVaults = show;
				The.Database.PostShowInAllVaults(VaultId, show);
			}
		}

		/// <summary>
		/// Example: type "P" with an empty title gives "Personal", type "E" gives "Shared", and
		/// other types keep the title, even when it is null.
		/// </summary>
		static string OverrideVaultTitle(string vaultType, string vaultTitle)
		{
			return vaultType == "P" ? string.IsNullOrEmpty(vaultTitle) ? "Personal" : vaultTitle
				: vaultType == "E" ? string.IsNullOrEmpty(vaultTitle) ? "Shared" : vaultTitle
				: vaultTitle;
		}

		private Database Database { get { return WorkspaceAccount.Database; } }

		public async Task CloseAsync()
		{
			// The row is removed before the workspace refresh is scheduled, so that refresh no
			// longer finds this vault.
			await The.Database.RemoveVaultAsync(VaultId);

			The.Console.Info($"Closed vault {VaultId}.");

			App.Current.Workspace.ScheduleRefreshFromDatabase($"closed local vault {VaultId}");

			The.AppLock.TryDeleteAppKeyAndStartOver();
		}

		public void AddItem(WorkspaceCategory workspaceCategory)
		{
			if (workspaceCategory == null)
				throw new ArgumentNullException(nameof(workspaceCategory));
			// Without create permission the call only logs a warning and returns.
			if (!Permissions.CanCreateItem)
			{
				The.Console.Warning($"No permission to call {nameof(WorkspaceVault)}(id:{VaultId:n0}).{nameof(AddItem)}(category:{workspaceCategory.CategoryUuid}), ignoring.");
				return;
			}
			var workspaceData = WorkspaceAccount.WorkspaceData;
			// Each new item gets a fresh short uuid. Its screen item is refreshed before the edit
			// view is built from it.
			var workspaceItem = new WorkspaceItem(this, workspaceCategory, Uuid.CreateShort());
			((IRefresh)workspaceItem.ScreenItem).Refresh();
			// Any pending edit is saved before its details view is replaced.
			workspaceData.Maxi?.SaveUnfinishedEdit();
			workspaceData.Maxi.Details = workspaceItem.CreateDetailsEditViewModel(null);
			workspaceData.RefreshScreen($"adding item of category {workspaceCategory.CategoryUuid}");
		}

		private void RefreshItems(IEnumerable<ItemRow> itemRows)
		{
			// Snapshot of the current items, searched by ItemId so unchanged items keep their
			// objects.
			var previousItemForVersioning = new List<WorkspaceItem>(Items);
			var newItemsForVersioning = new List<WorkspaceItem>();

			var accountState = WorkspaceAccount.AccountState;
			// Only a null, empty, "A" or "P" state processes rows. Any other state, for example
			// "S", leaves the new list empty, so Items is emptied.
			if (accountState != null && accountState != "A" && accountState != "P" && accountState != "")
			{
				// Account is suspended/frozen/deleted so don't process items.
			}
			else
			{
				// Rows with no matching item get a new item built from the category looked up by
				// the row's category uuid.
				foreach (var itemRow in itemRows)
				{
					// If a item exists already then update it, otherwise, make a new one.
					var workspaceItem = previousItemForVersioning.FirstOrDefault(x => x.ItemId == itemRow.Id) ?? new WorkspaceItem(this, WorkspaceAccount.GetCategory(itemRow.CategoryUuid));

					newItemsForVersioning.Add(workspaceItem);
					workspaceItem.Refresh(itemRow);
				}
			}
			var newItems = newItemsForVersioning.Select(item => item).ToList();
			Items.ReplaceWhenDifferent(newItems);
		}
	}
}
