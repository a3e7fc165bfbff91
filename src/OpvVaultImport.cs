/*
 * Imports an OPVault folder into a workspace vault. ImportAsync reads profile.js to unlock the
 * master and overview keys and turns the vault's folders into tags. It then passes the items from
 * the band files to the database import. PullOpvItems is an iterator, so no band entry is read or
 * decrypted until that sequence is enumerated. Each entry is decrypted in stages, and a failure at
 * any stage skips the item without an error. CreateItemRowFromOpv yields rows built from the
 * item's attachments before the item's own row and encrypts the overview and details again with
 * the destination vault's key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class OpvVaultImport : FolderVaultImport
	{
		public async Task ImportAsync(string vaultPath, string password, WorkspaceVault toVault)
		{
			// With no account the method does nothing. Account, Vault and Imported are inherited
			// state that PullOpvItems reads, so they must be set before items are pulled.
			Account = toVault.WorkspaceAccount;
			if (Account != null)
			{
				Vault = toVault;
				Imported = 0;

				var vaultFolder = new DirectoryInfo(vaultPath);
				// A malformed profile or a wrong password gives null keys, and the import then
				// ends quietly.
				var (masterKey, overviewKey) = await LoadKeysAsync(vaultPath, password);
				if (masterKey != null && overviewKey != null)
				{
					var folders = OpvFolder.ReadFolders(vaultPath, overviewKey);
					var tagFromFolder = ComputeTagsFromFolders(folders);
					var newItems = PullOpvItems(masterKey, overviewKey,
						vaultFolder.EnumerateFiles(@"default\*.attachment", SearchOption.TopDirectoryOnly),
						vaultFolder.EnumerateFiles(@"default\band_?.js", SearchOption.TopDirectoryOnly),
						tagFromFolder);

					// Imported is read before the await, and the returned count is added to it
					// afterwards.
					var imported = Imported;
					var increase = await The.Database.ImportItemsAsync("importing OPV vault", Vault.VaultId, newItems);
					Imported = imported + increase;
					// The refresh and sync run on a thread-pool task that is never awaited, so
					// ImportAsync can return before they finish.
					var afterImport = Task.Run(() =>
					{
						App.Current.Workspace.ScheduleRefreshFromDatabase("imported OPV");
						Account.StartSync();
					});
				}
			}
		}
		/// <summary>
		/// Derives a key from the password and from the salt and iteration count in profile.js,
		/// then uses it to decrypt the stored master and overview keys. A missing or empty field,
		/// or a failed decryption, returns a pair of nulls, so callers only need to test for null.
		/// </summary>
		public static async Task<(OpvKey MasterKey, OpvKey OverviewKey)> LoadKeysAsync(string vaultPath, string password)
		{
			var json = await Task.Run(() =>
			{
				try
				{
					return Json.TryParseFromJavaScript(File.ReadAllBytes(Path.Combine(vaultPath, @"default\profile.js")));
				}
				catch (IOException ex)
				{
					The.Console.Error($"Error reading profile.js\n{ex}");
					return null;
				}
			});

			var salt = json.GetString("salt").ToBytesFromBase64();
			if (salt == null || salt.Length == 0)
			{
				return (null, null);
			}

			// A missing iterations value becomes 0 and is rejected below.
			var iterations = (uint)(json.GetLong("iterations") ?? 0);
			if (iterations is 0)
			{
				return (null, null);
			}

			var encryptedMasterKey = json.GetString("masterKey").ToBytesFromBase64();
			if (encryptedMasterKey == null || encryptedMasterKey.Length == 0)
			{
				return (null, null);
			}

			var encryptedOverviewKey = json.GetString("overviewKey").ToBytesFromBase64();
			if (encryptedOverviewKey == null || encryptedOverviewKey.Length == 0)
			{
				return (null, null);
			}

			var derived = OpvKey.CreateFromMasterPassword(password, salt, iterations);
			var masterKey = derived.GetMasterKey(encryptedMasterKey);
			if (masterKey != null)
			{
				var overviewKey = derived.GetOverviewKey(encryptedOverviewKey);
				if (overviewKey != null)
				{
					return (masterKey, overviewKey);
				}
			}

			return (null, null);
		}
		public static IEnumerable<ItemRow> CreateItemRowFromOpv(WorkspaceVault vault, WorkspaceCategory category,
			JObject opvJson, JObject opvOverview, JObject opvDetails, string importedTag, Dictionary<string, string> tagFromFolder,
			IEnumerable<LocalAttachment> attachments, OpvKey itemKey, OpvKey overviewKey)
		{
			// An item without a folder looks up the empty key. When nothing matches, folderTag
			// stays null and the whitespace check below drops it.
			tagFromFolder.TryGetValue(opvJson.GetString("folder") ?? "", out var folderTag);

			var overview = Import1Pif.CreateOverview(null, null, opvOverview, null, tags =>
			{
				tags.Add(importedTag);
				if (!string.IsNullOrWhiteSpace(folderTag))
				{
					tags.Add(folderTag);
				}
			});

			var details = Import1Pif.CreateDetails(category, null, opvDetails);
			// Candidate decryptors for attachment data, in this order: the item key, the overview
			// key, then each backup key from the details that parses.
			var attachmentKeys = new List<Func<byte[], byte[]>>
			{
				bytes => itemKey.GetOpdata01(bytes),
				bytes => overviewKey.GetOpdata01(bytes),
			};

			foreach (var backupKeyJson in opvDetails.GetArray<JToken>("backupKeys"))
			{
				var backupKey = OpvKey.CreateFromBytes($"{backupKeyJson}".ToBytesFromBase64());
				if (backupKey != null)
				{
					attachmentKeys.Add(bytes => backupKey.GetOpdata01(bytes));
				}
			}

			// A new short uuid replaces the source uuid. It is passed to the document rows and the
			// icon import so that they refer to this item.
			var itemUuid = Uuid.CreateShort();
			foreach (var documentItemRow in CreateDocumentsFromAttachments(vault, attachments, attachmentKeys, details,
				overview, importedTag, itemUuid, overview.GetString("title")))
			{
				yield return documentItemRow;
			}

			var customIconBytes = opvOverview.GetString("icon").ToBytesFromBase64();
			ImportCustomIcon(vault, category, itemUuid, customIconBytes, overview);
			// Missing timestamps default to the current Unix time in seconds. Trashed is 1 only
			// when the flag is exactly true.
			yield return new ItemRow
			{
				Uuid = itemUuid,
				CategoryUuid = opvJson.GetString("category"),
				CreatedAt = opvJson.GetLong("created") ?? DateTimeOffset.Now.ToUnixTimeSeconds(),
				UpdatedAt = opvJson.GetLong("updated") ?? DateTimeOffset.Now.ToUnixTimeSeconds(),
				FaveIndex = Import1Pif.CorrectFavoriteIndex(opvJson.GetLong("fave") ?? 0),
				Trashed = opvJson.GetBool("trashed") == true ? 1 : 0,
				Overview = new Jwe(vault.VaultKey.Encrypt(overview.ToString(Formatting.None))).ToJweBytes(),
				Details = new Jwe(vault.VaultKey.Encrypt(details.ToString(Formatting.None))).ToJweBytes(),
				LocalEditCount = 1,
			};
		}
		private IEnumerable<ItemRow> PullOpvItems(OpvKey masterKey, OpvKey overviewKey,
			IEnumerable<FileInfo> attachmentFiles, IEnumerable<FileInfo> files,
			Dictionary<string, string> tagFromFolder)
		{
			// Every item from one import shares this tag. Format "g" follows the current culture.
			var importedTag = $"imported {DateTimeOffset.Now:g}";
			var attachments = new List<LocalAttachment>();
			// All attachments are read into memory before any item, because each item filters the
			// whole list by its source uuid. A failed read flushes its history to the console.
			foreach (var filePath in attachmentFiles)
			{
				var attachmentOperationHistory = new OperationHistory("reading attachment");
				var attachment = OpvFolder.TryReadOpvAttachment(attachmentOperationHistory, filePath.FullName);
				if (attachment != null)
				{
					attachments.Add(attachment);
				}
				else
				{
					attachmentOperationHistory.Flush();
				}
			}

			foreach (var file in files)
			{
				var fileJson = Json.TryParseFromJavaScript(File.ReadAllBytes(file.FullName));
				if (fileJson != null)
				{
					// A band file parses to an object keyed by entry. Only properties whose values
					// are objects are treated as items.
					foreach (var json in fileJson
						.OfType<JProperty>()
						.Select(property => new { property, json = property.Value as JObject })
						.Where(a => a.json != null)
						.Select(a => a.json))
					{
						var itemUuid = json.GetString("uuid");
						var categoryUuid = json.GetString("category");
						// Items whose category the account does not know are skipped.
						var category = Account.TryGetCategory(categoryUuid);
						if (category != null)
						{
							// The overview needs only the overview key. The details need a
							// per-item key, which is first decrypted with the master key from
							// field "k".
							var opvOverview = overviewKey.GetJsonFromOpdata01(json.GetString("o").ToBytesFromBase64());
							if (opvOverview != null)
							{
								var itemKey = masterKey.GetItemKey(json.GetString("k").ToBytesFromBase64());
								if (itemKey != null)
								{
									var opvDetails = itemKey.GetJsonFromOpdata01(json.GetString("d").ToBytesFromBase64());
									if (opvDetails != null)
									{
										foreach (var itemRow in CreateItemRowFromOpv(Vault, category, json, opvOverview, opvDetails,
											importedTag, tagFromFolder,
											attachments.Where(x => x.ItemUuid == itemUuid), itemKey, overviewKey))
										{
											yield return itemRow;
										}
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
