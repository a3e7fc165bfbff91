/*
 * Builds the list of scopes offered for selection, filtered by title, and picks the active one
 * from it. GetScopes starts with AllVaults and then walks the sorted accounts and their vaults;
 * FindScope maps the requested scope onto that list by vault id, then by account id, and falls
 * back to AllVaults. The constructor passes the chosen account and vault ids to
 * SetLastCompilation, and the parameterless constructor starts from the last account and vault ids
 * in settings.
 */
using TalroNix.OnePassword.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.OnePassword.UI.ViewModels
{
    internal sealed class ScopeViewModel
    {
        public ScopeViewModel() : this(null, GetDefaultActiveScope())
        {
        }

        public ScopeViewModel(string filter, AccountVaultScope activeScope)
        {
            Filter = filter;
            Values = GetScopes(Filter);
            Active = FindScope(Values, activeScope);
            // Each id is 0 when the scope has no account or no vault.
            The.Settings.SetLastCompilation(Active.Account?.Id ?? 0, Active.Vault?.Id ?? 0);
        }

        public AccountVaultScope Active { get; }

        public string Filter { get; }

        public IEnumerable<AccountVaultScope> Values { get; }

        private static IEnumerable<AccountVaultScope> GetScopes(string filter)
        {
            var items = new List<AccountVaultScope>() { AccountVaultScope.AllVaults };
            var vaults = The.VaultManager.GetVaultsSnapshot().Select(vault => vault);
            var stringMatcher = new StringMatcher(filter, 50);

            foreach (var account in The.AccountManager.GetSortedAccountsSnapshot())
            {
                var accountScope = new AccountVaultScope(account, null);
                var foundVaults = false;
                // foundVaults records whether the account has any vault at all, matching or not.
                foreach (var vault in account.GetSortedVaults(vaults))
                {
                    foundVaults = true;
                    var vaultScope = new AccountVaultScope(account, vault);
                    if (stringMatcher.IsMatching(vaultScope.Title))
                    {
                        // The account is listed once, ahead of its first matching vault.
                        if (accountScope != null)
                        {
                            items.Add(accountScope);
                            accountScope = null;
                        }

                        items.Add(vaultScope);
                    }
                }

                // An account whose type is "#Folder" is only shown when it has vaults; the single
                // | evaluates both sides.
                var showAccount = account.Data?.AccountType != "#Folder" | foundVaults;
                // accountScope is still set only when none of its vaults matched; the account is
                // then added on its own title match, with no vault entries after it.
                if (accountScope != null && stringMatcher.IsMatching(accountScope.Title) && showAccount)
                {
                    items.Add(accountScope);
                }
            }

            return items;
        }

        private static AccountVaultScope GetDefaultActiveScope()
        {
            var lastAccountId = The.Settings.LastAccountId;
            var lastVaultId = The.Settings.LastVaultId;
            // An id of 0 gives a null reference, and with both null the result is the all-vaults
            // scope.
            var account = lastAccountId != 0 ? The.AccountManager[lastAccountId] : null;
            var vault = lastVaultId != 0 ? The.VaultManager[lastVaultId] : null;
            return new AccountVaultScope(account, vault);
        }

        private static AccountVaultScope FindScope(IEnumerable<AccountVaultScope> scopes, AccountVaultScope scope)
        {
            if (scope != null)
            {
                var activeVaultId = scope.Vault?.Id ?? 0;
                if (activeVaultId != 0)
                {
                    // The vault id takes precedence; a vault hidden by the filter yields null and
                    // so AllVaults.
                    scope = scopes.FirstOrDefault(x => x.Vault?.Id == activeVaultId);
                }
                else
                {
                    var activeAccountId = scope.Account?.Id ?? 0;
                    if (activeAccountId != 0)
                    {
                        // GetScopes places an account's own entry ahead of its vaults, so this
                        // finds the account entry.
                        scope = scopes.FirstOrDefault(x => x.Account?.Id == activeAccountId);
                    }
                    else
                    {
                        scope = null;
                    }
                }
            }

            return scope ?? AccountVaultScope.AllVaults;
        }
    }
}
