/*
 * Imports items from an Agile Keychain folder into a vault. ImportAsync decrypts the key list in
 * data\default\encryptionKeys.js with the password. Only if at least one key works does it feed
 * item rows from the top-level .1password files in data\default to InsertItems, inside a new
 * LocalContext, then save, reset the item manager and queue an account sync. PullAkcItems reads
 * every file before building any item, so that folder records become tags. Each item's encrypted
 * part is decrypted with its AKC key and re-encrypted with the vault key. Vault, Imported and
 * LocalContext are shared state set by ImportAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>Imports items from a legacy Agile Keychain (AKC) vault, which should have the extension .1password.</summary>
	public sealed class AkcVaultImport : FolderVaultImport
	{
		private static ILogger Logger = The.LoggerFactory.CreateLogger<AkcVaultImport>();

		public async Task ImportAsync(string vaultPath, string password, VaultData toVault)
		{
			Vault = toVault;
			// Imported is reset on each call, so it counts only this run.
			Imported = 0;

			var directory = new DirectoryInfo(vaultPath);
			var keys = await LoadKeysAsync(vaultPath, password);
			// With no usable key, for example a wrong password, nothing is imported and no context
			// is opened; only the log warnings show why.
			if (keys.Count > 0)
			{
				using (LocalContext = new LocalContext())
				{
					long now = DateTimeOffset.Now.ToUnixTimeSeconds();

					// PullAkcItems is an iterator, so its body runs only while InsertItems
					// enumerates it, which happens inside this using block while LocalContext is
					// still set.
					InsertItems(PullAkcItems(keys, directory.EnumerateFiles("data\\default\\*.1password", SearchOption.TopDirectoryOnly)));

					LocalContext.SaveChanges(false);
					The.ItemManager.Reset();
					Vault.Account.QueueSync();
				}
			}
		}

		private async Task<Dictionary<string, AkcKey>> LoadKeysAsync(string vaultPath, string password)
		{
			var keys = new Dictionary<string, AkcKey>();

			// The file is read on the thread pool, and an IOException is logged and turns into a
			// null parse result.
			var json = await Task.Run(() =>
			{
				try
				{
					return Json.TryParse(File.ReadAllBytes(Path.Combine(vaultPath, "data\\default\\encryptionKeys.js")));
				}
				catch (IOException ex)
				{
					Logger.LogError(ex, "Error reading encryptionKeys.js");
					return null;
				}
			});

			foreach (JObject keyJson in Json.GetArray<JObject>(json, "list"))
			{
				string data = Json.GetString(keyJson, "data", null);
				string validation = Json.GetString(keyJson, "validation", null);
				// A key without an iterations value is tried with 10000.
				uint iterations = (uint?) keyJson["iterations"] ?? 10000;
				string securityLevel = Json.GetString(keyJson, "level", null);
				string id = (string) keyJson["identifier"];

				AkcKey key = AkcKey.TryCreate(data, validation, password, iterations);
				if (key == null)
				{
					Logger.LogWarning("Failed to decrypt AKC key {id}, trying with 1000 iterations.", id);
					// A key that fails with its own count is retried once with 1000 iterations
					// before it is skipped.
					key = AkcKey.TryCreate(data, validation, password, 1000);
					if (key == null)
					{
						Logger.LogWarning("Invalid AKC key {id}.", id);
						continue;
					}
				}
				// Each key is stored under its identifier and also under its level, so an item can
				// name it either way. A later key with the same identifier or level replaces the
				// earlier one.
				keys[id] = key;
				if (securityLevel != null)
				{
					keys[securityLevel] = key;
				}
			}

			Logger.LogInformation("{keysCount} AKC keys.", keys.Count);
			return keys;
		}

		private IEnumerable<ItemRow> PullAkcItems(Dictionary<string, AkcKey> keys, IEnumerable<FileInfo> files)
		{
			Dictionary<string, Category> categories = Vault.Account.LoadCategories(LocalContext);
			var folders = new Dictionary<string, Folder>();
			SymmetricKey vaultKey = Vault.VaultKey;
			// One tag string is built per run, so every item imported together carries the same
			// import tag.
			string importedTag = $"imported {DateTimeOffset.Now.ToString("g")}";
			var items = new List<(JObject json, string typeName)>();

			foreach (FileInfo file in files)
			{
				if (".1password".Equals(file.Extension, StringComparison.OrdinalIgnoreCase))
				{
					JObject json = Json.TryParse(File.ReadAllBytes(file.FullName));
					if (json != null)
					{
						string typeName = Json.GetString(json, "typeName", null);
						// Folder records are not imported as items; they only feed the
						// folder-to-tag map.
						if (typeName == "system.folder.Regular")
						{
							if (Json.GetString(json, "uuid", null) is string folderUuid)
							{
								folders[folderUuid] = new Folder {Uuid = folderUuid, ParentUuid = Json.GetString(json, "folderUuid", null), Title = Json.GetString(json, "title", null)};
							}
						}
						else
						{
							items.Add((json, typeName));
						}
					}
				}
			}

			// The map is built only after all files are read, so an item read before its folder
			// still gets that folder's tag.
			var tagFromFolder = ComputeTagsFromFolders(folders);

			foreach ((JObject json, string typeName) in items)
			{
				string categoryUuid = AkcItemJson.GetCategoryUuidFromTypeName(typeName);
				// A type name with no category maps to "", so items of unknown type are skipped,
				// as are items whose key or decrypted JSON is missing.
				if (categories.TryGetValue(categoryUuid ?? "", out Category category))
				{
					// keyID is preferred; securityLevel is the fallback, matching the two ways
					// keys were stored in LoadKeysAsync.
					string keyId = Json.GetString(json, "keyID", null) ?? Json.GetString(json, "securityLevel", null);
					if (keyId != null)
					{
						if (keys.TryGetValue(keyId, out AkcKey key))
						{
							JObject akcDetails = Json.TryParse(key.DecryptToString(Json.GetString(json, "encrypted", null)));
							if (akcDetails != null)
							{
								ItemRow item = CreateItemRowFromAkc(vaultKey, category, json, akcDetails, importedTag, tagFromFolder);
								if (item != null)
								{
									yield return item;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a new item row with a fresh short uuid. The overview and details JSON are each
		/// encrypted with the vault key and stored as UTF-8 bytes of the JWE string. createdAt and
		/// updatedAt fall back to the current time. faveIndex comes from the top level, then from
		/// openContents, then 0. LocalEditCount 1 marks the row as a local change.
		/// </summary>
		private static ItemRow CreateItemRowFromAkc(SymmetricKey vaultKey, Category category, JObject akcJson, JObject akcDetails, string importedTag, Dictionary<string, string> tagFromFolder)
		{
			// An item without a folder, or with an unknown folder, gets a null tag, which the
			// callback below leaves out.
			tagFromFolder.TryGetValue(Json.GetString(akcJson, "folderUuid", null) ?? "", out string folderTag);
			JObject openContents = akcJson["openContents"] as JObject;

			JObject overview = Import1Pif.CreateOverview(akcJson, openContents, null, akcDetails, tags =>
			{
				tags.Add(importedTag);
				if (!string.IsNullOrWhiteSpace(folderTag))
				{
					tags.Add(folderTag);
				}
			});
			JObject details = Import1Pif.CreateDetails(category, akcDetails, null);

			// The additional info is rebuilt from the new details; when there is none, any ainfo
			// copied into the overview is removed.
			if (Import1Pif.GetAdditionalInfoFromDetails(category.Uuid, category, details) is string ainfo)
				overview["ainfo"] = ainfo;
			else overview.Remove("ainfo");

			var item = new ItemRow
			{
				Uuid = Uuid.CreateShort(),
				CategoryUuid = category.Uuid,
				CreatedAt = Json.GetLong(akcJson, "createdAt") ?? DateTimeOffset.Now.ToUnixTimeSeconds(),
				UpdatedAt = Json.GetLong(akcJson, "updatedAt") ?? DateTimeOffset.Now.ToUnixTimeSeconds(),
				FaveIndex = Import1Pif.CorrectFavoriteIndex(Json.GetLong(akcJson, "faveIndex") ?? Json.GetLong(openContents, "faveIndex") ?? 0),
				Trashed = Json.GetBool(akcJson, "trashed") == true ? 1 : 0,
				Overview = new Jwe(vaultKey.Encrypt(overview.ToString(Formatting.None))).ToString().ToBytesFromUtf8(),
				Details = new Jwe(vaultKey.Encrypt(details.ToString(Formatting.None))).ToString().ToBytesFromUtf8(),
				LocalEditCount = 1
			};
			return item;
		}
	}
}
