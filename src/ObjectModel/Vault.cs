/*
 * Closes a vault slot in order: it clears its data, deletes its row from the local database,
 * updates the vault and account managers, clears the loaded items and navigates to the show view.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class Vault : DataSlot<VaultData>
    {
        public Vault(long id) : base(id) { }

        public async Task CloseAsync()
        {
            Data = null;
            // The database work runs on a background thread and is awaited, so the managers are
            // updated only after the row is gone. A missing row is skipped.
            await Task.Run(() => {
                using (var context = new LocalContext()) {
                    var row = context.Vaults.FirstOrDefault(x => x.Id == Id);
                    if (row != null) {
                        context.Vaults.Remove(row);
                    }
                    context.SaveChanges(false);
                }
            });

            The.VaultManager.Remove(Id);
            await The.AccountManager.ReloadAccountsAsync();

            // Reset items so they don't exist in the UI.
            The.ItemManager.Reset();

            await The.Router.SetDestinationAsync("op://show");
            The.Logger.LogInformation("Closed vault {id}.", Id);
        }
    }
}
