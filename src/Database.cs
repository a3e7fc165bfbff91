/*
 * Reads and writes the local store through Entity Framework Core, opening a new Db in every method
 * so no context or tracked entity lasts between calls. Each Db receives a text naming the
 * operation, and App.Current.Workspace counters record selects, saved updates and rich-icon
 * traffic. Reads use AsNoTracking; updates load a tracked row, change it and call SaveChanges,
 * counting an update only when rows were written. The files table holds several kinds of blobs
 * told apart by fixed markers: avatars under "~avatars", shared rich icons under account 0, vault
 * 0 and "~richicon", and custom item icons.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TalroNix.OnePassword
{
	sealed class Database
	{
		public List<AccountRow> GetAccountsCategoriesAndVaults()
		{
			using (var db = new Db("loading accounts, categories and vaults"))
			{
				App.Current.Workspace.SelectDatabaseCount.Increment();

				// Vaults is included twice because a ThenInclude chain follows only one path;
				// together they load both VaultAccess and Items for each vault. The rows are
				// detached, so edits to them are not saved.
				return
					db.Accounts
					.AsNoTracking()
					.Include(x => x.AccountBilling)
					.Include(x => x.Keysets)
					.Include(x => x.Categories)
					.Include(x => x.Vaults)
					.ThenInclude(x => x.VaultAccess)
					.Include(x => x.Vaults)
					.ThenInclude(x => x.Items)
					.ToList();
			}
		}

		public void UpdateDeviceUuid(long accountId, string deviceUuid)
		{
			using (var db = new Db("updating device uuid for account " + accountId))
			{
				App.Current.Workspace.SelectDatabaseCount.Increment();

				// A missing account is ignored, and the update counter moves only if SaveChanges
				// wrote a row.
				if (db.Accounts.FirstOrDefault(x => x.Id == accountId) is AccountRow row)
				{
					row.DeviceUuid = deviceUuid;

					if (db.SaveChanges() > 0)
					{
						App.Current.Workspace.UpdateDatabaseCount.Increment();
					}
				}
			}
		}

		public byte[] GetAvatar(long accountId, string avatar)
		{
			// A blank avatar name returns null without opening the database.
			if (!string.IsNullOrWhiteSpace(avatar))
			{
				using (var db = new Db("loading avatar from account " + accountId))
				{
					App.Current.Workspace.SelectDatabaseCount.Increment();

					return
						db.Files
						.FirstOrDefault(x => x.AccountId == accountId &&
											 x.VaultId == 0L &&
											 x.ItemUuid == "~avatars" &&
											 x.FileUuid == avatar)
						?.Content;
				}
			}

			return null;
		}

		public byte[] GetCustomIcon(long accountId, long vaultId, bool isLocal, string itemUuid, string fileId)
		{
			using (var db = new Db("loading custom icon for item " + itemUuid))
			{
				// The select counter is incremented inside GetCustomIconFileRow.
				return GetCustomIconFileRow(db, accountId, vaultId, isLocal, itemUuid, fileId)?.Content;
			}
		}

		public byte[] GetRichIcon(string fileUuid)
		{
			if (fileUuid is object)
			{
				// Rich icons are shared across accounts and stored under account 0 and vault 0.
				using (var db = new Db(null))
				{
					App.Current.Workspace.SelectDatabaseCount.Increment();

					return
						db.Files
						.Where(row => row.AccountId == 0L &&
									  row.VaultId == 0L &&
									  row.ItemUuid == "~richicon" &&
									  row.FileUuid == fileUuid)
						.FirstOrDefault()
						?.Content;
				}
			}

			return null;
		}

		public void SaveRichIcon(string fileUuid, byte[] content)
		{
			// The elapsed time is added in finally, so RichIconDatabaseTime grows even when the
			// save throws.
			var stopwatch = Stopwatch.StartNew();

			try
			{
				using (var db = new Db("rich-icon:" + fileUuid + "/content-length:" + content?.Length, true))
				{
					App.Current.Workspace.RichIconDatabaseCount.Increment();
					App.Current.Workspace.RichIconDatabaseBytes.Increment(content?.Length);
					App.Current.Workspace.SelectDatabaseCount.Increment();

					var row = db.Files.FirstOrDefault(x => x.AccountId == 0L &&
														   x.VaultId == 0L &&
														   x.ItemUuid == "~richicon" &&
														   x.FileUuid == fileUuid);

					if (row is null)
					{
						// A row is created only when no rich icon has this FileUuid; both paths
						// then set Content and the timestamp before one SaveChanges.
						row = new FileRow
						{
							AccountId = 0L,
							VaultId = 0L,
							ItemUuid = "~richicon",
							FileUuid = fileUuid
						};

						db.Files.Add(row);
					}

					row.Content = content;
					row.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();

					if (db.SaveChanges() > 0)
					{
						App.Current.Workspace.UpdateDatabaseCount.Increment();
					}
				}
			}
			finally
			{
				App.Current.Workspace.RichIconDatabaseTime.Increment(stopwatch.ElapsedMilliseconds);
			}
		}

		public void SaveCustomIcon(long accountId, long vaultId, bool isLocalVault, string itemUuid, string fileUuid, byte[] content)
		{
			using (var db = new Db("saving item:" + itemUuid + "/icon"))
			{
				var row = GetCustomIconFileRow(db, accountId, vaultId, isLocalVault, itemUuid, fileUuid);

				if (row is null)
				{
					// A new row is stored unattached (ItemUuid null, vault 0) under fileUuid, so
					// the lookup's second branch finds it when the same id is later passed as
					// fileId.
					row = new FileRow
					{
						AccountId = accountId,
						VaultId = 0L,
						ItemUuid = null,
						FileUuid = fileUuid,
						ContentType = "image/x-custom-icon",
					};

					db.Files.Add(row);
				}

				// UTC is used here and DateTimeOffset.Now elsewhere, but ToUnixTimeSeconds gives
				// the same number for both.
				row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				row.Content = content;

				if (db.SaveChanges() > 0)
				{
					App.Current.Workspace.UpdateDatabaseCount.Increment();
				}
			}
		}

		public void UpdateTrashedFlag(IEnumerable<long> itemIds, int trashedValue, long updatedAt)
		{
			using (var db = new Db("deleting " + itemIds.Count().ToString("n0") + " items"))
			{
				App.Current.Workspace.UpdateDatabaseCount.Increment();

				// Only the two values are passed as parameters; the long ids are joined into the
				// IN list, e.g. ids 5 and 7 give "where id in (5,7)". itemIds is enumerated twice,
				// once for the description count and once for the join, and the counter moves by
				// one whatever the row count.
				db.Database.ExecuteSqlRaw(
					"update items set updated_at={0}, local_edit_count=local_edit_count+1, trashed={1}, rejected_build_version=null, rejection_reason=null " +
					"where id in (" + string.Join(",", itemIds) + ")",
					updatedAt, trashedValue);
			}
		}

		public void UpdateFavoritesFlag(IEnumerable<long> itemIds, bool isFavorite, long updatedAt)
		{
			using (var db = new Db("marking " + itemIds.Count().ToString("n0") + " items as " + (isFavorite ? "favorite" : "not favorite")))
			{
				App.Current.Workspace.UpdateDatabaseCount.Increment();

				// Favorite is written as fave_index 1000 and cleared as 0; otherwise the statement
				// is the same as in UpdateTrashedFlag.
				db.Database.ExecuteSqlRaw(
					"update items set updated_at={0}, local_edit_count=local_edit_count+1, fave_index={1}, rejected_build_version=null, rejection_reason=null " +
					"where id in (" + string.Join(",", itemIds) + ")",
					updatedAt, isFavorite ? 1000 : 0);
			}
		}

		public long SendNewVault(string purpose, VaultRow vaultRow)
		{
			using (var db = new Db(purpose))
			{
				db.Vaults.Add(vaultRow);

				if (db.SaveChanges() > 0)
				{
					App.Current.Workspace.UpdateDatabaseCount.Increment();
				}

				return vaultRow.Id; // Filled-in by EntityFramework after the save
			}
		}

		public ItemRow GetItemRow(string purpose, long itemId)
		{
			// Counted before the Db opens, so the counter records the attempt even if the query
			// fails.
			App.Current.Workspace.SelectDatabaseCount.Increment();

			using (var db = new Db(purpose))
			{
				return db.Items.AsNoTracking().FirstOrDefault(x => x.Id == itemId);
			}
		}


		/// <summary>
		/// Server, email and account Uuid are replaced only by non-empty values, but UserUuid is
		/// copied whenever it differs, including to null. Suspension sets state "S"; an unsuspended
		/// call moves "S" back to "A" and leaves any other state alone. A successful auth always
		/// marks the row dirty; if nothing changed, no save happens.
		/// </summary>
		public void UpdateAccount(long accountId, long lastAuthAt, string server, string email, string accountUuid, string userUuid, bool isUserSuspended, bool isSuccess)
		{
			using (var db = new Db("account:" + accountId + " auth"))
			{
				var isDirty = false;

				App.Current.Workspace.SelectDatabaseCount.Increment();

				if (db.Accounts.FirstOrDefault(x => x.Id == accountId) is AccountRow row)
				{
					if (row.Server != server && !string.IsNullOrEmpty(server))
					{
						row.Server = server;
						isDirty = true;
					}

					if (row.UserEmail != email && !string.IsNullOrEmpty(email))
					{
						row.UserEmail = email;
						isDirty = true;
					}

					if (row.AccountUuid != accountUuid && !string.IsNullOrEmpty(accountUuid))
					{
						row.AccountUuid = accountUuid;
						isDirty = true;
					}

					if (row.UserUuid != userUuid)
					{
						row.UserUuid = userUuid;
						isDirty = true;
					}

					if (isUserSuspended)
					{
						if (row.AccountState != "S")
						{
							row.AccountState = "S";
							isDirty = true;
						}
					}
					else
					{
						if (row.AccountState == "S")
						{
							row.AccountState = "A";
							isDirty = true;
						}
					}

					if (isSuccess)
					{
						row.LastAuthAt = lastAuthAt;
						isDirty = true;
					}

					if (isDirty)
					{
						row.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();

						if (db.SaveChanges() > 0)
						{
							App.Current.Workspace.UpdateDatabaseCount.Increment();
						}
					}
				}
			}
		}

		public void UpdateItemUsage(long accountId, string vaultUuid, string itemUuid, long itemVersion)
		{
			using (var db = new Db("registering item account:" + accountId + "/vault:" + vaultUuid + "/item:" + itemUuid + "/version:" + itemVersion + " usage"))
			{
				App.Current.Workspace.SelectDatabaseCount.Increment();

				ItemUsageRow row;

				// Usage is keyed by account, vault Uuid and item Uuid; the version is not part of
				// the key, so a new version updates the same row.
				if (db.ItemUsage.FirstOrDefault(x => x.ItemUuid == itemUuid &&
													 x.VaultUuid == vaultUuid &&
													 x.AccountId == accountId) is ItemUsageRow usageRow)
				{
					row = usageRow;
				}
				else
				{
					row = new ItemUsageRow
					{
						AccountId = accountId,
						VaultUuid = vaultUuid,
						ItemUuid = itemUuid
					};

					db.ItemUsage.Add(row);
				}

				// Each call adds one to both counters, starting from the new row's initial values
				// when no row existed.
				row.LastUsedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
				row.LastVersion = itemVersion;
				row.UsageCounter += 1;
				row.LocalEditCount += 1;

				if (db.SaveChanges() > 0)
				{
					App.Current.Workspace.UpdateDatabaseCount.Increment();
				}
			}
		}

		public int DeleteRichIcons()
		{
			using (var db = new Db("deleting rich icons"))
			{
				// Deletes rows under the same markers the rich-icon methods use; the row count
				// also feeds the update counter, so deleting nothing adds zero.
				var rowCount = db.Database.ExecuteSqlRaw("DELETE FROM files WHERE account_id=0 AND vault_id=0 AND item_uuid='~richicon'");
				App.Current.Workspace.UpdateDatabaseCount.Increment(rowCount);
				return rowCount;
			}
		}

		/// <summary>
		/// Returns the tracked row only when SaveChanges wrote it; a missing item or a save that
		/// changed nothing gives null.
		/// </summary>
		public ItemRow UpdateOverview(long itemId, byte[] encryptedOverview)
		{
			using (var db = new Db("updating overivew for item " + itemId))
			{
				App.Current.Workspace.SelectDatabaseCount.Increment();

				if (db.Items.FirstOrDefault(x => x.Id == itemId) is ItemRow row)
				{
					row.Overview = encryptedOverview;
					row.LocalEditCount++;
					row.RejectedBuildVersion = null;
					row.RejectionReason = null;
					row.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();

					if (db.SaveChanges() > 0)
					{
						App.Current.Workspace.UpdateDatabaseCount.Increment();
						return row;
					}
				}
			}

			return null;
		}

		//
		// Helpers
		//

		static FileRow GetCustomIconFileRow(Db db, long accountId, long vaultId, bool isLocal, string itemUuid, string fileId)
		{
			App.Current.Workspace.SelectDatabaseCount.Increment();

			// Matches the account, checks the vault only when isLocal is true, then takes either
			// the item's "~upload-icon" file or an unattached row whose FileUuid equals fileId; a
			// null fileId turns the second branch off.
			return
				db.Files
				.FirstOrDefault(x => x.AccountId == accountId &&
									 (!isLocal || x.VaultId == vaultId) &&
									 ((x.ItemUuid == itemUuid && x.FileUuid == "~upload-icon") ||
									  (x.ItemUuid == null && fileId != null && x.FileUuid == fileId)));
		}
	}
}
