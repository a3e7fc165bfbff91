/*
 * Describes the scope the item list is narrowed to: every vault (both references null), one
 * account, or one vault. The constructor derives the display title and icon, preferring the vault
 * over the account, and Filter and ContainsVault apply the same three-way choice to items and to
 * vault data. The shared AllVaults instance is the fallback scope that ScopeViewModel uses.
 */
using TalroNix.OnePassword.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.OnePassword.UI.ViewModels
{
    internal sealed class AccountVaultScope
    {
        /// <summary>
        /// Both references are null, so IsAllVaults is true and the title is "All Vaults".
        /// </summary>
        public static readonly AccountVaultScope AllVaults = new AccountVaultScope(null, null);

        public Account Account { get; }
        public Vault Vault { get; }
        public string Title { get; }
        public byte[] Icon { get; }

        public bool IsAllVaults
        {
            get
            {
                return Account == null && Vault == null;
            }
        }

        public bool IsAccount
        {
            get
            {
                return Account != null && Vault == null;
            }
        }

        /// <summary>
        /// True whether or not Account is also set, so a scope holding both counts as a vault scope
        /// and not as an account scope.
        /// </summary>
        public bool IsVault
        {
            get
            {
                return Vault != null;
            }
        }

        public AccountVaultScope(Account account, Vault vault)
        {
            Account = account;
            Vault = vault;
            // The vault wins over the account; a missing Data object yields an empty title and a
            // null icon.
            if (vault != null)
            {
                Title = vault.Data?.Title ?? "";
                Icon = vault.Data?.IconBytes;
            }
            else if (account != null)
            {
                Title = account.Data?.Title ?? "";
                Icon = account.Data?.IconBytes;
            }
            else
            {
                Title = "All Vaults";
                Icon = null;
            }
        }

        public IEnumerable<Item> Filter(IEnumerable<Item> items)
        {
            if (IsAccount)
            {
                return items.Where(item =>
                {
                    // Null when the item or its vault has no data, and such items are dropped.
                    long? itemAccountId = item.Data?.Vault.Data?.Account.Id;
                    return itemAccountId == Account.Id && itemAccountId != null;
                });
            }
            else if (IsVault)
            {
                return items.Where(item =>
                {
                    long? itemVaultId = item.Data?.Vault.Id;
                    return itemVaultId == Vault.Id && itemVaultId != null;
                });
            }
            else
            {
                return items;
            }
        }

        public bool ContainsVault(VaultData vaultData)
        {
            if (IsAccount)
            {
                return vaultData.Account.Id == Account.Id;
            }
            else if (IsVault)
            {
                return vaultData.Id == Vault.Id;
            }

            // The all-vaults scope accepts every vault.
            return true;
        }
    }
}
