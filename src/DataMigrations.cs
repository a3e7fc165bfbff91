/*
 * Runs one-time conversions on the database and on local files. The Dropbox/OneDrive step moves
 * vaults and their access rows to the Folder account, deletes the old accounts and sets the config
 * row to "10.2". The 10.4 step rewrites zero timestamps with raw SQL, then drops a Folder account
 * that has no vaults. The 6.8 step moves device UUIDs from config into each account row and
 * imports queued upload files from disk as file rows. It then removes the upload and cache
 * directories and a cache database. Most file-system failures are written to the operation
 * history, and the step goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace TalroNix.OnePassword {
	static class DataMigrations {
		public static void MigrateDropboxOneDriveToLocal(Db db, ConfigRow configRow) {
			// Vaults and VaultAccess are loaded eagerly so the loops can repoint them in memory
			// before the single SaveChanges.
			var accountRows = db.Accounts.Include(x => x.Vaults).ThenInclude(x => x.VaultAccess).Where(a => a.AccountType == "#Dropbox" || a.AccountType == "#OneDrive").ToList();
			if(accountRows.Count > 0) {
				// With no Folder account nothing is moved or removed, yet the config value is
				// still set to "10.2" below.
				var localAccountRow = db.Accounts.FirstOrDefault(x => x.AccountType == "#Folder");
				if(localAccountRow != null) {
					var vaultCount = 0;
					foreach(var accountRow in accountRows) {
						foreach(var vaultRow in accountRow.Vaults) {
							vaultRow.AccountId = localAccountRow.Id;
							foreach(var vaultAccessRow in vaultRow.VaultAccess) {
								vaultAccessRow.AccountId = localAccountRow.Id;
							}
							vaultCount++;
						}
						// The account is removed only after its vaults are repointed, so one
						// SaveChanges writes the moves and the deletes together.
						db.Remove(accountRow);
					}
					The.Console.Warning($"Moved {vaultCount:n0} vaults from DropBox/OneDrive accounts to Local account.");
				}
			}
			// This is set whether or not any vault moved.
			configRow.Value = "10.2";
			db.SaveChanges();
		}

		public static void MigrateTo10_4(Db db) {
			// change "created_at" field to not be the default value, otherwise the db will change the value to the current timestamp which is not what we want
			db.Database.ExecuteSqlRaw("UPDATE accounts SET created_at=1 WHERE created_at=0;");
			db.Database.ExecuteSqlRaw("UPDATE accounts SET updated_at=1 WHERE updated_at=0;");
			
			// Zero becomes one in each of six tables; any other value is left unchanged.
			db.Database.ExecuteSqlRaw("UPDATE categories SET created_at=1 WHERE created_at=0;");
			db.Database.ExecuteSqlRaw("UPDATE categories SET updated_at=1 WHERE updated_at=0;");
			
			db.Database.ExecuteSqlRaw("UPDATE items SET created_at=1 WHERE created_at=0;");
			db.Database.ExecuteSqlRaw("UPDATE items SET updated_at=1 WHERE updated_at=0;");
			
			db.Database.ExecuteSqlRaw("UPDATE keysets SET created_at=1 WHERE created_at=0;");
			db.Database.ExecuteSqlRaw("UPDATE keysets SET updated_at=1 WHERE updated_at=0;");
			
			db.Database.ExecuteSqlRaw("UPDATE vault_access SET created_at=1 WHERE created_at=0;");
			db.Database.ExecuteSqlRaw("UPDATE vault_access SET updated_at=1 WHERE updated_at=0;");
			
			db.Database.ExecuteSqlRaw("UPDATE vaults SET created_at=1 WHERE created_at=0;");
			db.Database.ExecuteSqlRaw("UPDATE vaults SET updated_at=1 WHERE updated_at=0;");

			// This issues its own raw DELETE, so it needs no SaveChanges.
			DeleteEmptyFolderAccount(db);
		}

		/// <summary>
		/// Holds one upload file found on disk, with the vault and item taken from its folder names
		/// and IsIcon from its name suffix.
		/// </summary>
		sealed class FileUpload {
			public string FileName { get; }
			public string VaultUuid { get; }
			public string ItemUuid { get; }
			public bool IsIcon { get; }

			public FileUpload(string fileName, string vaultUuid, string itemUuid, bool isIcon) {
				FileName = fileName;
				VaultUuid = vaultUuid;
				ItemUuid = itemUuid;
				IsIcon = isIcon;
			}
		}

		public static void MigrateTo6_8(OperationHistory operationHistory, Db db) {
			// Lowercased because the log line below lowercases the file name before swapping this
			// folder back to the variable, so the replace matches regardless of case.
			var localAppDataFolder = Environment.ExpandEnvironmentVariables("%localappdata%").ToLowerInvariant();
			foreach(var accountRow in db.Accounts.Include(x => x.Vaults).ToList()) {
				MigrateDeviceUuidFromConfigToAccountsTable(db, accountRow);
				foreach(var upload in GetUploadQueue(accountRow.Id)) {
					var vaultRow = accountRow.Vaults.FirstOrDefault(x => x.Uuid == upload.VaultUuid);
					// Uploads whose vault UUID matches none of this account's vaults stay on disk,
					// which then keeps the account's upload directory from being deleted.
					if(vaultRow != null) {
						byte[] content;
						try {
							content = File.ReadAllBytes(upload.FileName);
						} catch(IOException x) {
							operationHistory.AddLine($"Failed to read file {upload.FileName} for migration {x}.");
							continue;
						}
						// The file's last write time becomes UpdatedAt, in Unix seconds.
						var time = new DateTimeOffset(File.GetLastWriteTimeUtc(upload.FileName)).ToUnixTimeSeconds();
						// The vault id is passed as 0; the vault UUID is used only for the match
						// above.
						AddFileUpload(db, accountRow.Id, 0, upload.ItemUuid, upload.IsIcon, time, upload.FileName, content);
						// Saved before each file is deleted, so a file is removed only once its
						// row is stored.
						db.SaveChanges();
						try {
							File.Delete(upload.FileName);
							operationHistory.AddLine($"Migrated upload {upload.FileName.ToLowerInvariant().Replace(localAppDataFolder, "%localappdata%")}");
						} catch(IOException x) {
							operationHistory.AddLine($"Failed to delete upload file {upload.FileName} during migration {x}.");
						}
					}
				}
				DeleteAccountUploadDirectory(operationHistory, accountRow.Id);
			}
			DeleteUploadRootDirectory(operationHistory);
			DeleteCacheDirectory(operationHistory);
			// For example, a FilePath of "data.sqlite" gives "data.cache.sqlite".
			var cacheDbFilename = Path.ChangeExtension(Db.FilePath, ".cache" + Path.GetExtension(Db.FilePath));
			if(File.Exists(cacheDbFilename)) {
				try {
					File.Delete(cacheDbFilename);
				} catch(Exception x) when(x is IOException || x is UnauthorizedAccessException) {
					operationHistory.AddLine($"Failed to delete cache database {cacheDbFilename} {x}.");
				}
			}
		}

		/// <summary>
		/// FileUuid and ContentType each take one of two fixed values, chosen by isIcon.
		/// </summary>
		static void AddFileUpload(Db db, long accountId, long vaultId, string itemUuid, bool isIcon, long updatedAt, string fileName, byte[] content) {
			var fileRow = new FileRow {
				AccountId = accountId,
				VaultId = vaultId,
				ItemUuid = itemUuid,
				FileUuid = isIcon ? "~upload-icon" : "~upload-document",
				UpdatedAt = updatedAt,
				ContentType = isIcon ? "image/x-custom-icon" : "application/octet-stream",
				Content = content,
			};
			db.Files.Add(fileRow);
		}

		static void MigrateDeviceUuidFromConfigToAccountsTable(Db db, AccountRow accountRow) {
			if(accountRow.DeviceUuid == null) {
				var configName = $"DeviceUuid.{accountRow.Server}.{accountRow.UserEmail}";
				var deviceUuidEntry = db.Config.FirstOrDefault(x => x.Name == configName);
				// A missing or blank entry yields a new short UUID; a found entry is removed
				// either way.
				accountRow.DeviceUuid = string.IsNullOrWhiteSpace(deviceUuidEntry?.Value) ? Uuid.CreateShort() : deviceUuidEntry.Value;
				if(deviceUuidEntry != null) {
					db.Config.Remove(deviceUuidEntry);
				}
				db.SaveChanges();
			}
		}
		
		public static void DeleteEmptyFolderAccount(Db db) {
			// Only if no Folder account holds a vault are all Folder accounts deleted.
			if(!db.Accounts.Where(a => a.AccountType == "#Folder").SelectMany(a => a.Vaults, (a, v) => v).Any()) {
				// delete the Folder account
				db.Database.ExecuteSqlRaw($"DELETE FROM accounts WHERE account_type='{"#Folder"}';");
			}
		}

		static string GetUploadPath(long accountId) {
			return Environment.ExpandEnvironmentVariables($@"%localappdata%\1password\data\upload\{accountId}");
		}

		static IEnumerable<FileUpload> GetUploadQueue(long accountId) {
			var path = GetUploadPath(accountId);
			if(!Directory.Exists(path)) {
				yield break;
			}
			var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
			foreach(var file in files) {
				// The path below the data folder reads upload\{account}\{vault}\{item}\{name}~fileupload.
				var tokens = Path.GetRelativePath(Path.GetDirectoryName(Path.GetDirectoryName(path)), file).Split('\\');
				if(tokens?.Length == 5) {
					var name = tokens[4].Split('~');
					// The name needs exactly one "~": "photo~iconupload" is an icon, while
					// "a~b~fileupload" is skipped.
					if(name.Length == 2) {
						var isIcon = string.Equals(name[1], "iconupload", StringComparison.OrdinalIgnoreCase);
						if(isIcon || string.Equals(name[1], "fileupload", StringComparison.OrdinalIgnoreCase)) {
							yield return new FileUpload(file, tokens[2], tokens[3], isIcon);
						}
					}
				}
			}
		}
		
		static void DeleteAccountUploadDirectory(OperationHistory operationHistory, long accountId) {
			DeleteDirectory(operationHistory, GetUploadPath(accountId), true);
		}

		/// <summary>
		/// The root is removed only once no file is left under any account folder.
		/// </summary>
		static void DeleteUploadRootDirectory(OperationHistory operationHistory) {
			DeleteDirectory(operationHistory, Environment.ExpandEnvironmentVariables(@"%localappdata%\1password\data\upload"), true);
		}

		static void DeleteCacheDirectory(OperationHistory operationHistory) {
			// The cache is deleted even when it still holds files.
			DeleteDirectory(operationHistory, Environment.ExpandEnvironmentVariables(@"%localappdata%\1password\data\cache"), false);
		}

		static void DeleteDirectory(OperationHistory operationHistory, string path, bool onlyIfEmpty) {
			var directoryInfo = new DirectoryInfo(path);
			if(directoryInfo.Exists) {
				// Any file at any depth keeps the directory; empty subfolders alone do not.
				if(onlyIfEmpty && directoryInfo.EnumerateFiles("*.*", SearchOption.AllDirectories).Any()) {
					return;
				}
				try {
					directoryInfo.Delete(true);
				} catch(Exception x) when(x is IOException || x is UnauthorizedAccessException) {
					operationHistory.AddLine($"Failed to delete directory {path} {x}.");
				}
			}
		}
	}
}
