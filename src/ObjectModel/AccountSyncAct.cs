/*
 * Syncs one team account, or only marks it as needing sync while the app is locked. Otherwise it
 * clears that mark, runs the sync activity, refreshes the account if anything changed, and then
 * calls the optional callback. Acts for the same account compare equal.
 */
using System;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel {
  internal sealed class AccountSyncAct : IAct, IEquatable<IAct> {
    private readonly Account Account;
    private readonly Action  AfterSync;

    public          AccountSyncAct(Account account, Action afterSync = null) {
      Account   = account;
      AfterSync = afterSync;
    }

    public string   Tag => string.Format("A{0}", Account.Id);

    public async Task RunAsync() {
      if (Account.Data is TeamAccountData teamAccount) {
        if (The.AppLock.IsLocked) {
          teamAccount.IsSyncRequired = true;
        } else {
          teamAccount.IsSyncRequired = false;

          AccountSyncActivity activity = await AccountSyncActivity.RunAsync(Account, teamAccount.Session);
          // A null activity counts as no changes, so no refresh runs.
          if (activity?.AnyChanges ?? false) {
            await teamAccount.RefreshAfterSyncAsync(activity);
          }

          AfterSync?.Invoke();
        }
      }
    }

    #region - Equatable -
    public bool Equals(IAct other) => ((other as AccountSyncAct)?.Account == Account);
    #endregion
  }
}
