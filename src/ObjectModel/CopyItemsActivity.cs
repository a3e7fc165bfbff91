/*
 * Copies selected items into a target vault inside one background database unit of work.
 * Categories, a vault snapshot and all requested item rows are loaded first. Each row is then
 * checked, decrypted with its source vault, re-encrypted with the target vault key and added as a
 * new row. All new rows are saved with a single SaveChanges call. Afterwards the outcome is
 * logged. Unless the app is locked, failed ids are kept selected or, if nothing failed, the view
 * moves to the target vault, and the target account's sync is queued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class CopyItemsActivity : IAct
    {
        public CopyItemsActivity(IEnumerable<long> itemsToCopy,
            VaultData vault,
            Action<HashSet<long>> preserveSelection)
        {
            // The ids are materialized once, so the query's Contains and the later Count see the
            // same list.
            ItemsToCopy = itemsToCopy?.ToList() ?? throw new ArgumentNullException(nameof(itemsToCopy));
            Vault = vault ?? throw new ArgumentNullException(nameof(vault));
            PreserveSelection = preserveSelection ?? throw new ArgumentNullException(nameof(preserveSelection));
        }

        public async Task RunAsync()
        {
            // With nothing to copy, there is no logging, navigation or sync.
            if (!ItemsToCopy.Any()) {
                return;
            }

            // Filled inside the background lambda and read only after the await.
            var failedItems = new HashSet<long>();
            var sw = Stopwatch.StartNew();
            var swSave = new Stopwatch();
            await Task.Run(() => {
                using (var db = new LocalContext()) {
                    var categories = Vault.Account.LoadCategories(db);
                    var vaultDataSnapshot = The.VaultManager.GetVaultDataSnapshot();

                    var sw2 = Stopwatch.StartNew();
                    // preload
                    var itemRows = db.Items
                        .Where(item => ItemsToCopy.Contains(item.Id))
                        .ToList();

                    Logger.LogInformation("preload {ms}", sw2.Elapsed);

                    foreach (var fromItem in itemRows) {
                        // An item that is already in the target vault counts as failed.
                        if (fromItem.VaultId == Vault.Id) {
                            failedItems.Add(fromItem.Id);
                            continue;
                        }

                        var fromVault = vaultDataSnapshot.FirstOrDefault(x => x.Id == fromItem.VaultId);
                        // A missing source vault, or one that cannot send items, also counts as
                        // failed.
                        if (fromVault?.Permissions.CanSendItem != true) {
                            failedItems.Add(fromItem.Id);
                            continue;
                        }

                        Category category;
                        // A category that is not found leaves category null, and that null is
                        // passed on to CreateDetails.
                        categories.TryGetValue(fromItem.CategoryUuid, out category);

                        if (!AddItemCopy(db, fromItem, fromVault, Vault, category))
                            failedItems.Add(fromItem.Id);
                    }

                    swSave.Start();
                    try
                    {
                        // All added rows are written in one save, and only this save is timed by
                        // swSave.
                        db.SaveChanges(acceptAllChangesOnSuccess: false);
                    }
                    finally
                    {
                        swSave.Stop();
                    }
                }
            });

            // Counted in AddItemCopy for cross-account copies.
            if (WarnIconOrDocumentMigration > 0)
            {
                Logger.LogWarning("{count} documents and/or icons can't be moved between different accounts!", WarnIconOrDocumentMigration);
            }

            // The copied count is the requested count minus failures, e.g. 10 requested and 2
            // failed logs 8 copied.
            Logger.LogInformation("Copied {copied} items to V{vaultId}, failed {failed} items in {ms:n0} ms (db {msDb:n0} ms).",
                ItemsToCopy.Count - failedItems.Count,
                Vault.Id,
                failedItems.Count,
                sw.ElapsedMilliseconds,
                swSave.ElapsedMilliseconds);

            // When locked, the selection, navigation and QueueSync steps are all skipped.
            if (The.AppLock.IsLocked)
            {
                // we're closing now...
                return;
            }

            if (failedItems.Any()) {
                PreserveSelection(failedItems);
            }
            else {
                await The.Router.SetDestinationAsync($"op://show?vault={Vault.Id}");
            }

            Vault.Account.QueueSync();
        }

        private bool AddItemCopy(LocalContext db, ItemRow itemRow, VaultData fromVault, VaultData toVault, Category category)
        {
            // The result is used directly. A failed decryption only logs an error and makes this
            // item count as failed.
            var decoded = fromVault.DecryptItemRowAsync(itemRow);
            if (!decoded.IsSuccessfull) {
                Logger.LogError("Failed to decrypt I{originalItemId}!", itemRow.Id);
                return false;
            }

            var isSameAccount = fromVault.Account == toVault.Account;
            if (!isSameAccount)
            {
                // Across accounts, removing documentAttributes (or icons, if that key is absent)
                // from the details raises the warning counter at most once per item.
                if (decoded.Details.Remove("documentAttributes") || decoded.Details.Remove("icons"))
                    WarnIconOrDocumentMigration++;
            }

            var details = Import1Pif.CreateDetails(category, null, decoded.Details);
            var overview = Import1Pif.CreateOverview(null, null, decoded.Overview.Json, null, tags => { });

            // The new row keeps the category and timestamps, gets a fresh short uuid, Version 0
            // and LocalEditCount 1, and clears the changer and rejection fields. Details and
            // overview are encrypted with the target key and stored as compact UTF-8 JSON.
            var newRow = new ItemRow {
                CategoryUuid = itemRow.CategoryUuid,
                ChangerUuid = null,
                CreatedAt = itemRow.CreatedAt,
                Details = toVault.VaultKey.Encrypt(details).ToString(Newtonsoft.Json.Formatting.None).ToBytesFromUtf8(),
                Overview = toVault.VaultKey.Encrypt(overview).ToString(Newtonsoft.Json.Formatting.None).ToBytesFromUtf8(),
                LocalEditCount = 1,
                RejectedBuildVersion = null,
                RejectionReason = null,
                UpdatedAt = itemRow.UpdatedAt,
                Uuid = Uuid.CreateShort(),
                VaultId = toVault.Id,
                Version = 0
            };

            db.Items.Add(newRow);
            return true;
        }

        private readonly List<long> ItemsToCopy;
        private readonly VaultData Vault;
        private readonly Action<HashSet<long>> PreserveSelection;
        /// <summary>
        /// Only AddItemCopy increments it, within the single RunAsync background task.
        /// </summary>
        int WarnIconOrDocumentMigration;

        private static readonly ILogger Logger=The.LoggerFactory.CreateLogger<CopyItemsActivity>();
        /// <summary>
        /// The random short uuid gives each activity instance its own tag.
        /// </summary>
        public string Tag { get; } = $"Copy {Uuid.CreateShort()}";
    }
}
