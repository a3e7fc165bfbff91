/*
 * Imports a folder-based vault. LoadKeysAsync reads encryptionKeys.js and unlocks each listed key
 * with the password. PullAkcItems then reads the attachments and every .1password record under
 * data\default, separating folder records from items. Each item's category comes from
 * CodeToNameMapping, and its encrypted payload is decrypted with the key named by keyID or
 * securityLevel. CreateItemRowFromAkc turns each item into document rows plus one item row,
 * encrypted with the target vault key. Because PullAkcItems is an iterator, all this reading and
 * decryption happens only while the database import enumerates it, after ImportAsync has set the
 * shared Account, Vault and Imported state.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    #region AkcVaultImport

    sealed class AkcVaultImport : FolderVaultImport
    {
        /// <summary>
        /// Maps lower-case type names to category codes. Several type names share one code, and
        /// lookup takes the first match, so a repeated type name would only ever resolve to its
        /// first entry.
        /// </summary>
        static readonly Tuple<string, string>[] CodeToNameMapping = new[]
        {
            new Tuple<string, string>("001", "logins"),
            new Tuple<string, string>("001", "webforms.webform"),
            new Tuple<string, string>("001", "wallet.onlineservices.amazons3"),
            new Tuple<string, string>("001", "wallet.onlineservices.itunes"),
            new Tuple<string, string>("001", "wallet.onlineservices.dotmac"),
            new Tuple<string, string>("001", "wallet.onlineservices.genericaccount"),
            new Tuple<string, string>("001", "wallet.onlineservices.email"),
            new Tuple<string, string>("001", "wallet.onlineservices.ftp"),
            new Tuple<string, string>("001", "wallet.onlineservices.instantmessenger"),
            new Tuple<string, string>("001", "wallet.onlineservices.isp"),
            new Tuple<string, string>("001", "wallet.computer.webserver"),

            new Tuple<string, string>("002", "wallet.financial.creditcard"),

            new Tuple<string, string>("003", "securenotes.securenote"),

            new Tuple<string, string>("004", "identities.identity"),

            new Tuple<string, string>("005", "passwords.password"),

            new Tuple<string, string>("100", "wallet.computer.license"),

            new Tuple<string, string>("101", "wallet.financial.bankaccountus"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountau"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountca"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountch"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountde"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountuk"),

            new Tuple<string, string>("102", "wallet.computer.database"),
            new Tuple<string, string>("102", "wallet.computer.mysqlconnection"),

            new Tuple<string, string>("103", "wallet.government.driverslicense"),

            new Tuple<string, string>("104", "wallet.government.huntinglicense"),

            new Tuple<string, string>("105", "wallet.membership.membership"),

            new Tuple<string, string>("106", "wallet.government.passport"),

            new Tuple<string, string>("107", "wallet.membership.rewardprogram"),

            new Tuple<string, string>("108", "wallet.government.ssnus"),

            new Tuple<string, string>("109", "wallet.computer.router"),

            new Tuple<string, string>("110", "wallet.computer.unixserver"),

            new Tuple<string, string>("111", "wallet.onlineservices.email.v2")
        };

        /// <summary>
        /// Returns without importing when the target vault has no workspace account, and stores
        /// nothing when no key could be unlocked.
        /// </summary>
        public async Task ImportAsync(string vaultPath, string password, WorkspaceVault toVault)
        {
            Account = toVault.WorkspaceAccount;
            if (this.Account == null) return;
            this.Vault = toVault;
            this.Imported = 0;
            var vaultDir = new DirectoryInfo(vaultPath);
            var keys = await LoadKeysAsync(vaultPath, password);
            if (keys.Count > 0)
            {
                var items = PullAkcItems(keys, vaultDir.EnumerateFiles(@"data\default\*.1password", SearchOption.TopDirectoryOnly), new DirectoryInfo(Path.Combine(vaultDir.FullName, @"a\default\files")));
                var count = this.Imported;
                // Imported is read before the await, and the count returned by the database is
                // added to it. ImportItemsAsync enumerates items, so the files are read and
                // decrypted during this call.
                this.Imported = count + await The.Database.ImportItemsAsync("importing AKC vault", this.Vault.VaultId, items);
                // The refresh and sync run on the thread pool and are not awaited, so ImportAsync
                // completes as soon as the rows are stored.
                _ = Task.Run(() =>
                {
                    App.Current.Workspace.ScheduleRefreshFromDatabase("imported OPV");
                    this.Account.StartSync();
                });
            }
        }

        /// <summary>
        /// Matches case-insensitively by lower-casing the input. For example,
        /// "wallet.financial.BankAccountUS" becomes "wallet.financial.bankaccountus" and yields
        /// "101". A null or unlisted type name yields null.
        /// </summary>
        public static string GetCategoryUuidFromTypeName(string typeName)
        {
            typeName = typeName?.ToLowerInvariant();
            return CodeToNameMapping.FirstOrDefault(x => x.Item2 == typeName)?.Item1;
        }

        /// <summary>
        /// Each unlocked key is stored under its identifier and, when present, also under its
        /// level, so items can find it by keyID or securityLevel. A later key with the same
        /// identifier or level replaces the earlier entry.
        /// </summary>
        async Task<Dictionary<string, AkcKey>> LoadKeysAsync(string vaultPath, string password)
        {
            var keys = new Dictionary<string, AkcKey>();
            var json = await Task.Run(() =>
            {
                try
                {
                    // The file is read on the thread pool. Only IOException is caught and turned
                    // into null JSON, so other failures propagate to ImportAsync.
                    return Json.TryParse(File.ReadAllBytes(Path.Combine(vaultPath, @"data\default\encryptionKeys.js")));
                }
                catch (IOException ex)
                {
                    The.Console.Error($"Error reading encryptionKeys.js\n{ex}");
                    return null;
                }
            });

            foreach (JObject keyJson in Json.GetArray<JObject>(json, "list"))
            {
                var data = Json.GetString(keyJson, "data");
                var validation = Json.GetString(keyJson, "validation");
                // A missing iterations value defaults to 10000. A key that fails with its count is
                // retried once with 1000 before it is skipped with a warning.
                var iterations = (uint?)keyJson["iterations"] ?? 10000U;
                var securityLevel = Json.GetString(keyJson, "level");
                var id = (string)keyJson["identifier"];
                var key = AkcKey.TryCreate(data, validation, password, iterations);
                if (key == null)
                {
                    The.Console.Warning($"Failed to decrypt AKC key {id}, trying with 1000 iterations.");
                    key = AkcKey.TryCreate(data, validation, password, 1000U);
                    if (key == null)
                    {
                        The.Console.Warning($"Invalid AKC key {id}.");
                        continue;
                    }
                }
                keys[id] = key;
                if (securityLevel != null)
                {
                    keys[securityLevel] = key;
                }
            }

            The.Console.Info($"{keys.Count} AKC keys.");

            return keys;
        }

        /// <summary>
        /// An iterator: nothing here runs until the caller enumerates it. All attachments are read
        /// first, and every record is parsed before any item is emitted, because folder tags must
        /// be known before the first item is built. Each finished row is yielded at once.
        /// </summary>
        IEnumerable<ItemRow> PullAkcItems(Dictionary<string, AkcKey> keys, IEnumerable<FileInfo> files, DirectoryInfo attachmentFolder)
        {
            var folders = new Dictionary<string, Folder>();
            SymmetricKey vaultKey = this.Vault.VaultKey;
            var importedTag = $"imported {DateTimeOffset.Now:g}";
            var attachments = new List<LocalAttachment>();
            if (attachmentFolder.Exists)
            {
                foreach (var itemFolder in attachmentFolder.GetDirectories())
                {
                    // The "*." pattern selects files without an extension, which hold the
                    // attachment contents. Their metadata and icon sit beside them with .def and
                    // .icn appended. The containing folder's name is passed on as the owning
                    // item's uuid.
                    foreach (var dataFileInfo in itemFolder.GetFiles("*."))
                    {
                        var attachmentOperationHistory = new OperationHistory("reading attachment");
                        var attachment = TryReadAkcAttachment(attachmentOperationHistory, itemFolder.Name, dataFileInfo.FullName);
                        if (attachment != null)
                        {
                            attachments.Add(attachment);
                        }
                        else
                        {
                            // Flushing the history reports why this attachment was skipped. A
                            // successful read leaves its history unflushed.
                            attachmentOperationHistory.Flush(true);
                        }
                    }
                }
            }
            var items = new List<(JObject json, string typeName)>();
            foreach (var file in files)
            {
                // Only files whose extension is exactly .1password, ignoring case, are parsed.
                // Files that fail to parse as JSON are skipped without a message.
                if (".1password".Equals(file.Extension, StringComparison.OrdinalIgnoreCase))
                {
                    var json = Json.TryParse(File.ReadAllBytes(file.FullName));
                    if (json != null)
                    {
                        var typeName = Json.GetString(json, "typeName");
                        // Folder records are matched case-sensitively and collected by uuid for
                        // tag computation instead of being imported as items. A folder without a
                        // uuid is dropped.
                        if (typeName == "system.folder.Regular")
                        {
                            string folderUuid;
                            if (null != (folderUuid = Json.GetString(json, "uuid")))
                            {
                                folders[folderUuid] = new Folder
                                {
                                    Uuid = folderUuid,
                                    ParentUuid = Json.GetString(json, "folderUuid"),
                                    Title = Json.GetString(json, "title")
                                };
                            }
                        }
                        else
                        {
                            items.Add((json, typeName));
                        }
                    }
                }
            }

            var tagFromFolder = ComputeTagsFromFolders(folders);
            foreach (var (json, typeName) in items)
            {
                var categoryUuid = GetCategoryUuidFromTypeName(typeName);
                // Items whose type name maps to no code, or whose code has no category in the
                // account, are skipped.
                var category = this.Account.TryGetCategory(categoryUuid);
                if (category != null)
                {
                    // keyID takes precedence over securityLevel. Items with neither, with an
                    // unknown key, or whose encrypted payload does not decrypt to JSON are skipped
                    // silently.
                    var keyId = Json.GetString(json, "keyID") ?? Json.GetString(json, "securityLevel");
                    if (keyId != null && keys.TryGetValue(keyId, out AkcKey akcKey))
                    {
                        JObject akcDetails = Json.TryParse(akcKey.DecryptBase64(Json.GetString(json, "encrypted")));
                        if (akcDetails != null)
                        {
                            var itemUuid = Json.GetString(json, "uuid");
                            // Attachments are matched by the source record's uuid here, because
                            // CreateItemRowFromAkc gives the item a new uuid.
                            foreach (ItemRow itemRow in CreateItemRowFromAkc(Vault, category, json, akcDetails, importedTag, tagFromFolder, attachments.Where(x => x.ItemUuid == itemUuid), akcKey, keys.Values))
                            {
                                yield return itemRow;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields a document row for each attachment first, then the item row itself. The item gets
        /// a fresh short uuid instead of the uuid from the source record.
        /// </summary>
        static IEnumerable<ItemRow> CreateItemRowFromAkc(WorkspaceVault vault,
                                                         WorkspaceCategory category,
                                                         JObject akcJson,
                                                         JObject akcDetails,
                                                         string importedTag,
                                                         Dictionary<string, string> tagFromFolder,
                                                         IEnumerable<LocalAttachment> attachments,
                                                         AkcKey itemKey,
                                                         IEnumerable<AkcKey> akcKeys)
        {
            // An empty string stands in for a missing folderUuid because a Dictionary lookup
            // throws on a null key. In that case no folder tag is found and none is added.
            tagFromFolder.TryGetValue(Json.GetString(akcJson, "folderUuid") ?? "", out string folderTag);
            var openContents = akcJson["openContents"] as JObject;
            var overviewJson = Import1Pif.CreateOverview(akcJson, openContents, null, akcDetails, (List<string> tags) =>
            {
                tags.Add(importedTag);
                if (!string.IsNullOrWhiteSpace(folderTag)) tags.Add(folderTag);
            });
            var details = Import1Pif.CreateDetails(category, akcDetails, null);
            // Candidate keys for attachment data are listed in this order: the item's own key, any
            // base64 backup keys from the details, then every unlocked vault key. keys.Values can
            // hold the same key twice when it was stored under both identifier and level.
            var attachmentKeys = new List<Func<byte[], byte[]>>
            {
                bytes => itemKey.Decrypt(bytes)
            };
            foreach (var backupKeyJson in Json.GetArray<JToken>(akcDetails, "backupKeys"))
            {
                var backupKeyBytes = backupKeyJson.ToString().ToBytesFromBase64();
                if (backupKeyBytes?.Length > 0)
                {
                    var backupKey = new AkcKey(backupKeyBytes);
                    // backupKey and the foreach variable key are fresh per iteration, so each
                    // lambda keeps its own key.
                    attachmentKeys.Add(bytes => backupKey.Decrypt(bytes));
                }
            }
            foreach (var key in akcKeys)
            {
                attachmentKeys.Add(bytes => key.Decrypt(bytes));
            }

            var itemUuid = Uuid.CreateShort();
            foreach (var documentItemRow in CreateDocumentsFromAttachments(vault, attachments, attachmentKeys, details, overviewJson, importedTag, itemUuid, Json.GetString(overviewJson, "title")))
            {
                yield return documentItemRow;
            }
            var customIconBytes = Json.GetString(akcDetails, "customIcon").TrimU0000End().ToBytesFromBase64();
            // The icon is handled after the document rows are yielded but before the overview is
            // serialized into the item row below.
            ImportCustomIcon(vault, category, itemUuid, customIconBytes, overviewJson);

            // ainfo is set only when a subtitle value exists. Otherwise any ainfo left by
            // CreateOverview is removed.
            var valueForSubtitle = Import1Pif.GetAdditionalInfoFromDetails(category, details);
            if (valueForSubtitle != null)
            {
                overviewJson["ainfo"] = valueForSubtitle;
            }
            else
            {
                overviewJson.Remove("ainfo");
            }
            // Missing timestamps fall back to the current time in Unix seconds. The favourite
            // index comes from the record, then openContents, then 0, and trashed counts only when
            // it is explicitly true. Overview and details are serialized compactly, encrypted with
            // the vault key and stored as JWE JSON bytes.
            yield return new ItemRow
            {
                Uuid = itemUuid,
                CategoryUuid = category.CategoryUuid,
                CreatedAt = Json.GetLong(akcJson, "createdAt") ?? DateTimeOffset.Now.ToUnixTimeSeconds(),
                UpdatedAt = Json.GetLong(akcJson, "updatedAt") ?? DateTimeOffset.Now.ToUnixTimeSeconds(),
                FaveIndex = Import1Pif.CorrectFavoriteIndex(Json.GetLong(akcJson, "faveIndex") ?? Json.GetLong(openContents, "faveIndex") ?? 0),
                Trashed = Json.GetBool(akcJson, "trashed") == true ? 1 : 0,
                Overview = new Jwe(vault.VaultKey.Encrypt(overviewJson.ToString(Newtonsoft.Json.Formatting.None))).ToJweBytes(),
                Details = new Jwe(vault.VaultKey.Encrypt(details.ToString(Newtonsoft.Json.Formatting.None))).ToJweBytes(),
                LocalEditCount = 1
            };
        }

        /// <summary>
        /// Reads one attachment: metadata JSON from the path plus .def, which supplies the key text
        /// and file name; an optional icon from the path plus .icn; and the content bytes as read.
        /// Any failed read, or metadata that does not parse, writes the item and attachment uuids
        /// to the history and returns null.
        /// </summary>
        static LocalAttachment TryReadAkcAttachment(OperationHistory operationHistory, string itemUuid, string filePath)
        {
            var attachmentUuid = Path.GetFileNameWithoutExtension(filePath);
            try
            {
                JObject metadataJson;
                try
                {
                    metadataJson = Json.TryParse(File.ReadAllBytes(filePath + ".def"));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    operationHistory.AddLine($"attachment metadata read failed with: {ex} ");
                    operationHistory.AddLine($"item uuid: {itemUuid}; attachment uuid: {attachmentUuid}");
                    return null;
                }
                if (metadataJson == null)
                {
                    operationHistory.AddLine("attachment metadata is bad :(");
                    operationHistory.AddLine($"item uuid: {itemUuid}; attachment uuid: {attachmentUuid}");
                    return null;
                }
                var base64Key = Json.GetString(metadataJson, "encryptionKey");
                var name = Json.GetString(metadataJson, "filename");
                // Creation and update times are both set to the current UTC time, not taken from
                // the metadata.
                var updatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                byte[] iconBytes;
                try
                {
                    var iconPath = filePath + ".icn";
                    if (File.Exists(iconPath))
                    {
                        iconBytes = File.ReadAllBytes(iconPath);
                    }
                    else
                    {
                        iconBytes = null;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    operationHistory.AddLine($"attachment icon read failed with: {ex} ");
                    operationHistory.AddLine($"item uuid: {itemUuid}; attachment uuid: {attachmentUuid}");
                    return null;
                }
                byte[] contentBytes;
                try
                {
                    contentBytes = File.ReadAllBytes(filePath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    operationHistory.AddLine($"attachment content read failed with: {ex} ");
                    operationHistory.AddLine($"item uuid: {itemUuid}; attachment uuid: {attachmentUuid}");
                    return null;
                }
                return new LocalAttachment(itemUuid, attachmentUuid, updatedAt, updatedAt, null, iconBytes, contentBytes, name, base64Key);
            }
            catch (IOException ex)
            {
                operationHistory.AddLine(ex.ToString());
                operationHistory.AddLine($"item uuid: {itemUuid}; attachment uuid: {attachmentUuid}");
                return null;
            }
        }
    }
    #endregion
}
