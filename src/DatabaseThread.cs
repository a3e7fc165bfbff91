/*
 * Implements IDatabase by queuing every read and write onto the Dispatcher from the base class, so
 * all database work runs there one job at a time. Each job opens a new Db, labelled with a purpose
 * string, and disposes it when the job ends. GetAsync and SendAsync return the delegate's result
 * to an awaiting caller. Post returns at once without waiting and saves afterwards. Most queries
 * bump the workspace's select counter, and the update counter goes up whenever a save reports
 * changed rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;

namespace TalroNix.OnePassword;

internal sealed class DatabaseThread : ThreadOnDispatcher, IDatabase
{
	public DatabaseThread() : base("Database")
	{
	}

	Task<FileRow> IDatabase.GetWatchtowerAsync()
	{
		// Uses the same lookup as PostWatchtower, so reads and writes hit the single row keyed
		// AccountId 0, VaultId 0, no item, "watchtower.csv".
		return GetAsync("watchtower", db => GetWatchtowerFileRow(db));
	}

	[Obsolete]
	Task<ItemRow> IDatabase.GetItemRowAsync(string purpose, long itemId)
	{
		App.Current.Workspace.SelectDatabaseCount.Increment();
		// AsNoTracking returns the row without change tracking; the Db is disposed once the query
		// returns anyway.
		return GetAsync(purpose, db => db.Items.AsNoTracking().FirstOrDefault(x => x.Id == itemId));
	}

	Task<byte[]> IDatabase.GetBrowserPairingSecretAsync(string extId)
	{
		App.Current.Workspace.SelectDatabaseCount.Increment();
		// Yields null when no browser row has this extension id.
		return GetAsync($"getting SMA secret for extId {extId}", db => db.Browsers.FirstOrDefault(x => x.ExtUuid == extId)?.Pairing);
	}

	Task<List<long>> IDatabase.GetAccountIdsWithPendingChangesAsync()
	{
		App.Current.Workspace.SelectDatabaseCount.Increment();
		// Finds vaults whose pull and push content versions differ, skipping accounts on
		// ContentVersions.Server. Distinct lists an account once even when several of its vaults
		// are pending.
		return GetAsync("checking accounts with pending changes", db => db.Vaults.Where(v => v.Account.Server != ContentVersions.Server && v.ContentVersionPull != v.ContentVersionPush).Select(v => v.AccountId).Distinct().ToList());
	}

	Task<long?> IDatabase.GetVaultContentVersionAsync(string purpose, long vaultId)
	{
		App.Current.Workspace.SelectDatabaseCount.Increment();
		return GetAsync(purpose, db => db.Vaults.FirstOrDefault(x => x.Id == vaultId)?.ContentVersion);
	}

	Task<List<ItemUsageRow>> IDatabase.GetUsageRowsAsync(long accountId)
	{
		App.Current.Workspace.SelectDatabaseCount.Increment();
		return GetAsync($"retrieving usage rows for account {accountId}", db =>
		{
			// Collects the vault and item uuid pairs of synced items: vaults not of type "L" and
			// items with a nonzero Version. ToList runs this query before the next one.
			var syncedItems = db.Items.Where(itemRow => itemRow.Vault.AccountId == accountId && itemRow.Vault.Type != "L" && itemRow.Version != 0).Select(itemRow => new { VaultUuid = itemRow.Vault.Uuid, ItemUuid = itemRow.Uuid }).ToList();
			var usageRows = db.ItemUsage.Where(usageRow => usageRow.AccountId == accountId && usageRow.UsageCounter != 0 && usageRow.LocalEditCount != 0).ToList();
			// Filters in memory: a usage row survives only if its vault and item uuid pair appears
			// among the synced items. For example, usage for item X in vault V is dropped if X
			// there has Version 0.
			usageRows = usageRows.Where(usageRow => syncedItems.Any(x => x.VaultUuid == usageRow.VaultUuid && x.ItemUuid == usageRow.ItemUuid)).ToList();
			return usageRows;
		}
		);
	}

	Task<byte[]> IDatabase.GetDocumentContentAsync(long accountId, long vaultId, bool isLocal, string itemUuid, string fileId)
	{
		// Returns null when no matching file row exists, and also when the row has no content.
		return GetAsync($"downloading document for item {itemUuid}", db => GetDocumentFileRow(db, accountId, vaultId, isLocal, itemUuid, fileId)?.Content);
	}

	Task<bool> IDatabase.GetHasLocalChangesAsync(long accountId)
	{
		App.Current.Workspace.SelectDatabaseCount.Increment();
		// True when any vault of the account is on ContentVersions.Server and its pull version has
		// moved off ContentVersions.Start.
		return GetAsync($"checking account {accountId} for offline changes", db => db.Vaults.Any(x => x.AccountId == accountId && x.Account.Server == ContentVersions.Server && x.ContentVersionPull != ContentVersions.Start));
	}

	void IDatabase.PostDocumentContent(long accountId, long vaultId, bool isLocal, string itemUuid, string fileId, byte[] content, long updatedAt)
	{
		// The :n0 format adds digit grouping to the byte count. Null content prints as an empty
		// count.
		Post($"saving document {fileId} with {content?.Length:n0} bytes", db =>
		{
			App.Current.Workspace.SelectDatabaseCount.Increment();
			FileRow fileRow = GetDocumentFileRow(db, accountId, vaultId, isLocal, itemUuid, fileId);
			if (fileRow == null)
			{
				// Rows created here get VaultId 0 (the vault itself when isLocal is set) and a null
				// ItemUuid, the form the second branch of GetDocumentFileRow matches by fileId.
				fileRow = new FileRow { AccountId = accountId, VaultId = isLocal ? vaultId : 0, ItemUuid = null, FileUuid = fileId, ContentType = "application/octet-stream" };
				db.Files.Add(fileRow);
			}
			fileRow.UpdatedAt = updatedAt;
			fileRow.Content = content;
			// Saved here with changes accepted; Post then calls SaveChanges again on the same Db.
			if (db.SaveChanges() != 0) App.Current.Workspace.UpdateDatabaseCount.Increment();
		});
	}

	void IDatabase.PostUpload(long accountId, long vaultId, string itemUuid, bool isIcon, byte[] content)
	{
		Post($"queue {(isIcon ? "icon" : "document")} for upload", db =>
		{
			App.Current.Workspace.SelectDatabaseCount.Increment();
			// These tilde names mark pending uploads, with one row per item and kind. A second
			// upload for the same item overwrites the content instead of adding a row.
			string fileUuid = isIcon ? "~upload-icon" : "~upload-document";
			FileRow fileRow = db.Files.FirstOrDefault(x => x.AccountId == accountId && x.VaultId == vaultId && x.ItemUuid == itemUuid && x.FileUuid == fileUuid);
			if (fileRow == null)
			{
				fileRow = new FileRow { AccountId = accountId, VaultId = vaultId, ItemUuid = itemUuid, FileUuid = fileUuid };
				db.Files.Add(fileRow);
			}
			fileRow.Content = content;
			fileRow.ContentType = isIcon ? "image/x-custom-icon" : "application/octet-stream";
			// Stamped with the current time in Unix seconds, while PostDocumentContent takes its
			// timestamp from the caller.
			fileRow.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		});
	}

	/// <summary>
	/// Matches either the item's pending "~upload-document" row or a downloaded row with a null
	/// ItemUuid whose FileUuid equals fileId. The vault filter applies only when isLocal is set.
	/// For example, with isLocal false and fileId null, only the item's upload row in any vault of
	/// the account can match.
	/// </summary>
	static FileRow GetDocumentFileRow(Db db, long accountId, long vaultId, bool isLocal, string itemUuid, string fileId)
	{
		App.Current.Workspace.SelectDatabaseCount.Increment();
		return db.Files.FirstOrDefault(x => x.AccountId == accountId && (!isLocal || x.VaultId == vaultId) && ((x.ItemUuid == itemUuid && x.FileUuid == "~upload-document") || (x.ItemUuid == null && fileId != null && x.FileUuid == fileId)));
	}

	void IDatabase.PostShowInAllVaults(long vaultId, bool showInAllVaults)
	{
		Post($"vault:{vaultId}/ShowInAllVaults:{showInAllVaults}", db =>
		{
			App.Current.Workspace.SelectDatabaseCount.Increment();
			VaultRow vaultRow = db.Vaults.FirstOrDefault(x => x.Id == vaultId);
			// An unknown vault id changes nothing and schedules no refresh.
			if (vaultRow != null)
			{
				vaultRow.ShowInAllVaults = showInAllVaults;
				// The refresh is scheduled only when this save actually changed the row. Post's
				// own save afterwards then has nothing left to write.
				if (db.SaveChanges() > 0)
				{
					App.Current.Workspace.UpdateDatabaseCount.Increment();
					App.Current.Workspace.ScheduleRefreshFromDatabase($"vault:{vaultId} visibility changed");
				}
			}
		});
	}

	void IDatabase.PostConfig(string name, string value)
	{
		Post($"config:{name}", db =>
		{
			App.Current.Workspace.SelectDatabaseCount.Increment();
			ConfigRow configRow = db.Config.FirstOrDefault(x => x.Name == name);
			if (configRow == null)
			{
				configRow = new ConfigRow { Name = name, Value = value };
				db.Config.Add(configRow);
			}
			// Assigned for new and existing rows alike, making this an insert-or-update by name.
			configRow.Value = value;
		});
	}

	void IDatabase.PostWatchtower(byte[] content, long updatedAt)
	{
		// Null content returns before anything is queued, so the stored watchtower data stays as
		// it was.
		if (content == null) return;
		// The trailing true makes Post open the Db with foreign-key enforcement suppressed for
		// this row with AccountId and VaultId 0.
		Post($"updating {content?.Length:n0} bytes of watchtower", db =>
		{
			FileRow fileRow = GetWatchtowerFileRow(db);
			if (fileRow == null)
			{
				fileRow = new FileRow { AccountId = 0, VaultId = 0, ItemUuid = null, FileUuid = "watchtower.csv", ContentType = "text/csv" };
				db.Files.Add(fileRow);
			}
			fileRow.Content = content;
			fileRow.UpdatedAt = updatedAt;
		}, true);
	}

	FileRow GetWatchtowerFileRow(Db db)
	{
		App.Current.Workspace.SelectDatabaseCount.Increment();
		return db.Files.FirstOrDefault(x => x.AccountId == 0 && x.VaultId == 0 && x.ItemUuid == null && x.FileUuid == "watchtower.csv");
	}

	void IDatabase.PostRemoveBrowser(long browserRowId)
	{
		Post($"removing known browser:{browserRowId} from Settings", db =>
		{
			BrowserRow browserRow = db.Browsers.FirstOrDefault(x => x.Id == browserRowId);
			if (browserRow != null)
			{
				// Deletion is saved by Post after this delegate returns. A missing id makes the
				// call a no-op.
				db.Browsers.Remove(browserRow);
			}
		});
	}

	void IDatabase.PostRemoveAccount(long accountId)
	{
		Post($"account {accountId} sign out", db =>
		{
			AccountRow accountRow = db.Accounts.FirstOrDefault(x => x.Id == accountId);
			if (accountRow != null)
			{
				// Removed only if found; Post's SaveChanges commits the delete.
				db.Accounts.Remove(accountRow);
			}
		});
	}

	async Task IDatabase.RemoveVaultAsync(long vaultId)
	{
		await SendAsync($"closing vault {vaultId}", db =>
		{
			VaultRow vaultRow = db.Vaults.FirstOrDefault(x => x.Id == vaultId);
			if (vaultRow != null)
			{
				db.Vaults.Remove(vaultRow);
			}
			// SendAsync does not save, so this delegate saves itself. The true returned only gives
			// SendAsync a result to await.
			if (db.SaveChanges(acceptAllChangesOnSuccess: false) != 0) App.Current.Workspace.UpdateDatabaseCount.Increment();
			return true;
		});
	}

	Task<int> IDatabase.ImportItemsAsync(string purpose, long vaultId, IEnumerable<ItemRow> itemRows)
	{
		return SendAsync(purpose, db =>
		{
			// Copies the listed fields into new rows under the given vaultId with an empty Scope.
			// Fields not listed, such as Id and Version, are not taken from the source rows. The
			// itemRows sequence is enumerated on the dispatcher.
			int num = 0;
			foreach (ItemRow itemRow in itemRows)
			{
				ItemRow newRow = new ItemRow
				{
					Uuid = itemRow.Uuid,
					VaultId = vaultId,
					Scope = "",
					CategoryUuid = itemRow.CategoryUuid,
					ChangerUuid = itemRow.ChangerUuid,
					CreatedAt = itemRow.CreatedAt,
					Overview = itemRow.Overview,
					Details = itemRow.Details,
					FaveIndex = itemRow.FaveIndex,
					Trashed = itemRow.Trashed,
					UpdatedAt = itemRow.UpdatedAt,
					LocalEditCount = itemRow.LocalEditCount
				};
				db.Items.Add(newRow);
				num++;
			}
			if (db.SaveChanges(acceptAllChangesOnSuccess: false) != 0) App.Current.Workspace.UpdateDatabaseCount.Increment();
			// Returns the number of rows added, not the save result. Three input rows give 3 even
			// if the save writes nothing.
			return num;
		});
	}

	void IDatabase.PostAvatar(long accountId, string fileUuid, byte[] content, long updatedAt)
	{
		Post($"updating avatar for account:{accountId}/file:{fileUuid}/bytes:{content?.Length:n0}", db =>
		{
			App.Current.Workspace.SelectDatabaseCount.Increment();
			// Avatars live in vault 0 under the reserved item uuid "~avatars", one row per account
			// and file uuid.
			FileRow fileRow = db.Files.FirstOrDefault(x => x.AccountId == accountId && x.VaultId == 0 && x.ItemUuid == "~avatars" && x.FileUuid == fileUuid);
			if (fileRow == null)
			{
				fileRow = new FileRow { AccountId = accountId, VaultId = 0, ItemUuid = "~avatars", FileUuid = fileUuid };
				db.Files.Add(fileRow);
			}
			fileRow.Content = content;
			fileRow.UpdatedAt = updatedAt;
		});
	}

	Task<long> IDatabase.GetOrCreateLocalAccountRowIdAsync()
	{
		return SendAsync("getting/creating local account", db =>
		{
			App.Current.Workspace.SelectDatabaseCount.Increment();
			// The local account is the first row with AccountType "L"; it is created, along with
			// one billing row, only when none exists.
			AccountRow accountRow = db.Accounts.FirstOrDefault(x => x.AccountType == "L");
			if (accountRow == null)
			{
				accountRow = new AccountRow
				{
					AccountType = "L",
					AccountState = "A",
					AccountUuid = Uuid.CreateShort(),
					BaseAttachmentUrl = "",
					BaseAvatarUrl = "",
					EncLogin = "",
					Server = "local",
					TeamAvatar = "",
					TeamName = "Local",
					UserAvatar = "",
					UserEmail = "",
					UserFirstName = "",
					UserLastName = "",
					UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds()
				};
				accountRow.AccountBilling.Add(new AccountBillingRow { Status = "A" });
				db.Accounts.Add(accountRow);
				// Saving here, before the log line and the return, makes the generated Id
				// available to both.
				if (db.SaveChanges() != 0) App.Current.Workspace.UpdateDatabaseCount.Increment();
				The.Console.Info($"created local account row {accountRow.Id}");
			}
			return accountRow.Id;
		});
	}

	async Task<T> GetAsync<T>(string purpose, Func<Db, T> action)
	{
		// Queued at Background priority, so reads wait behind higher-priority dispatcher work. The
		// Db is disposed before the caller sees the result, and nothing is saved.
		Task<T> task = Dispatcher.InvokeAsync(
			delegate
			{
				using Db arg = new Db(purpose, false);
				return action(arg);
			}, DispatcherPriority.Background).Task;
		return await task;
	}

	async Task<T> SendAsync<T>(string purpose, Func<Db, T> action)
	{
		// Uses the dispatcher's default priority, so it can run ahead of Background reads queued
		// earlier. Like GetAsync it never saves, which is why its delegates call SaveChanges
		// themselves.
		Task<T> task = Dispatcher.InvokeAsync(
			delegate
			{
				using Db arg = new Db(purpose, false);
				return action(arg);
			}).Task;
		return await task;
	}

	void Post(string purpose, Action<Db> action, bool suppressForeignKeyEnforcement = false)
	{
		// Not awaited: Post returns before the delegate runs, so callers get no completion or
		// result.
		Dispatcher.InvokeAsync(delegate
		{
			using (Db db = new Db(purpose, suppressForeignKeyEnforcement))
			{
				action(db);
				// Saves whatever the delegate changed and bumps the update counter only when rows
				// were affected.
				if (db.SaveChanges() != 0) App.Current.Workspace.UpdateDatabaseCount.Increment();
			}
		});
	}
}
