/*
 * Extension helpers on vault data that load and decrypt one item by its id, rank vaults for
 * sorting, and build a display title that adds the account name when there is more than one
 * account.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel
{
    internal static class VaultExtensions
    {
        public static async Task<DecryptItemResult> DecryptItemAsync(this VaultData vault, long id)
        {
            if (vault == null) return DecryptItemResult.Empty(id);

            var result = await Task.Run(() => {
                ItemRow row;
                using (var context = new LocalContext()) {
                    // AsNoTracking and disposing the context before decryption keep the row
                    // detached. A missing id yields an empty result for that id.
                    row = context.Items.AsNoTracking().FirstOrDefault(x => x.Id == id);
                }
                if (row == null) return DecryptItemResult.Empty(id);
                return vault.DecryptItemRowAsync(row);
            });
            return result;
        }

        public static int GetSortRank(this VaultData vault)
        {
            // "P" ranks 0, "E" ranks 2 and any other type ranks 1, so an ascending sort puts "P"
            // vaults first and "E" vaults last.
            switch (vault.VaultType) {
                case "P":
                    return 0;
                default:
                    return 1;
                case "E":
                    return 2;
            }
        }

        public static string GetTitleWithAccount(this VaultData vault)
        {
            if (vault == null) {
                return "all vaults";
            }

            // With two accounts, vault "Home" on account "Work" shows as "Home - Work". If the
            // account data is null, it shows as "Home - ".
            if (The.AccountManager.AccountsCount > 1) {
                return $"{vault.Title} - {vault.Account.Data?.Title}";
            }
            else {
                return vault.Title;
            }
        }
    }
}
