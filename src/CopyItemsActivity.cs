/*
 * Copies or moves a set of items into one target vault: each source row is decrypted with its
 * vault's key, encrypted again with the target vault key and added as a new row, and when moving,
 * the original is marked trashed. All rows are read and written in one database context on a
 * background thread and saved once. Ids that cannot be handled are collected and handed back
 * through the selection callback. Afterwards a banner reports the result, the workspace refreshes
 * and the target account syncs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;


namespace TalroNix.OnePassword
{
    internal sealed class CopyItemsActivity
    {
        private readonly List<long> ItemsToCopy;
        private readonly WorkspaceVault ToVault;
        private readonly Action<HashSet<long>> PreserveSelection;
        private readonly bool IsMoving;
        /// <summary>
        /// Counts items that lost attachments or icons because they crossed accounts; written
        /// during the background work and read afterwards.
        /// </summary>
        private int WarnIconOrDocumentMigration;

        public CopyItemsActivity(IEnumerable<long> itemsToCopy, WorkspaceVault toVault, Action<HashSet<long>> preserveSelection, bool isMoving)
        {
            if (itemsToCopy == null) throw new ArgumentNullException(nameof(itemsToCopy));
            ItemsToCopy = itemsToCopy.ToList();
            ToVault = toVault ?? throw new ArgumentNullException(nameof(toVault));
            PreserveSelection = preserveSelection ?? throw new ArgumentNullException(nameof(preserveSelection));
            IsMoving = isMoving;
        }

        public async Task RunAsync()
        {
            // An empty list returns before any database work, banner or sync.
            if (!ItemsToCopy.Any()) return;
            var failedItems = new HashSet<long>();
            var sw = Stopwatch.StartNew();
            var swSave = new Stopwatch();
            var skippedCustomCategories = 0;
            var processedCount = 0;
            await Task.Run(() =>
            {
                using (var db = new Db($"{(IsMoving ? "moving" : "copying")} {ItemsToCopy.Count:n0} items"))
                {
                    var fromItems = db.Items.Where(item => ItemsToCopy.Contains(item.Id)).ToList();
                    foreach (var fromItem in fromItems)
                    {
                        // An item already in the target vault is counted as failed rather than
                        // copied onto itself.
                        if (fromItem.VaultId == ToVault.VaultId)
                        {
                            failedItems.Add(fromItem.Id);
                            continue;
                        }
                        var fromVault = App.Current.Workspace.Accounts.SelectMany(a=>a.Vaults, (a, v) => new {a, v}).Where(a => a.v.VaultId == fromItem.VaultId).Select(a=>a.v).FirstOrDefault();
                        // The source vault must be known to the workspace and allow sending; a
                        // move also needs permission to trash, since && binds tighter than ||.
                        if (fromVault == null || !fromVault.Permissions.CanSendItem || IsMoving && !fromVault.Permissions.CanMoveToTrash)
                        {
                            failedItems.Add(fromItem.Id);
                            continue;
                        }
                        var category = ToVault.WorkspaceAccount.TryGetCategory(fromItem.CategoryUuid);
                        // A category the target account lacks counts as a skipped custom category
                        // and as a failure.
                        if (category == null)
                        {
                            skippedCustomCategories++;
                            failedItems.Add(fromItem.Id);
                        }
                        else
                        {
                            if (!AddItemCopy(db, fromItem, fromVault)) failedItems.Add(fromItem.Id);
                            else processedCount++;
                        }
                    }
                    try
                    {
                        swSave.Start();
                        // One save covers every new row and every trashed original, timed
                        // separately for the log.
                        db.SaveChanges(false);
                    }
                    finally
                    {
                        swSave.Stop();
                    }
                }
            });
            var hasLosses = (WarnIconOrDocumentMigration != 0 || skippedCustomCategories != 0);
            // The banner is shown on the UI thread and removed later without holding up the rest.
            The.AppHost.RunOnUIThread(async () =>
            {
                var message = IsMoving
                    ? $"Moved {processedCount:n0} items to {ToVault.TitleWithAccount}"
                    : $"Copied {processedCount:n0} items to {ToVault.TitleWithAccount}";
                if (hasLosses)
                {
                    message += "\nNote: custom icons, attachments, and custom template items were skipped.";
                }
                var bannerId = The.Banners.Post(message, hasLosses ? BannerStyle.Warning : BannerStyle.Information, 0, async () =>
                {
                    The.AppHost.OpenMaxi(new MaxiContext(selectVaultId: ToVault.VaultId));
                    await Task.Yield();
                });
                if (!hasLosses)
                {
                    // Banners without losses disappear after five seconds by posting null content
                    // for their id; warning banners stay.
                    await Task.Delay(5000);
                    The.Banners.Post(null, BannerStyle.Information, bannerId);
                }
            });
            if (WarnIconOrDocumentMigration != 0)
            {
                The.Console.Warning($"{WarnIconOrDocumentMigration:n0} documents and/or icons can't be moved between different accounts.");
            }
            if (skippedCustomCategories != 0)
            {
                The.Console.Warning($"Skipped copying {skippedCustomCategories:n0} items with unsupported custom categories in target account.");
            }
            {
                // Derived from the request size: e.g. 10 requested with 3 failures logs 7.
                var copied = ItemsToCopy.Count - failedItems.Count;
                The.Console.Info($"{(IsMoving ? "Moved" : "Copied")} {copied} items to V{ToVault.VaultId}, failed {failedItems.Count} items in {sw.ElapsedMilliseconds:n0} ms (db {swSave.ElapsedMilliseconds:n0} ms).");
                if (failedItems.Any())
                {
                    // Failed ids are selected again only while the app is unlocked.
                    if (!The.AppLock.IsLocked)
                    {
                        PreserveSelection(failedItems);
                    }
                }
                App.Current.Workspace.ScheduleRefreshFromDatabase($"finished {(IsMoving ? "moving" : "copying")} items");
                ToVault.WorkspaceAccount.StartSync();
            }
        }

        // Returns false if failed.
        private bool AddItemCopy(Db db, ItemRow itemRow, WorkspaceVault fromVault)
        {
            // Decryption uses the source vault's key; a failure is logged and the item counted as
            // failed.
            var decrypted = fromVault.ScreenVault.DecryptItemRow(itemRow);
            if (!decrypted.IsSuccessfull)
            {
                The.Console.Error($"Failed to decrypt I{itemRow.Id}.");
                return false;
            }
            var sameAccount = fromVault.WorkspaceAccount == ToVault.WorkspaceAccount;
            if (!sameAccount)
            {
                // Attachments and icons are dropped across accounts; Remove reports whether the
                // property existed, so each item adds at most one to the warning count.
                var warn = decrypted.DetailsJson.Remove("documentAttributes");
                if (decrypted.OverviewJson.Remove("icons")) warn = true;
                if (warn)
                {
                    WarnIconOrDocumentMigration++;
                }
            }
            // The copy gets a new short uuid, version 0 and one local edit, and keeps the original
            // timestamps and category; both JSON parts are encrypted with the target vault key and
            // stored as compact UTF-8 JSON.
            var newItem = new ItemRow
            {
                CategoryUuid = itemRow.CategoryUuid,
                ChangerUuid = null,
                CreatedAt = itemRow.CreatedAt,
                Details = ((JToken) ToVault.VaultKey.Encrypt(decrypted.DetailsJson)).ToString(Newtonsoft.Json.Formatting.None).ToBytesFromUtf8(),
                Overview = ((JToken) ToVault.VaultKey.Encrypt(decrypted.OverviewJson)).ToString(Newtonsoft.Json.Formatting.None).ToBytesFromUtf8(),
                LocalEditCount = 1,
                RejectedBuildVersion = null,
                RejectionReason = null,
                UpdatedAt = itemRow.UpdatedAt,
                Uuid = Uuid.CreateShort(),
                VaultId = ToVault.VaultId,
                Version = 0,
            };
            db.Items.Add(newItem);
            if (IsMoving)
            {
                // The original was loaded from the same db, so marking it trashed and raising its
                // edit count is saved along with the new row.
                itemRow.LocalEditCount++;
                itemRow.RejectedBuildVersion = null;
                itemRow.RejectionReason = null;
                itemRow.Trashed = 1;
            }
            return true;
        }
    }
}
