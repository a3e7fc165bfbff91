/*
 * Moves items to the trash with a single raw SQL update instead of deleting their rows. The update
 * sets trashed, increments local_edit_count, stamps updated_at in Unix seconds and clears the
 * rejection fields. It then queues a sync for every account that owns an affected item and resets
 * the item manager. Finally it logs the count and, unless the app is locked, navigates to the
 * general show view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroNix.OnePassword.Core.LocalDatabase;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class DeleteItemsActivity : IAct
    {
        public DeleteItemsActivity(IEnumerable<long> idToDelete)
        {
            // The ids are copied so later changes to the caller's sequence do not matter.
            IdToDelete = new List<long>(idToDelete ?? throw new System.ArgumentNullException(nameof(idToDelete)));
        }

        public async Task RunAsync()
        {
            using (var db = new LocalContext())
            {
                // The ids are longs joined into the IN list, while the timestamp is bound through
                // the {0} parameter. The doubled braces keep that placeholder in the SQL text.
                await db.Database.ExecuteSqlRawAsync($"update items set updated_at={{0}}, local_edit_count=local_edit_count+1, trashed=1, rejected_build_version=null, rejection_reason=null where id in ({string.Join(",", IdToDelete)})",
                    new object[] { System.DateTimeOffset.Now.ToUnixTimeSeconds() },
                    System.Threading.CancellationToken.None);
            }

            // Runs before Reset and uses the items the manager holds at this point to find their
            // accounts.
            RequestSyncAffectedAccounts();

            The.ItemManager.Reset();

            Logger.LogInformation("Deleted {count} items.", IdToDelete.Count);

            if (The.AppLock.IsLocked)
            {
                // we're closing, the view is about to disappear
                return;
            }

            await The.Router.SetDestinationAsync("op://show");
        }

        private void RequestSyncAffectedAccounts()
        {
            // Keeps deleted items whose data and vault data are loaded, maps each to its account,
            // and deduplicates, so each account is queued once.
            foreach (var account in The.ItemManager.GetAllItems()
                .Select(item => new {item, itemData = item.Data})
                .Where(a => a.itemData != null && IdToDelete.Contains(a.item.Id))
                .Select(a => new {a, vaultData = a.itemData.Vault.Data})
                .Where(a => a.vaultData != null)
                .Select(a => a.vaultData.Account)
                .Distinct()
                .ToList())
            {
                account.QueueSync();
            }
        }

        private readonly List<long> IdToDelete;
        private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<DeleteItemsActivity>();
        public string Tag { get; } = $"Deleting {Uuid.CreateShort()}";
    }
}
