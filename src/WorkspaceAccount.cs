/*
 * Keeps one account's in-memory state in step with its stored row and with the server. Refresh
 * copies an AccountRow into properties, categories and vaults. AutoAuthorizeAsync runs the lookup,
 * device registration, verification and second-factor steps, then writes the outcome back through
 * Database.UpdateAccount. StartSync serializes RunSyncAsync. For cloud accounts it walks the
 * account overview: attributes, keysets, templates, uploads, vault metadata, item pull and push,
 * usage, avatars and removed vaults. For local accounts it reads each watched folder vault.
 * Sign-in, sign-out and sync end by scheduling WorkspaceData.ScheduleRefreshFromDatabase, so
 * results reach the screen through a later Refresh, and Session must exist from a first Refresh
 * before any authorize or cloud sync uses it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalroNix.Duo.Rest;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// One instance per account, tied to its WorkspaceData and paired with a ScreenAccount that
    /// receives the image refresh callbacks. Most properties change only in Refresh, except Server,
    /// Email, AccountState and LastAuthAt, which AutoAuthorizeInternalAsync also writes, and
    /// LastSyncAt, which RunSyncAsync sets.
    /// </summary>
    sealed class WorkspaceAccount
    {
        public WorkspaceData WorkspaceData { get; }
        /// <summary>
        /// Rebuilt by RefreshLocalCategories or RefreshCloudCategories, always ordered by
        /// RankCategory and then SingularName, and swapped in through ReplaceWhenDifferent.
        /// </summary>
        public VersionedList<WorkspaceCategory> Categories { get; } = new VersionedList<WorkspaceCategory>();
        /// <summary>
        /// Rebuilt by RefreshVaults, which reuses existing WorkspaceVault objects matched by
        /// VaultId, so objects held elsewhere stay attached across refreshes. The list is ordered
        /// by SortRank and then Title.
        /// </summary>
        public VersionedList<WorkspaceVault> Vaults { get; } = new VersionedList<WorkspaceVault>();
        public ScreenAccount ScreenAccount { get; }

        public long AccountId { get; private set; }
        public string AccountUuid { get; private set; }
        public string Title { get; private set; } // The name of this account such as a personal account or business account name.
        /// <summary>
        /// Refresh stores the row's server as lowercase scheme and host plus a trailing slash, or
        /// as an empty string when the value is not an absolute URI. The billing link and the QR
        /// code append directly to it.
        /// </summary>
        public string Server { get; private set; } // Ex. https://foo.1password.com/
        /// <summary>
        /// Stored trimmed, passed through The.AppHost.Normalize and lowercased, so comparisons
        /// against lookup results use that form.
        /// </summary>
        public string Email { get; private set; }
        public string UserName { get; private set; }
        public SecretKey SecretKey { get; private set; }
        /// <summary>
        /// True only when the account state is "A" and at least one billing row has status "F".
        /// </summary>
        public bool IsFrozen { get; private set; }
        /// <summary>
        /// Empty unless the stored login decrypts during Refresh.
        /// </summary>
        public string QrCode { get; private set; }
        public string AccountType { get; private set; } // L = Local
        public string AccountState { get; private set; } // A = Active; S = Suspended
        /// <summary>
        /// Zero means no sign-in has been recorded, which LastAuthText reports as such.
        /// AutoAuthorizeInternalAsync sets it on every attempt, whether or not it succeeds.
        /// </summary>
        public long LastAuthAt { get; private set; } // Epoch.
        public DateTimeOffset LastSyncAt { get; private set; }
        public WorkspaceImage AccountImage { get; private set; }
        public WorkspaceImage UserImage { get; private set; }
        public string DeviceUuid { get; private set; }
        public string UserUuid { get; private set; }
        /// <summary>
        /// Created once by the first Refresh. Later refreshes only call Update on it when the
        /// normalized server changed.
        /// </summary>
        public TeamSession Session { get; private set; }

        /// <summary>
        /// Rebuilt on every Refresh from the row's keysets when the login decrypts. It is left null
        /// when the login does not decrypt.
        /// </summary>
        public AccountEncryption AccountEncryption { get; private set; }
        /// <summary>
        /// Parsed from accountRow.EncLogin on every Refresh but decrypted only on demand through
        /// TryGetLogin. Each use therefore decrypts with whatever The.AppLock.AppKey holds at that
        /// moment.
        /// </summary>
        private AccountEncryptedLogin EncryptedLogin;

        public bool IsActive => AccountState == "A";
        /// <summary>
        /// Any type other than "L" and "#Folder" counts as cloud, including a null type before the
        /// first Refresh.
        /// </summary>
        public bool IsCloud => AccountType != "L" && AccountType != "#Folder";
        public bool IsLocal => AccountType == "L";
        public Database Database => WorkspaceData.Database;
        /// <summary>
        /// Formats the epoch-seconds value through UnixSeconds.GeneralDateShortTime. A zero value
        /// gives the not-recorded text.
        /// </summary>
        public string LastAuthText => LastAuthAt != 0 ? $"Last Signed In {UnixSeconds.GeneralDateShortTime(LastAuthAt)}" : "Last Signed In is not recorded";

        /// <summary>
        /// Cache keyed by avatar string. Each avatar gets one WorkspaceImage for the life of this
        /// object, and a repeat request returns the same object even while its content is still
        /// loading.
        /// </summary>
        private readonly Dictionary<string, WorkspaceImage> AvatarImages = new Dictionary<string, WorkspaceImage>();
        /// <summary>
        /// Three-state flag read and written inside StartSync's RunSlow callback. A request that
        /// arrives during a run is remembered as RunAgain rather than starting a second run.
        /// </summary>
        private SyncStatuses SyncStatus = SyncStatuses.NotRunning;
        /// <summary>
        /// 0 when no authorization is in flight, 1 while AutoAuthorizeAsync owns the attempt. It is
        /// set with Interlocked.CompareExchange and cleared in that method's finally block.
        /// </summary>
        private int AuthLock;
        /// <summary>
        /// The in-flight attempt, shared with callers that arrive while AuthLock is 1 so they await
        /// the same result.
        /// </summary>
        private Task<bool> CurrentAuthTask;
        /// <summary>
        /// Each banner field keeps the id returned by The.Banners.Post and passes it back the next
        /// time a banner of the same kind is posted.
        /// </summary>
        private int AuthorizeErrorBannerId;
        private int SuspendedUserBannerId;
        private int DeprecatedApiBannerId;

        public WorkspaceAccount(WorkspaceData workspace)
        {
            // A null workspace throws at once, because Database, RunSlow and the refresh
            // scheduling all go through WorkspaceData.
            WorkspaceData = workspace ?? throw new ArgumentNullException(nameof(workspace));
            // ScreenAccount is built last so it can read a fully assigned WorkspaceData through
            // this instance.
            ScreenAccount = new ScreenAccount(this);
        }

        /// <summary>
        /// Copies a loaded AccountRow into this object. The row's billing, keyset, vault and (for
        /// cloud accounts) category collections are read here, so they must be loaded.
        /// isMultipleAccounts is only passed on to each vault's Refresh.
        /// </summary>
        public void Refresh(AccountRow accountRow, bool isMultipleAccounts)
        {
            #region 1. assign fields
            AccountId = accountRow.Id;
            {
                // A null uuid is stored as an empty string, so AccountUuid is never null after a
                // Refresh.
                var value = accountRow.AccountUuid ?? "";
                if (AccountUuid != value)
                {
                    AccountUuid = value;
                }
            }
            {
                var value = accountRow.TeamName;
                if (Title != value)
                {
                    Title = value;
                }
            }
            // Recorded before Server is overwritten, because an existing Session is pushed the new
            // address only when it changed.
            bool serverChanged;
            {
                var value = Uri.TryCreate(accountRow.Server, UriKind.Absolute, out Uri uri) ? uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped).ToLowerInvariant() + "/" : "";
                serverChanged = Server != value;
                if (serverChanged)
                {
                    Server = value;
                }
            }
            {
                var value = The.AppHost.Normalize((accountRow.UserEmail ?? "").Trim()).ToLowerInvariant();
                if (Email != value)
                {
                    Email = value;
                }
            }
            {
                // string.Join treats null entries as empty, so a first name "Ann" with a null last
                // name yields "Ann " with a trailing space, and two nulls yield a single space.
                string value = string.Join(" ", new[] { accountRow.UserFirstName, accountRow.UserLastName });
                if (UserName != value)
                {
                    UserName = value;
                }
            }
            {
                var value = accountRow.AccountType;
                if (AccountType != value)
                {
                    AccountType = value;
                }
            }
            {
                var value = accountRow.AccountState;
                if (AccountState != value)
                {
                    AccountState = value;
                }
            }
            {
                var value = accountRow.DeviceUuid;
                if (DeviceUuid != value)
                {
                    DeviceUuid = value;
                }
            }
            {
                var value = accountRow.UserUuid;
                if (UserUuid != value)
                {
                    UserUuid = value;
                }
            }
            // Reads the raw row state rather than AccountState, so it matches the row being
            // applied. An empty billing collection gives false.
            IsFrozen = accountRow.AccountState == "A" && accountRow.AccountBilling.Any(x => x.Status == "F");
            // QrCode and AccountEncryption are reset before the login is tried, so a login that no
            // longer decrypts leaves them empty rather than holding values from an earlier
            // Refresh.
            QrCode = "";
            AccountEncryption = null;
            EncryptedLogin = AccountEncryptedLogin.TryCreate(accountRow.EncLogin);
            // TryGetLogin decrypts with the app key. Without a result, SecretKey is cleared and
            // the account keeps no encryption object.
            if (TryGetLogin() is AccountLogin login)
            {
                SecretKey = login.SecretKey;
                // Server, email and the secret key's text are each URL-encoded as query values. A
                // SecretKey whose ToString returns null contributes an empty key.
                QrCode = Server != null ? $"onepassword://team-account/add?server={WebUtility.UrlEncode(Server)}&email={WebUtility.UrlEncode(Email)}&key={WebUtility.UrlEncode(SecretKey.ToString() ?? "")}" : "";
                AccountEncryption = new AccountEncryption();
                // Load receives the keysets together with the email, password and secret key taken
                // from the decrypted login.
                AccountEncryption.Load(accountRow.Keysets, Email, login.Password, SecretKey);
            }
            else
            {
                SecretKey = null;
            }
            // Avatars are only requested when the row has a base avatar URL. Otherwise
            // AccountImage and UserImage keep whatever an earlier Refresh assigned.
            if (!string.IsNullOrEmpty(accountRow.BaseAvatarUrl))
            {
                AccountImage = GetAvatarWorkspaceImage(accountRow.TeamAvatar, ScreenAccount.RefreshAccountImage);
                // The user avatar callback also refreshes every vault image on screen, after the
                // user image, once the avatar content has loaded.
                UserImage = GetAvatarWorkspaceImage(accountRow.UserAvatar, () =>
                {
                    ScreenAccount.RefreshUserImage();
                    foreach (var vault in ScreenAccount.Vaults)
                    {
                        vault.RefreshVaultImage();
                    }
                });
            }
            // The first Refresh creates the session with the normalized server. Later ones call
            // Update only when serverChanged, so an unchanged address keeps the session's state.
            if (Session == null)
            {
                Session = new TeamSession(Server, this);
            }
            else
            {
                if (serverChanged)
                {
                    Session.Update(Server, this);
                }
            }

            // Local accounts take a fixed category set built once. Cloud accounts rebuild theirs
            // from the row on every Refresh.
            if (IsLocal)
            {
                RefreshLocalCategories();
            }
            else
            {
                RefreshCloudCategories(accountRow.Categories);
            }

            // Vaults are refreshed after categories and the session, so each vault's Refresh sees
            // this account fully assigned.
            RefreshVaults(accountRow.Vaults, isMultipleAccounts);

            #endregion
        }

        /// <summary>
        /// Only cloud accounts are handled; for others the call does nothing. It must run on the UI
        /// thread because it shows a modal SignOutWindow.
        /// </summary>
        public async Task SignOutInUIThreadAsync()
        {
            if (IsCloud)
            {
                bool hasLocalChanges = false;
                var keyPart = "default";
                // Unsynced local edits switch the string keys from the "default" set to the "local
                // changes" set. For example the warning key becomes "signout warning local
                // changes".
                if (await The.Database.GetHasLocalChangesAsync(AccountId))
                {
                    // there are local changes to accounts in this organization
                    hasLocalChanges = true;
                    keyPart = "local changes";
                }
                // ShowModal returns true when the user confirms, which removes the account.
                // Cancelling leaves everything as it was.
                if (new SignOutWindow().ShowModal
                (
                    (string)The.Strings.Strings["maxi"]["account sign out"]["signout title"],
                    (string)The.Strings.Strings["maxi"]["account sign out"][$"signout warning {keyPart}"],
                    (string)The.Strings.Strings["maxi"]["account sign out"][$"signout ok {keyPart}"],
                    (string)The.Strings.Strings["maxi"]["account sign out"][$"signout cancel {keyPart}"]
                ))
                {
                    // The account row is removed first, then OnDeletedAsync stops notifications
                    // and handles the app password, and only then is a refresh from the database
                    // scheduled.
                    The.Database.PostRemoveAccount(AccountId);
                    await OnDeletedAsync();
                    WorkspaceData.ScheduleRefreshFromDatabase($"signed out from account {AccountId}");
                    // Cleared after a confirmed sign-out so the item list is not switched to an
                    // offline-changes filter for an account that is gone.
                    hasLocalChanges = false;
                }
                if (hasLocalChanges)
                {
                    // When the user kept the account because of unsynced edits, the item list is
                    // filtered to those edits.
                    WorkspaceData.Screen.Maxi.ItemList.CategoryFilter = "~offlinechanges";
                }
            }
        }

        public async Task ManageBillingInUIThreadAsync()
        {
            if (Server?.Length > 0)
            {
                await The.AppHost.OpenUriAsync($"{Server}billing");
            }
        }

        /// <summary>
        /// Linear search by CategoryUuid. It returns null when no category has that uuid.
        /// </summary>
        public WorkspaceCategory TryGetCategory(string categoryUuid)
        {
            return Categories.FirstOrDefault(x => x.CategoryUuid == categoryUuid);
        }

        public WorkspaceCategory GetCategory(string categoryUuid)
        {
            // Falls back to a new WorkspaceCategory for the uuid. That object is not added to
            // Categories, so a repeat call creates another one.
            return TryGetCategory(categoryUuid) ?? new WorkspaceCategory(this, categoryUuid);
        }

        /// <summary>
        /// Key under which the device's second-factor secret is kept in The.LocalUserSecrets. It is
        /// written when TOTP succeeds and cleared when the account is deleted.
        /// </summary>
        string DsecretKey => $"1Password:{DeviceUuid}";

        AccountLogin TryGetLogin()
        {
            // Returns null when no encrypted login was parsed, and otherwise whatever TryDecrypt
            // yields with the current app key.
            return EncryptedLogin?.TryDecrypt(The.AppLock.AppKey);
        }

        /// <summary>
        /// Cleanup after the account row is removed: it stops the notifier, erases the stored
        /// second-factor secret and decides whether the app password moves to another cloud
        /// account.
        /// </summary>
        async Task OnDeletedAsync()
        {
            Session?.NotificationsListener.StopNotifier();
            The.LocalUserSecrets.Write(DsecretKey, null);
            // The list is taken before any change, so this account is still in it, and its
            // position decides whether it was the first cloud account.
            var cloudAccounts = this.WorkspaceData.Accounts.Where(x => x.IsCloud).ToList();
            // The move happens only when this account is the first of at least two cloud accounts,
            // its own password still unlocks the app, and the second account has a decryptable
            // login with a non-blank password.
            if (cloudAccounts.Count >= 2 && cloudAccounts[0] == this && TryGetLogin() is AccountLogin oldAccountLogin && await The.AppLock.TryUnlockAsync(oldAccountLogin.Password) != null && cloudAccounts[1].TryGetLogin() is AccountLogin newAccountLogin && !string.IsNullOrWhiteSpace(newAccountLogin.Password))
            {
                // some other account can unlock the app so the app does not need to be started over and all the app data does not need to be deleted.
                // however, this account might have been the one that the app was using to lock and unlock with,
                // so we need to set the app password to the password of the secondary account.                
                await The.AppLock.SetAppPasswordToAccountPasswordAsync(cloudAccounts[1], newAccountLogin.Password);
            }
            The.AppLock.TryDeleteAppKeyAndStartOver();
            this.WorkspaceData.ScheduleRefreshFromDatabase($"account {AccountId} deleted");
        }

        /// <summary>
        /// Returns null for a null avatar. The first request for an avatar creates an empty image,
        /// starts a slow load from the database and returns at once; the caller's refresh action
        /// runs later on the UI thread.
        /// </summary>
        public WorkspaceImage GetAvatarWorkspaceImage(string avatar, Action refreshScreen)
        {
            if (avatar == null)
            {
                return null;
            }
            if (!AvatarImages.TryGetValue(avatar, out WorkspaceImage workspaceImage))
            {
                workspaceImage = new WorkspaceImage(false);
                AvatarImages[avatar] = workspaceImage;
                WorkspaceData.RunSlow(async () =>
                {
                    // The image content is read inside the RunSlow callback, so the UI thread
                    // never waits on the database.
                    workspaceImage.Content = Database.GetAvatar(AccountId, avatar);
                    // The refresh runs at ApplicationIdle priority and only when content was
                    // found. A missing avatar leaves the cached image empty until the object is
                    // rebuilt.
                    if (workspaceImage.Content != null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(refreshScreen, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                });
            }
            return workspaceImage;
        }

        #region REFRESH
        /// <summary>
        /// Fixed display order for known category uuids. A uuid's position in this list is its
        /// rank.
        /// </summary>
        static readonly List<string> CategoryUuidOrder = new List<string>(new[] { "001", "003", "002", "004", "005", "006" });

        /// <summary>
        /// Builds the local category set only when Categories is empty. Once filled it is never
        /// rebuilt for this object.
        /// </summary>
        void RefreshLocalCategories()
        {
            if (Categories.Count > 0)
            {
                return;
            }
            var categories = new List<WorkspaceCategory>();
            foreach (var row in LocalCategories.GetCategoryRows())
            {
                // Each category is created without a uuid and filled from its row by Refresh.
                var categoryRow = new WorkspaceCategory(this, null);
                categories.Add(categoryRow);
                categoryRow.Refresh(row);
            }
            // Ranked uuids come first in list order, then all others sorted by SingularName. For
            // example "004" ranks 3 and sorts before any unlisted uuid, which ranks int.MaxValue.
            categories = categories.OrderBy(category => RankCategory(category.CategoryUuid)).ThenBy(category => category.SingularName).ToList();
            Categories.ReplaceWhenDifferent(categories);
        }

        /// <summary>
        /// Existing category objects are reused when their CategoryId matches a row's Id. Rows
        /// without a match get new objects, and categories whose rows are gone drop out.
        /// </summary>
        void RefreshCloudCategories(IEnumerable<CategoryRow> categoryRows)
        {
            // A snapshot of the current list, so the lookup is unaffected by the later
            // ReplaceWhenDifferent.
            var categories = new List<WorkspaceCategory>(Categories);
            var newCategories = new List<WorkspaceCategory>();
            foreach (var categoryRow in categoryRows)
            {
                WorkspaceCategory x = categories.FirstOrDefault(x => x.CategoryId == categoryRow.Id) ?? new WorkspaceCategory(this, null);
                newCategories.Add(x);
                x.Refresh(categoryRow);
            }
            newCategories = newCategories.OrderBy(category => RankCategory(category.CategoryUuid)).ThenBy(category => category.SingularName).ToList();
            Categories.ReplaceWhenDifferent(newCategories);
        }

        private static int RankCategory(string categoryUuid)
        {
            // IndexOf returns -1 for an unlisted or null uuid. For example "002" gives 2, and
            // "099" gives int.MaxValue, placing it after all listed ones.
            int index = CategoryUuidOrder.IndexOf(categoryUuid);
            return index >= 0 ? index : int.MaxValue;
        }

        /// <summary>
        /// Same pattern as the cloud categories, matching by VaultId. Vault objects whose rows are
        /// gone drop out of the list.
        /// </summary>
        void RefreshVaults(IEnumerable<VaultRow> vaultRows, bool isMultipleAccounts)
        {
            var vaults = new List<WorkspaceVault>(Vaults);
            var newVaults = new List<WorkspaceVault>();
            foreach (var vaultRow in vaultRows)
            {
                WorkspaceVault x = vaults.FirstOrDefault(x => x.VaultId == vaultRow.Id) ?? new WorkspaceVault(this);
                newVaults.Add(x);
                x.Refresh(vaultRow, isMultipleAccounts);
            }
            // Ties in SortRank are ordered by Title.
            newVaults = newVaults.OrderBy(vault => vault.SortRank).ThenBy(vault => vault.Title).ToList();
            Vaults.ReplaceWhenDifferent(newVaults);
        }
        #endregion

        #region AUTHORIZE
        /// <summary>
        /// Entry point for background authorization. Only one attempt runs at a time, and
        /// concurrent callers share its result.
        /// </summary>
        public async Task<bool> AutoAuthorizeAsync()
        {
            // The caller that moves AuthLock from 0 to 1 starts the attempt. Any other caller
            // falls through to await the task already stored.
            if (Interlocked.CompareExchange(ref AuthLock, 1, 0) == 0)
            {
                try
                {
                    // CurrentAuthTask is assigned before the await, so callers arriving while it
                    // runs find it.
                    return await (CurrentAuthTask = AutoAuthorizeInternalAsync());
                }
                finally
                {
                    // The task is cleared before the lock is released, so the next caller that
                    // takes the lock starts a fresh attempt.
                    CurrentAuthTask = null;
                    AuthLock = 0;
                }
            }
            else
            {
                // Callers that lost the CompareExchange await the task stored by the caller that
                // won it.
                return await CurrentAuthTask;
            }
        }

        /// <summary>
        /// Runs AuthorizeAsync, posts an error banner for credential-type failures, then records
        /// the attempt in the database and in this object whatever the outcome.
        /// </summary>
        private async Task<bool> AutoAuthorizeInternalAsync()
        {
            var result = await AuthorizeAsync();
            // The banner covers missing credentials, an unexpected status, a failed device
            // registration (false, not null), a changed email and a failed verification. Network
            // errors, a locked app, unknown status, suspension, deletion and API deprecation do
            // not raise it.
            if (!result.IsSuccess && (
                result.IsNoCredentials ||
                result.IsStatusNotSuccess ||
                (result.IsNewDeviceRegistered is false) ||
                result.IsEmailChanged ||
                result.IsVerifyFailed))
            {
                // The banner action opens team sign-in with the server and email the attempt ended
                // with, so a changed domain or email is prefilled.
                AuthorizeErrorBannerId = The.Banners.Post($"Authentication error for your account, {Title}.\nIf you have recently changed your account details, click here to sign in again.", BannerStyle.Error, AuthorizeErrorBannerId, async () =>
                {
                    The.AppHost.ShowTeamSignIn(result.Server, result.Email, TryGetLogin()?.SecretKey.ToString());
                    await Task.Yield();
                });
            }
            // The attempt time is written even on failure, so LastAuthText reports the last
            // attempt rather than the last success.
            var lastAuthAt = DateTimeOffset.Now.ToUnixTimeSeconds();
            // The database receives the possibly changed server and email, both uuids (null unless
            // verification succeeded), the suspension flag and the success flag.
            Database.UpdateAccount(AccountId, lastAuthAt, result.Server, result.Email, result.AccountUuid, result.UserUuid, result.IsUserSuspended, result.IsSuccess);
            Server = result.Server;
            Email = result.Email;
            // Any result that is not a suspension marks the account active, including failures for
            // other reasons.
            AccountState = result.IsUserSuspended ? "S" : "A";
            LastAuthAt = lastAuthAt;
            // Keeps the session on the server the attempt finished with, which differs after a
            // domain change.
            Session.UpdateServer(Server);
            WorkspaceData.ScheduleRefreshFromDatabase($"account {AccountId} authorized");
            return result.IsSuccess;
        }

        /// <summary>
        /// Outcome of one AuthorizeAsync call. Server and Email start as the account's values and
        /// may change during the attempt; at most one failure flag is set per return path, and
        /// ErrorMessage is filled only by second-factor steps.
        /// </summary>
        public sealed class AuthorizeResult
        {
            public bool IsSuccess;
            public string AccountUuid;
            public string UserUuid;
            public string Server;
            public string Email;
            /// <summary>
            /// Null when no registration was attempted, false when it failed, true when a new
            /// device was registered.
            /// </summary>
            public bool? IsNewDeviceRegistered;
            public bool IsDomainChanged;
            public bool IsEmailChanged;
            public bool IsAppLocked;
            public bool IsUserDeleted;
            public bool IsDeprecatedApi;
            public bool IsUserSuspended;
            public bool IsStatusUnknown;
            public bool IsNoCredentials;
            public bool IsDeviceDeleted;
            public bool IsStatusNotSuccess;
            public bool IsVerifyFailed;
            public bool IsNetworkError;
            public string ErrorMessage;
        }

        /// <summary>
        /// Runs one authorization attempt and reports it as an AuthorizeResult. Every path except a
        /// locked app increments AuthFailed or AuthSucceeded, and every path adds its elapsed time
        /// to AuthTime.
        /// </summary>
        public async Task<AuthorizeResult> AuthorizeAsync()
        {
            // The outer try/finally makes the AuthTime increment cover the early return for a
            // locked app as well.
            var swTotal = Stopwatch.StartNew();
            try
            {
                var authorizeResult = new AuthorizeResult()
                {
                    Server = Server,
                    Email = Email,
                };
                // A locked app returns before the history is created and before AuthFailed is
                // counted.
                if (The.AppLock.IsLocked)
                {
                    authorizeResult.IsAppLocked = true;
                    return authorizeResult;
                }
                // The history header names the account, device and user uuids. The inner finally
                // flushes it on every later path.
                var operationHistory = new OperationHistory($"authorize account #{AccountId}; account uuid: {AccountUuid}; device uuid: {DeviceUuid}; user uuid: {UserUuid}");
                try
                {
                    // Without a decryptable login nothing is sent to the server.
                    if (TryGetLogin() is not AccountLogin accountLogin)
                    {
                        operationHistory.Add("credentials", (string)null);
                        authorizeResult.IsNoCredentials = true;
                        this.WorkspaceData.AuthFailed.Increment();
                        return authorizeResult;
                    }
                    // First lookup, using the result's email, which equals Email at this point.
                    LookupResult lookupResult = await Session.GetAuthAsync(operationHistory, authorizeResult.Email, DeviceUuid, UserUuid, accountLogin.SecretKey);
                    // if domain changed, try again with the new domain
                    if (IsDomainChanged(operationHistory, Session, lookupResult, authorizeResult))
                    {
                        // The repeated lookup goes to the server that IsDomainChanged already
                        // pushed into the session.
                        lookupResult = await Session.GetAuthAsync(operationHistory, authorizeResult.Email, DeviceUuid, UserUuid, accountLogin.SecretKey);
                    }
                    // if email changed, log out and ask for new email and other account details
                    if (lookupResult.NewEmail != null && lookupResult.NewEmail != authorizeResult.Email)
                    {
                        operationHistory.Add("email change", true);
                        authorizeResult.Email = lookupResult.NewEmail;
                        authorizeResult.IsEmailChanged = true;
                        this.WorkspaceData.AuthFailed.Increment();
                        return authorizeResult;
                    }
                    // An unknown device is registered once and the lookup repeated. A second
                    // UnknownDevice falls to the default case below.
                    if (lookupResult.Status == LookupStatus.UnknownDevice)
                    {
                        // new device registration
                        if (!await TryRegisterDeviceAsync(operationHistory, Session, DeviceUuid))
                        {
                            authorizeResult.IsNewDeviceRegistered = false;
                            this.WorkspaceData.AuthFailed.Increment();
                            return authorizeResult;
                        }
                        authorizeResult.IsNewDeviceRegistered = true;
                        lookupResult = await Session.GetAuthAsync(operationHistory, authorizeResult.Email, DeviceUuid, UserUuid, accountLogin.SecretKey);
                    }
                    // Each non-Ok status counts a failure and returns with its flag set. Ok
                    // continues to verification.
                    switch (lookupResult.Status)
                    {
                        case LookupStatus.UserDeleted:
                        {
                            // The account is removed and an error banner posted before the flag is
                            // set.
                            DeleteAccountOfDeletedUser(operationHistory);
                            authorizeResult.IsUserDeleted = true;
                            this.WorkspaceData.AuthFailed.Increment();
                            return authorizeResult;
                        }
                        case LookupStatus.DeprecatedApi:
                        {
                            NotifyDeprecatedApi(operationHistory);
                            authorizeResult.IsDeprecatedApi = true;
                            this.WorkspaceData.AuthFailed.Increment();
                            return authorizeResult;
                        }
                        case LookupStatus.Unknown:
                        {
                            operationHistory.Add("lookup", "unknown");
                            authorizeResult.IsStatusUnknown = true;
                            this.WorkspaceData.AuthFailed.Increment();
                            return authorizeResult;
                        }
                        case LookupStatus.DeviceDeleted:
                        {
                            DeleteAccountFromDeauthorizedDevice(operationHistory);
                            authorizeResult.IsDeviceDeleted = true;
                            this.WorkspaceData.AuthFailed.Increment();
                            return authorizeResult;
                        }
                        case LookupStatus.UserSuspended:
                        {
                            // A suspension posts its own banner and schedules a refresh.
                            // AutoAuthorizeInternalAsync then stores the "S" state.
                            NotifySuspendedUser();
                            operationHistory.AddLine("user is suspended");
                            authorizeResult.IsUserSuspended = true;
                            this.WorkspaceData.AuthFailed.Increment();
                            return authorizeResult;
                        }
                        // The position of default among the cases has no effect; it is taken only
                        // when no other label matches, for example a second UnknownDevice.
                        default:
                        {
                            operationHistory.Add("lookup", "unknown");
                            authorizeResult.IsStatusNotSuccess = true;
                            this.WorkspaceData.AuthFailed.Increment();
                            return authorizeResult;
                        }
                        // A network error counts as a failure but writes no history line and,
                        // because IsNetworkError is not among AutoAuthorizeInternalAsync's checks,
                        // raises no banner.
                        case LookupStatus.NetworkError:
                        {
                            authorizeResult.IsNetworkError = true;
                            this.WorkspaceData.AuthFailed.Increment();
                            return authorizeResult;
                        }
                        case LookupStatus.Ok:
                        {
                            operationHistory.Add("sessionId", Session.SessionId);
                            // Verification also performs any second-factor step and starts the
                            // notification listener on success.
                            TeamSession.VerifyResponseRam verifyResponse = await VerifyAuthorizationAsync(operationHistory, lookupResult.UserAuthorization, authorizeResult);
                            if (verifyResponse != null)
                            {
                                authorizeResult.AccountUuid = verifyResponse.AccountUuid;
                                authorizeResult.UserUuid = verifyResponse.UserUuid;
                                authorizeResult.IsSuccess = true;
                                this.WorkspaceData.AuthSucceeded.Increment();
                                // The summary records the session id only after a successful
                                // verification.
                                operationHistory.Summary($"sessionId: {Session.SessionId}");
                            }
                            else
                            {
                                this.WorkspaceData.AuthFailed.Increment();
                            }
                            // Leaves the switch so the inner finally flushes the history before
                            // the result is returned.
                            break;
                        }
                    }
                }
                finally
                {
                    operationHistory.Flush(true);
                }
                return authorizeResult;
            }
            finally
            {
                this.WorkspaceData.AuthTime.Increment(swTotal.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Removes the row, schedules a refresh and posts the message, then starts OnDeletedAsync
        /// without awaiting it, so its app-password handling finishes after this method returns.
        /// </summary>
        void DeleteAccount(string message)
        {
            The.Database.PostRemoveAccount(AccountId);
            WorkspaceData.ScheduleRefreshFromDatabase($"account {AccountId} deleted");
            The.Banners.Post(message, BannerStyle.Error);
            _ = OnDeletedAsync();
        }

        void DeleteAccountFromDeauthorizedDevice(OperationHistory operationHistory)
        {
            operationHistory.Add("device deauthorized", true);
            // The message names the account by Title, read before removal takes effect.
            DeleteAccount($"Your 1Password account {Title} has been removed because this device has been de-authorized.");
        }

        void DeleteAccountOfDeletedUser(OperationHistory operationHistory)
        {
            DeleteAccount($"Your 1Password account {Title} has been deleted and can not longer be accessed. Please contact your administrator for more information.");
            operationHistory.Add("user deleted", true);
        }

        void NotifySuspendedUser()
        {
            // Reuses SuspendedUserBannerId so repeated suspensions go through the same banner id.
            SuspendedUserBannerId = The.Banners.Post($"Your 1Password account {Title} has been suspended and can not currently be accessed. Please contact your administrator for more information.", BannerStyle.Error, SuspendedUserBannerId);
            WorkspaceData.ScheduleRefreshFromDatabase($"account {AccountId} changed suspended status");
        }

        /// <summary>
        /// Shared by the deprecated-API status, a deprecated verify response and an unsupported
        /// second factor. The last passes its own message, and every banner opens the update
        /// settings tab.
        /// </summary>
        void NotifyDeprecatedApi(OperationHistory operationHistory, string message = null)
        {
            operationHistory.Add("deprecated api", true);
            DeprecatedApiBannerId = The.Banners.Post(message ?? $"1Password is out of date and needs to be updated to continue working with your account. Click here to install the latest version.", BannerStyle.Error, DeprecatedApiBannerId, async () =>
            {
                The.AppHost.ShowSettings(SettingsTabs.Update);
                await Task.Yield();
            });
        }

        private static bool IsDomainChanged(OperationHistory operationHistory, TeamSession session, LookupResult lookupResult, AuthorizeResult authorizeResult)
        {
            // This runs whenever the server reports a domain; it counts as changed only when the
            // server it names differs from the current one. Server strings are in the normalized
            // form written by Refresh, which ends in "/".
            if (lookupResult.NewDomain != null)
            {
                // Starts from the result's server, not the account's, so a domain already changed
                // in this attempt is the base.
                var uriBuilder = new UriBuilder(authorizeResult.Server);
                // A value containing a dot replaces the whole host. Otherwise only the first host
                // label is replaced; for example "acme" with host "old.example.com" gives
                // "acme.example.com".
                bool fqdn = lookupResult.NewDomain.Contains('.');
                operationHistory.AddLine($"domain change{(fqdn ? " FQDN" : null)};");
                if (fqdn)
                {
                    uriBuilder.Host = lookupResult.NewDomain;
                }
                else
                {
                    var hostnames = uriBuilder.Host.Split('.');
                    if (hostnames.Length > 0)
                    {
                        hostnames[0] = lookupResult.NewDomain;
                    }
                    else
                    {
                        hostnames = new[] { lookupResult.NewDomain, "1password.com" };
                    }
                    uriBuilder.Host = string.Join(".", hostnames);
                }
                authorizeResult.IsDomainChanged = uriBuilder.Uri.ToString() != authorizeResult.Server;
                authorizeResult.Server = uriBuilder.Uri.ToString();
                // The session is pointed at the rebuilt server even when it equals the old one.
                session.UpdateServer(authorizeResult.Server);
            }
            return authorizeResult.IsDomainChanged;
        }

        /// <summary>
        /// Posts this device's description. A false from PostDeviceAsync is logged and reported as
        /// a failed registration.
        /// </summary>
        private static async Task<bool> TryRegisterDeviceAsync(OperationHistory operationHistory, TeamSession session, string deviceUuid)
        {
            JObject deviceJson = GetDeviceJson(deviceUuid);
            if (!await session.PostDeviceAsync(operationHistory, deviceJson))
            {
                operationHistory.Add("register device", false);
                return false;
            }
            operationHistory.Add("registered device", deviceUuid);
            return true;
        }

        /// <summary>
        /// Device description used for registration, for verification and for each DuoMfa check.
        /// model reflects the process bitness, not the operating system's.
        /// </summary>
        internal static JObject GetDeviceJson(string deviceUuid)
        {
            return new JObject()
            {
                ["uuid"] = deviceUuid,
                ["clientName"] = "1Password for Windows",
                ["clientVersion"] = App.Current.VersionString,
                ["model"] = Environment.Is64BitProcess ? "x64" : "x86",
                ["name"] = Environment.MachineName,
                ["osName"] = "Windows",
                ["osVersion"] = Environment.OSVersion.Version.ToString(),
                ["userAgent"] = "1Password",
            };
        }

        /// <summary>
        /// The handshake runs on the thread pool through Task.Run. On success the notifier URL from
        /// the response is stored, and listening starts only when that URL is not null.
        /// </summary>
        private async Task<TeamSession.VerifyResponseRam> VerifyAuthorizationAsync(OperationHistory operationHistory, SrpParameters srpParameters, AuthorizeResult authorizeResult)
        {
            var verifyResponse = await Task.Run(async () => await AuthorizeAndGetNotifierUrlAsync(operationHistory, srpParameters, authorizeResult));
            if (verifyResponse != null)
            {
                Session.NotificationsListener.NotifierUrl = verifyResponse.NotifierUrl;
                if (Session.NotificationsListener.NotifierUrl != null)
                {
                    Session.NotificationsListener.Listen(operationHistory);
                }
            }
            // Any null response, for whatever reason, marks the attempt as a failed verification.
            if (verifyResponse == null)
            {
                authorizeResult.IsVerifyFailed = true;
            }
            return verifyResponse;
        }

        /// <summary>
        /// Exchanges values with the server to set the session keys, posts the verify request, then
        /// works through any second factor. It returns null on every failure, and several failure
        /// paths clear the session keys and id.
        /// </summary>
        private async Task<TeamSession.VerifyResponseRam> AuthorizeAndGetNotifierUrlAsync(OperationHistory operationHistory, SrpParameters srpParameters, AuthorizeResult authorizeResult)
        {
            // Old keys are cleared first, so an early failure never leaves keys from a previous
            // session in place.
            Session.SessionKey = null;
            Session.SessionMacKey = null;
            if (TryGetLogin() is not AccountLogin login)
            {
                operationHistory.Add("login", (string)null);
                return null;
            }
            // The Srp object is built from the result's email, which may have changed during this
            // attempt, together with the login's password and secret key and the lookup's
            // parameters.
            var srp = new Srp(authorizeResult.Email, login.Password, login.SecretKey, srpParameters);
            var json = new JObject()
            {
                ["sessionID"] = Session.SessionId,
                ["userA"] = srp.A.ToHex(),
            };
            // The session id and the hex of srp.A are posted. A null reply ends the attempt.
            var userBString = await Session.PostAuthAsync(operationHistory, json);
            if (userBString == null)
            {
                operationHistory.Add("user B", "absent");
                return null;
            }
            // GetKeyMaterial returning null is logged as a failed validation of the server's
            // reply.
            var keyMaterial = srp.GetKeyMaterial(Session.SessionId, userBString);
            if (keyMaterial == null)
            {
                operationHistory.Add("user B", "validation failed");
                return null;
            }
            // The key material becomes the session's A256GCM key, identified by the session id.
            var symmetricKey = new SymmetricKey(Session.SessionId, "A256GCM", keyMaterial);
            Session.SessionKey = symmetricKey;
            // The MAC key is Cryptography.HmacSha256 over the session key's material and a fixed
            // UTF-8 label, so it changes with every session key.
            Session.SessionMacKey = Cryptography.HmacSha256(symmetricKey.KeyMaterial, Encoding.UTF8.GetBytes("He never wears a Mac, in the pouring rain. Very strange."), null);
            var verifyResponse = await Session.PostAuthVerifyAsync(operationHistory, login.SecretKey, GetDeviceJson(DeviceUuid));
            // A failed verify clears the session id as well as both keys, so the next attempt
            // starts without this session.
            if (verifyResponse == null)
            {
                operationHistory.Add("notifier url", false);
                Session.SessionId = null;
                Session.SessionKey = null;
                Session.SessionMacKey = null;
                return null;
            }
            if (verifyResponse.IsDeprecatedApi)
            {
                NotifyDeprecatedApi(operationHistory);
                Session.SessionId = null;
                Session.SessionKey = null;
                Session.SessionMacKey = null;
                return null;
            }
            // The second-factor block is entered when the response carries any of the three
            // descriptors, even disabled ones. Each later step runs only while dsecret is still
            // null.
            if ((verifyResponse.DSecretMfa != null) || (verifyResponse.TotpMfa != null) || (verifyResponse.DuoMfa != null))
            {
                string dsecret = null;
                if (verifyResponse.DSecretMfa?.IsEnabled ?? false)
                {
                    // A stored secret is tried first, without user interaction.
                    dsecret = The.LocalUserSecrets.Read(DsecretKey);
                    if (dsecret != null)
                    {
                        // Cryptography.HmacSha256 over the decoded stored secret and the session
                        // id's base32 bytes.
                        byte[] dshmac = Cryptography.HmacSha256(dsecret.ToBytesFromBase64UrlEncoded(), Session.SessionId.ToBytesFromBase32(), null);
                        // Only the first 6 bytes are kept (a standard HMAC-SHA256 output is 32),
                        // which encode to 8 base64url characters.
                        Array.Resize(ref dshmac, 6);
                        string newDsecret = await Session.PostAuthVerifyMfaTotpAsync(operationHistory, null, dshmac.ToBase64UrlEncoded());
                        // A rejected stored secret sets dsecret back to null so the TOTP or DuoMfa
                        // steps below get a chance.
                        if (newDsecret == null)
                        {
                            dsecret = null;
                            authorizeResult.ErrorMessage = "Authentication has been rejected by MFA/Duo.";
                        }
                    }
                    else
                    {
                        authorizeResult.ErrorMessage = "Authentication has been rejected by MFA/Duo.";
                    }
                }
                // TOTP prompts the user for a code with the required digit count. The reply is
                // written under DsecretKey even when null, replacing any stored secret.
                if (dsecret == null && verifyResponse.TotpMfa is not null and { IsEnabled: true })
                {
                    string totp = await The.Screen.AskMfaTotpAsync(ScreenAccount, verifyResponse.TotpMfa.Digits);
                    dsecret = await Session.PostAuthVerifyMfaTotpAsync(operationHistory, totp, null);
                    The.LocalUserSecrets.Write(DsecretKey, dsecret);
                    if (dsecret == null)
                    {
                        authorizeResult.ErrorMessage = "Authentication has been rejected by MFA/Duo.";
                        return null;
                    }
                    authorizeResult.ErrorMessage = "Authentication has been rejected by MFA/Duo.";
                }
                // The DuoMfa step runs only when it is enabled and carries pre-auth data.
                if (dsecret == null && verifyResponse.DuoMfa is not null and { IsEnabled: true, PreAuth: not null } && verifyResponse.DuoMfa.PreAuth is DuoPreAuth preAuth)
                {
                    // An "enroll" or "deny" pre-auth result ends the attempt without prompting.
                    if (preAuth.Result == "enroll" || preAuth.Result == "deny")
                    {
                        authorizeResult.ErrorMessage = "Authentication has been rejected by MFA/Duo.";
                        return null;
                    }
                    // Only devices that can take a push or a phone call are offered to the user.
                    var filteredDevices = preAuth.Devices.Where(x => x.CanPush || x.CanPhone);
                    if (!await The.Screen.AskMfaDuoAsync(Session, filteredDevices, operationHistory, new VerifyAuthDuo(async (OperationHistory opHistory, DuoDevice device, CancellationToken cancelToken) =>
                    {
                        // Inside the callback, a null transaction id from the push request means
                        // the device attempt failed.
                        var txId = await Session.PostAuthDuoAsync(opHistory, device);
                        if (txId == null)
                        {
                            return false;
                        }
                        return await Session.PostAuthDuoCheckAsync(operationHistory, device, txId, GetDeviceJson(DeviceUuid), cancelToken);
                    })))
                    {
                        authorizeResult.ErrorMessage = "Authentication has been rejected by MFA/Duo.";
                        return null;
                    }
                    // An empty string marks DuoMfa success, so the check below does not treat it
                    // as an unsupported second factor.
                    dsecret = "";
                }
                // A null dsecret here means a second factor was present but none succeeded or none
                // was usable, and this is reported through the update banner with its own message.
                if (dsecret == null)
                {
                    NotifyDeprecatedApi(operationHistory, $"Two-factor authentication is enabled for the account, {Title}. However, this version of 1Password does not support it. Click here to check for an update.");
                    return null;
                }
            }
            return verifyResponse;
        }
        #endregion

        #region FILES
        /// <summary>
        /// Uploads every queued file for this account. Each success is written back into its item
        /// and saved before the next file, so a later failure does not lose earlier uploads.
        /// </summary>
        public async Task TryUploadFilesAsync(OperationHistory operationHistory)
        {
            using (var db = new Db($"trying to upload files for account {AccountId}"))
            {
                var uploadQueue = db.GetUploadQueue(AccountId).ToList();
                if (uploadQueue.Count == 0)
                {
                    // An empty queue returns before a child history is created.
                    return;
                }
                var uploadOperationHistory = operationHistory.CreateChild("uploading files");
                foreach (var fileRow in uploadQueue)
                {
                    var response = await UploadAsync(uploadOperationHistory, fileRow.Content, Session);
                    // The item is updated while fileRow.FileUuid still holds its upload marker,
                    // which UpdateItemDocumentAttributes switches on, and only then is it replaced
                    // by the server's file id.
                    if (response != null && UpdateItemDocumentAttributes(operationHistory, db, fileRow, response))
                    {
                        fileRow.FileUuid = response.FileId;
                        // Clearing ItemUuid after a successful update keeps the row from matching
                        // its item again.
                        fileRow.ItemUuid = null;
                        db.SaveChanges();
                        WorkspaceData.ScheduleRefreshFromDatabase($"finished uploading a file");
                    }
                }
            }
        }

        private static async Task<FileUploadResponse> UploadAsync(OperationHistory operationHistory, byte[] content, TeamSession session)
        {
            // Null content returns null without a network call, so the row stays queued.
            if (content != null)
            {
                var uploadResponse = await session.UploadFileAsync(operationHistory, content);
                // Both a "fileId" string and a "signingKey" object are required in the response,
                // otherwise the upload counts as failed.
                if (uploadResponse != null && Json.GetString(uploadResponse, "fileId") is string fileId && uploadResponse["signingKey"] is JObject signingKey)
                {
                    return new FileUploadResponse(fileId, signingKey);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes an uploaded file's id and signing key into its item, re-encrypted with the vault
        /// key. It returns true only when the item row was changed, and every other outcome is
        /// logged.
        /// </summary>
        private bool UpdateItemDocumentAttributes(OperationHistory operationHistory, Db db, FileRow fileRow, FileUploadResponse response)
        {
            // A VaultId of 0 matches the item in any vault of this account.
            var itemRow = db.Items.FirstOrDefault(x => x.Uuid == fileRow.ItemUuid && (fileRow.VaultId == 0 || x.Vault.Id == fileRow.VaultId) && x.Vault.AccountId == AccountId);
            if (itemRow != null)
            {
                var screenItem = WorkspaceData.Screen.TryGetItem(itemRow.Id);
                // The in-memory item and its vault key are needed, because the stored overview and
                // details are encrypted.
                if (screenItem != null && screenItem.Vault.VaultKey != null)
                {
                    var itemOverviewJson = screenItem.Vault.VaultKey.DecryptToJson(new Jwe(itemRow.Overview));
                    if (itemOverviewJson != null)
                    {
                        switch (fileRow.FileUuid)
                        {
                            // An icon upload sets icons.detail, creating either object when
                            // absent.
                            case "~upload-icon":
                            {
                                if (!(itemOverviewJson["icons"] is JObject icons))
                                {
                                    icons = new JObject();
                                    itemOverviewJson["icons"] = icons;
                                }
                                if (!(icons["detail"] is JObject icon))
                                {
                                    icon = new JObject();
                                    icons["detail"] = icon;
                                }
                                icon["fileId"] = response.FileId;
                                icon["signingKey"] = response.SigningKey;
                                // The overview is re-encrypted, the rejection is cleared and
                                // LocalEditCount is raised, so the next push selects the item even
                                // if this build had rejected it before.
                                itemRow.Overview = screenItem.Vault.VaultKey.Encrypt(itemOverviewJson).ToString(Formatting.None).ToBytesFromUtf8();
                                itemRow.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
                                itemRow.RejectedBuildVersion = null;
                                itemRow.RejectionReason = null;
                                itemRow.LocalEditCount++;
                                return true;
                            }
                            // A document upload needs decryptable details, which carry
                            // documentAttributes.
                            case "~upload-document":
                            {
                                var itemDetailsJson = screenItem.Vault.VaultKey.DecryptToJson(new Jwe(itemRow.Details));
                                if (itemDetailsJson != null)
                                {
                                    if (!(itemDetailsJson["documentAttributes"] is JObject documentAttributes))
                                    {
                                        documentAttributes = new JObject();
                                        itemDetailsJson["documentAttributes"] = documentAttributes;
                                    }
                                    documentAttributes["documentId"] = response.FileId;
                                    documentAttributes["signingKey"] = response.SigningKey;
                                    if (screenItem.Category != null)
                                    {
                                        // The overview's "ainfo" is recomputed from the new
                                        // details, and removed when none results. Without a
                                        // category it is left as it was.
                                        string ainfoString = Import1Pif.GetAdditionalInfoFromDetails(screenItem.Category.GetWorkspace(), itemDetailsJson);
                                        if (ainfoString != null)
                                        {
                                            itemOverviewJson["ainfo"] = ainfoString;
                                        }
                                        else
                                        {
                                            itemOverviewJson.Remove("ainfo");
                                        }
                                    }
                                    itemRow.Overview = screenItem.Vault.VaultKey.Encrypt(itemOverviewJson).ToString(Formatting.None).ToBytesFromUtf8();
                                    itemRow.Details = screenItem.Vault.VaultKey.Encrypt(itemDetailsJson).ToString(Formatting.None).ToBytesFromUtf8();
                                    itemRow.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
                                    itemRow.RejectedBuildVersion = null;
                                    itemRow.RejectionReason = null;
                                    itemRow.LocalEditCount++;
                                    return true;
                                }
                                else
                                {
                                    operationHistory.AddLine($":( no details in item to update upload status; row id: {itemRow.Id}; vault id: {fileRow.VaultId}, item uuid: {fileRow.ItemUuid}");
                                }
                                break;
                            }
                            default:
                            {
                                operationHistory.AddLine($":( unknown upload type {fileRow.FileUuid}; row id: {itemRow.Id}; vault id: {fileRow.VaultId}, item uuid: {fileRow.ItemUuid}");
                                break;
                            }
                        }
                    }
                    else
                    {
                        operationHistory.AddLine($":( no overview in item to update upload status; row id: {itemRow.Id}; vault id: {fileRow.VaultId}, item uuid: {fileRow.ItemUuid}");
                    }
                }
                else
                {
                    operationHistory.AddLine($":( no item in memory to update upload status; row id: {itemRow.Id}; vault id: {fileRow.VaultId}, item uuid: {fileRow.ItemUuid}");
                }
            }
            else
            {
                operationHistory.AddLine($":( no item in database to update upload status; vault id: {fileRow.VaultId}, item uuid: {fileRow.ItemUuid}");
            }
            return false;
        }
        #endregion

        #region SYNCHRONIZE

        /// <summary>
        /// Queues a sync on WorkspaceData.RunSlow. Requests made while a sync runs collapse into
        /// one follow-up run.
        /// </summary>
        public void StartSync()
        {
            WorkspaceData.RunSlow(async () =>
            {
                switch (SyncStatus)
                {
                    case SyncStatuses.NotRunning:
                    {
                        // The state is set before the first await, so a request arriving during
                        // the run sees Running.
                        SyncStatus = SyncStatuses.Running;
                        try
                        {
                            await RunSyncAsync();
                        }
                        finally
                        {
                            // The flag is read before the reset, so a request made during the run
                            // schedules exactly one more sync. For example three requests during
                            // one run still give one rerun.
                            bool runAgain = SyncStatus == SyncStatuses.RunAgain;
                            SyncStatus = SyncStatuses.NotRunning;
                            if (runAgain)
                            {
                                StartSync();
                            }
                        }
                        break;
                    }
                    case SyncStatuses.Running:
                    {
                        // Any number of requests during a run only set this flag once.
                        SyncStatus = SyncStatuses.RunAgain;
                        break;
                    }
                    case SyncStatuses.RunAgain:
                    default:
                        break;
                }
            });
        }

        private enum SyncStatuses
        {
            NotRunning,
            Running,
            RunAgain,
        }

        /// <summary>
        /// Shared by all accounts, so VACUUM runs at most once an hour across the whole app, not
        /// per account.
        /// </summary>
        static DateTimeOffset LastVacuumTime = DateTimeOffset.MinValue;
        /// <summary>
        /// Shared by all accounts. A watcher is added once per vault id and is not removed here.
        /// </summary>
        static Dictionary<long, VaultFolderWatcher> FileSystemWatchersByVaultId = new Dictionary<long, VaultFolderWatcher>();

        /// <summary>
        /// One sync pass. Any exception is caught and logged in the history, and in that case
        /// LastSyncAt and the screen refresh are skipped.
        /// </summary>
        async Task RunSyncAsync()
        {
            var operationHistory = new OperationHistory("sync");
            try
            {
                operationHistory.AddLine($"account id: {AccountId}; type: {AccountType}{(IsCloud ? $"; session id: {Session.SessionId}" : null)}");
                // Vault keys are collected first from the in-memory vaults, skipping those without
                // a key. The row then loads billing, categories, vaults and vault access, but not
                // keysets.
                using (var db = new Db($"syncing account {AccountId}"))
                {
                    // get reusable data
                    var vaultKeyById = Vaults.Where(x => x.VaultKey != null).ToDictionary(x => x.VaultId, x => x.VaultKey);
                    // get database
                    AccountRow accountRow = db.Accounts.Include(x => x.AccountBilling).Include(x => x.Categories).Include(x => x.Vaults).ThenInclude(x => x.VaultAccess).FirstOrDefault(x => x.Id == AccountId);
                    if (accountRow == null)
                    {
                        // A missing row is thrown and then caught below, so it only appears in the
                        // history.
                        throw new InvalidOperationException($"Account row {AccountId} not found.");
                    }
                    bool hasChanges;
                    if (IsCloud)
                    {
                        hasChanges = await RunCloudAsync(operationHistory, vaultKeyById, db, accountRow);
                    }
                    else
                    {
                        hasChanges = false;
                        RunLocal(db, accountRow);
                    }
                    // SaveChanges runs first whatever the earlier flag, so edits the cloud steps
                    // did not save themselves, such as attributes and templates, still count as
                    // changes.
                    hasChanges = db.SaveChanges() != 0 | hasChanges;
                    // VACUUM runs after the save, at most once per hour over all accounts.
                    if (DateTimeOffset.Now - LastVacuumTime > TimeSpan.FromHours(1))
                    {
                        db.Database.ExecuteSqlRaw("VACUUM");
                        LastVacuumTime = DateTimeOffset.Now;
                    }
                    if (hasChanges)
                    {
                        // Details and the workspace are refreshed only when something changed.
                        WorkspaceData.Maxi.MustRefreshDetails = true;
                        WorkspaceData.ScheduleRefreshFromDatabase($"account #{AccountId} synced");
                    }
                    LastSyncAt = DateTimeOffset.Now;
                }
            }
            catch (Exception ex)
            {
                operationHistory.Add("sync error", ex.ToString());
            }
            finally
            {
                operationHistory.Flush(true);
            }
        }

        /// <summary>
        /// Cloud sync driven by the account overview. Each step runs only when its server version
        /// differs, except uploads, pushes, usage and avatars, which are attempted on every pass.
        /// </summary>
        async Task<bool> RunCloudAsync(OperationHistory operationHistory, Dictionary<long, SymmetricKey> vaultKeyById, Db db, AccountRow accountRow)
        {
            // Returns without changes when App.Current is null or reports no network.
            if (App.Current?.IsNetworkAvailable != true)
            {
                operationHistory.AddLine("no network available");
                return false;
            }
            TeamSession.AccountOverview accountOverview = await Session.GetAccountOverviewAsync(operationHistory);
            // A null overview skips every step, including uploads and pushes.
            if (accountOverview == null)
            {
                return false;
            }

            bool hasChanges = false;

            #region 1. Account & User Attributes
            // Attributes are fetched when the account or user version changed, when there is no
            // billing row yet, or when billing status, freeze time or storage differ. The pattern
            // variable binds the first billing row for the comparisons that follow.
            if (accountRow.AccountVersion != accountOverview.AccountVersion || accountRow.UserVersion != accountOverview.UserVersion || accountRow.AccountBilling.FirstOrDefault() is not AccountBillingRow accountBillingRow1 || accountOverview.Billing.Item1 != accountBillingRow1.Status || accountOverview.Billing.Item2 != UnixSeconds.ToDateTimeOffset(accountBillingRow1.AccountWillFreezeAt.GetValueOrDefault()) || accountOverview.Storage.Item1 != accountBillingRow1.StorageCapacity || accountOverview.Storage.Item2 != accountBillingRow1.StorageUsed)
            {
                await SyncAccountAndUserAttributesAsync(operationHistory, db, accountRow, accountOverview);
            }
            #endregion

            #region 2.KeySet
            // The keyset version is compared with the row's and fetched only on a mismatch.
            if (accountRow.UserKeysetVersion != accountOverview.KeySetVersion)
            {
                // get the key sets
                if (await SyncKeySetAsync(operationHistory, db, accountRow))
                {
                    hasChanges = true;
                }
            }
            #endregion

            #region 3. Item Template Metadata
            if (accountRow.AccountTemplateVersion != accountOverview.TemplateVersion)
            {
                // Templates do not set hasChanges. Their edits are counted by the SaveChanges in
                // RunSyncAsync.
                await SyncTemplatesAsync(operationHistory, accountRow);
            }
            #endregion

            #region 4. Upload queued files
            // Uploads run before the vault loop, so items they change are pushed in step 5.c of
            // the same pass.
            await TryUploadFilesAsync(operationHistory);
            #endregion

            #region 5. Vaults
            // Server vaults are matched to rows by uuid, ignoring local "L" vaults. Unmatched ones
            // get a new row shown in all vaults.
            foreach (TeamSession.AccountOverview.VaultOverview vaultOverview in accountOverview.Vaults)
            {
                // get the vault row
                VaultRow vaultRow = accountRow.Vaults.FirstOrDefault(x => x.Uuid == vaultOverview.Uuid && x.Type != "L");
                if (vaultRow == null)
                {
                    vaultRow = new VaultRow()
                    {
                        AccountId = AccountId,
                        Uuid = vaultOverview.Uuid,
                        ShowInAllVaults = true,
                    };
                    accountRow.Vaults.Add(vaultRow);
                }

                #region 5.a. Vault metadata
                VaultAccessRow vaultAccessRow = vaultRow.VaultAccess.FirstOrDefault();
                // Metadata is fetched when the attributes version differs or when the access
                // version differs, including when there is no access row yet.
                if (vaultRow.MetadataVersion != vaultOverview.AttributesVersion || vaultAccessRow?.Version != vaultOverview.AccessVersion)
                {
                    if (await SyncVaultMetadataAsync(operationHistory, db, accountRow, vaultRow))
                    {
                        hasChanges = true;
                    }
                }
                #endregion

                #region 5.b. Vault items
                // Items are pulled only when the content version differs. Pushing follows whatever
                // the pull did.
                if (vaultRow.ContentVersion != vaultOverview.ContentVersion)
                {
                    if (await PullItemsAsync(operationHistory, vaultKeyById, db, vaultRow))
                    {
                        hasChanges = true;
                    }
                }
                #endregion

                #region 5.c. Push items
                // Push runs for every vault on every pass. It returns quickly when no item has
                // local edits.
                if (await PushItemsAsync(operationHistory, vaultKeyById, db, vaultRow))
                {
                    hasChanges = true;
                }
                #endregion
            }
            #endregion

            #region 6. Usage
            if (accountOverview.SupportsItemUsage)
            {
                await PushUsageAsync(operationHistory, db);
            }
            #endregion

            #region 7. Avatars
            await PullAvatarsAsync(operationHistory, db, accountRow);
            #endregion

            #region 11. Remove local vaults removed on server
            // Non-local vault rows missing from the overview are removed. Rows added in the loop
            // above are in the overview and stay.
            var removedVaults = accountRow.Vaults.Where(vaultRow => vaultRow.Type != "L" && !accountOverview.Vaults.Any(overview => overview.Uuid == vaultRow.Uuid)).ToList();
            db.Vaults.RemoveRange(removedVaults);
            if (removedVaults.Any())
            {
                operationHistory.AddLine($"Deleted vaults {string.Join(", ", removedVaults.Select(vault => vault.Id))} as they are not on server.");
            }
            #endregion

            return hasChanges;
        }

        async Task SyncAccountAndUserAttributesAsync(OperationHistory operationHistory, Db db, AccountRow accountRow, TeamSession.AccountOverview accountOverview)
        {
            // A null response leaves the row untouched. The caller then compares again next sync,
            // because the versions were not updated.
            ObjectModel.AccountAttributes accountAttributes = await Session.GetAccountAttributesAsync(operationHistory);
            if (accountAttributes == null)
            {
                return;
            }

            #region 1. update account row
            accountRow.AccountUuid = accountAttributes.AccountUuid;
            accountRow.TeamName = accountAttributes.AccountName;
            accountRow.TeamAvatar = accountAttributes.AccountAvatar;
            accountRow.AccountState = accountAttributes.State;
            accountRow.AccountType = accountAttributes.AccountType;
            accountRow.AccountVersion = accountAttributes.AccountVersion;
            accountRow.UserAvatar = accountAttributes.Avatar;
            accountRow.BaseAttachmentUrl = accountAttributes.BaseAttachmentURL;
            accountRow.BaseAvatarUrl = accountAttributes.BaseAvatarURL;
            // never update user email to blank when it's already set
            if (!string.IsNullOrWhiteSpace(accountAttributes.Email))
            {
                accountRow.UserEmail = accountAttributes.Email;
            }
            accountRow.UserFirstName = accountAttributes.FirstName;
            accountRow.UserLastName = accountAttributes.LastName;
            accountRow.UserVersion = accountAttributes.UserVersion;
            accountRow.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
            #endregion

            #region 2. update account billing row
            // Billing is created when absent and added both to the db set and to the row's
            // collection, so later code in this pass finds it through the row.
            var accountBilling = accountRow.AccountBilling?.FirstOrDefault();
            if (accountBilling == null)
            {
                accountBilling = new AccountBillingRow()
                {
                    Account = accountRow,
                };
                db.AccountBilling.Add(accountBilling);
                accountRow.AccountBilling.Add(accountBilling);
            }
            // A null freeze time in the overview stores null.
            accountBilling.AccountWillFreezeAt = accountOverview.Billing.Item2?.ToUnixTimeSeconds();
            accountBilling.Status = accountOverview.Billing.Item1;
            accountBilling.StorageCapacity = accountOverview.Storage.Item1;
            accountBilling.StorageUsed = accountOverview.Storage.Item2;
            #endregion
        }

        /// <summary>
        /// Keysets are loaded explicitly because RunSyncAsync's query does not include them. Server
        /// keysets are matched by uuid and copied into local rows, and the method returns whether
        /// the save wrote anything.
        /// </summary>
        async Task<bool> SyncKeySetAsync(OperationHistory operationHistory, Db db, AccountRow accountRow)
        {
            TeamSession.ServerKeySets response = await Session.GetKeySetsAsync(operationHistory);
            db.Entry(accountRow).Collection(x => x.Keysets).Load();
            accountRow.UserKeysetVersion = response.Version;
            foreach (KeysetRow serverData in response.KeySets)
            {
                KeysetRow localData = accountRow.Keysets.FirstOrDefault(x => x.Uuid == serverData.Uuid);
                // One timestamp per keyset, so a new row's CreatedAt and UpdatedAt are equal.
                long now = DateTimeOffset.Now.ToUnixTimeSeconds();
                if (localData == null)
                {
                    localData = new KeysetRow()
                    {
                        Uuid = serverData.Uuid,
                        CreatedAt = now,
                        UpdatedAt = now,
                    };
                    accountRow.Keysets.Add(localData);
                }
                localData.EncryptedBy = serverData.EncryptedBy;
                localData.Sn = serverData.Sn;
                localData.EncPriKey = serverData.EncPriKey;
                localData.EncSymKey = serverData.EncSymKey;
                localData.PubKey = serverData.PubKey;
                localData.UpdatedAt = now;
            }
            return db.SaveChanges() != 0;
        }

        /// <summary>
        /// Replaces the category templates. Templates missing from the response are hidden rather
        /// than deleted, and the version is stored only after the response parsed.
        /// </summary>
        async Task SyncTemplatesAsync(OperationHistory operationHistory, AccountRow accountRow)
        {
            string response = await Session.GetTemplatesAsync(operationHistory, accountRow.AccountTemplateVersion);
            var responseJson = Json.TryParse(response);
            if (responseJson == null)
            {
                // An unparsable response keeps the old template version, so the next sync fetches
                // again.
                return;
            }
            // A response without "version" stores 0.
            long version = Json.GetLong(responseJson, "version") ?? 0;
            var existingCategories = new List<CategoryRow>(accountRow.Categories);
            foreach (var json in Json.GetArray<JObject>(responseJson, "templates"))
            {
                var uuid = Json.GetString(json, "uuid");
                var categoryRow = accountRow.Categories.FirstOrDefault(x => x.Uuid == uuid);
                if (categoryRow == null)
                {
                    categoryRow = new CategoryRow()
                    {
                        AccountId = accountRow.Id,
                        Uuid = uuid,
                        CreatedAt = DateTimeOffset.Now.ToUnixTimeSeconds(),
                    };
                    accountRow.Categories.Add(categoryRow);
                }
                else
                {
                    // Whatever is left in existingCategories after the loop was not in the
                    // response.
                    existingCategories.Remove(categoryRow);
                }
                categoryRow.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
                categoryRow.SingularName = Json.GetString(json, "singularName");
                categoryRow.PluralName = Json.GetString(json, "pluralName");
                categoryRow.IsHidden = false; // this works for cloud data because cloud data does not allow category names to be empty
                var attrs = json?.ToString(Formatting.None)!;
                if (categoryRow.Json?.ToStringFromUtf8() != attrs) // compare to avoid making the database dirty unnecessarily
                {
                    categoryRow.Json = attrs.ToBytesFromUtf8();
                }
            }
            // Hiding keeps category rows for items that still refer to them.
            foreach (var categoryRow in existingCategories)
            {
                categoryRow.IsHidden = true;
            }
            accountRow.AccountTemplateVersion = version;
        }

        /// <summary>
        /// Copies the vault's attributes and the user's access data from the server. A null
        /// response returns false and leaves the row unchanged, so it is retried next sync.
        /// </summary>
        async Task<bool> SyncVaultMetadataAsync(OperationHistory operationHistory, Db db, AccountRow accountRow, VaultRow vaultRow)
        {
            if (vaultRow == null)
            {
                throw new ArgumentNullException(nameof(vaultRow));
            }
            TeamSession.VaultMetadata vaultMetadata = await Session.GetVaultMetadataAsync(operationHistory, vaultRow.Uuid);
            if (vaultMetadata == null)
            {
                return false;
            }
            vaultRow.Uuid = vaultMetadata.Uuid;
            vaultRow.MetadataVersion = vaultMetadata.AttributesVersion;
            vaultRow.KeySn = vaultMetadata.VaultKeySerialNumber;
            vaultRow.Type = vaultMetadata.Type;
            vaultRow.EncAttrs = vaultMetadata.EncryptedAttributes.ToJweString();
            VaultAccessRow vaultAccessRow = vaultRow.VaultAccess.FirstOrDefault();
            long now = DateTimeOffset.Now.ToUnixTimeSeconds();
            if (vaultAccessRow == null)
            {
                // The access row takes the vault's current Id and the shared timestamp as its
                // CreatedAt.
                vaultAccessRow = new VaultAccessRow()
                {
                    AccountId = accountRow.Id,
                    VaultId = vaultRow.Id,
                    CreatedAt = now,
                };
                vaultRow.VaultAccess.Add(vaultAccessRow);
            }
            vaultAccessRow.Version = vaultMetadata.AccessVersion;
            vaultAccessRow.LeaseTimeout = vaultMetadata.MaxLeaseTimeout;
            vaultAccessRow.Acl = vaultMetadata.CombinedAcl;
            vaultAccessRow.EncVaultKey = vaultMetadata.EncryptedVaultKey.ToJweString();
            vaultAccessRow.UpdatedAt = now;
            return db.SaveChanges() != 0;
        }

        /// <summary>
        /// Pulls item pages from the stored content version until the server returns null or a page
        /// with no items. Each page is saved on its own, and the method reports whether any page
        /// wrote changes.
        /// </summary>
        async Task<bool> PullItemsAsync(OperationHistory operationHistory, Dictionary<long, SymmetricKey> vaultKeyById, Db db, VaultRow vaultRow)
        {
            bool hasChanges = false;
            while (true)
            {
                var response = await Session.GetItemsAsync(operationHistory, vaultRow.Uuid, vaultRow.ContentVersion);
                if (response == null)
                {
                    break;
                }
                // A zero content version in the response keeps the stored one, so the next request
                // starts from the same point.
                if (response.ContentVersion != 0)
                {
                    vaultRow.ContentVersion = response.ContentVersion;
                }
                // Rows are reloaded per page so earlier saves and deletions are reflected.
                var itemRows = db.Items.Where(row => row.VaultId == vaultRow.Id).ToList();
                // Deletions are applied before the empty-page check, so a page that only deletes
                // items still takes effect before the loop stops.
                foreach (string uuid in response.DeletedItemUuids)
                {
                    int itemRowIndex = itemRows.FindIndex(x => x.Uuid == uuid);
                    if (itemRowIndex < 0)
                    {
                        continue;
                    }
                    operationHistory.AddLine($"pulled item: {uuid}; deleting");
                    db.Remove(itemRows[itemRowIndex]);
                    itemRows.RemoveAt(itemRowIndex);
                }
                if (response.Items.Count == 0)
                {
                    break;
                }
                foreach (TeamSession.ServerVaultItem item in response.Items)
                {
                    ItemRow itemRow = itemRows.FirstOrDefault(x => x.Uuid == item.Uuid);
                    if (itemRow == null)
                    {
                        itemRow = new ItemRow()
                        {
                            Uuid = item.Uuid,
                            VaultId = vaultRow.Id,
                            Scope = "",
                        };
                        vaultRow.Items.Add(itemRow);
                    }
                    Jwe finalOverview;
                    Jwe finalDetail;
                    // Items with unsynced local edits are merged rather than overwritten. Any
                    // decrypt failure skips that item and leaves its row as it was.
                    if (itemRow.LocalEditCount != 0)
                    {
                        if (!vaultKeyById.TryGetValue(itemRow.VaultId, out SymmetricKey vaultKey))
                        {
                            operationHistory.AddLine($"No vault key in vault {itemRow.VaultId}.");
                            continue;
                        }
                        var localOverview = vaultKey.DecryptToJson(new Jwe(itemRow.Overview));
                        if (localOverview == null)
                        {
                            operationHistory.AddLine($"Failed to decrypt local overview of item {itemRow.Id} for merge.");
                            continue;
                        }
                        var localDetail = vaultKey.DecryptToJson(new Jwe(itemRow.Details));
                        if (localDetail == null)
                        {
                            operationHistory.AddLine($"Failed to decrypt local detail of item {itemRow.Id} for merge.");
                            continue;
                        }
                        var remoteOverview = vaultKey.DecryptToJson(item.EncryptedOverview);
                        if (remoteOverview == null)
                        {
                            operationHistory.AddLine($"Failed to decrypt remote overview of item {itemRow.Id} for merge.");
                            continue;
                        }
                        var remoteDetail = vaultKey.DecryptToJson(item.EncryptedDetails);
                        if (remoteDetail == null)
                        {
                            operationHistory.AddLine($"Failed to decrypt remote detail of item {itemRow.Id} for merge.");
                            continue;
                        }
                        var localOverviewRam = new OverviewRam(localOverview);
                        var remoteOverviewRam = new OverviewRam(remoteOverview);
                        var localDetailRam = new DetailRam(localDetail);
                        var remoteDetailRam = new DetailRam(remoteDetail);
                        DetailRam stayDetail;
                        OverviewRam stayOverview;
                        // The later timestamp wins, and equal timestamps favour the local copy.
                        // For example local 100 against remote 120 merges onto the remote.
                        if (itemRow.UpdatedAt < item.UpdatedAt)
                        {
                            // remote is latest, merge onto remote
                            remoteDetailRam.Merge(localDetailRam, item.UpdatedAt);
                            remoteOverviewRam.Merge(localOverviewRam);
                            stayDetail = remoteDetailRam;
                            stayOverview = remoteOverviewRam;
                            operationHistory.AddLine($"pulled item: {itemRow.Uuid}; merging based on remote");
                        }
                        else
                        {
                            // local is latest, merge onto local
                            localOverviewRam.Merge(remoteOverviewRam);
                            localDetailRam.Merge(remoteDetailRam, itemRow.UpdatedAt);
                            stayOverview = localOverviewRam;
                            stayDetail = localDetailRam;
                            operationHistory.AddLine($"pulled item: {itemRow.Uuid}; merging based on local");
                        }
                        finalOverview = new Jwe(vaultKey.Encrypt(stayOverview.Save(null)));
                        finalDetail = new Jwe(vaultKey.Encrypt(stayDetail.Save(null)));
                        // The merged result stays dirty, so a later push sends it to the server.
                        itemRow.LocalEditCount++;
                    }
                    else
                    {
                        finalOverview = item.EncryptedOverview;
                        finalDetail = item.EncryptedDetails;
                        // An unedited item takes the server copy as is and becomes clean.
                        itemRow.LocalEditCount = 0;
                        operationHistory.AddLine($"pulled item: {itemRow.Uuid}; {(itemRow.Id == 0 ? "adding" : "updating")}");
                    }
                    itemRow.CategoryUuid = itemRow.CategoryUuid == "001" || item.TemplateUuid == "001" ? "001" : item.TemplateUuid; // never update Login items to another category
                    itemRow.ChangerUuid = item.ChangerUuid;
                    itemRow.CreatedAt = item.CreatedAt;
                    itemRow.Overview = finalOverview.ToJweBytes();
                    itemRow.Details = finalDetail.ToJweBytes();
                    itemRow.FaveIndex = item.FavoriteIndex;
                    itemRow.Trashed = item.IsTrashed ? 1 : 0;
                    // UpdatedAt takes the server's value in both cases, even after a local-based
                    // merge.
                    itemRow.UpdatedAt = item.UpdatedAt;
                    itemRow.Version = item.ItemVersion;
                    itemRow.RejectedBuildVersion = null;
                    itemRow.RejectionReason = null;
                }
                if (db.SaveChanges() != 0)
                {
                    hasChanges = true;
                }
            }
            return hasChanges;
        }

        /// <summary>
        /// Pushes locally edited items in batches for up to 5 passes. A new pass runs only when
        /// some rejected items were re-fetched and merged in the previous one.
        /// </summary>
        async Task<bool> PushItemsAsync(OperationHistory operationHistory, Dictionary<long, SymmetricKey> vaultKeyById, Db db, VaultRow vaultRow)
        {
            var hasChanges = false;
            // Rows rejected under this build number are skipped, so a new build retries them.
            int buildVersion = App.Current.Version.Build;
            for (int pass = 0; pass < 5; pass++)
            {
                // Items whose JSON cannot be built are dropped from the push and remain dirty.
                var itemsToPush = db.Items.Where(itemRow => itemRow.VaultId == vaultRow.Id
                                                            && itemRow.LocalEditCount != 0
                                                            && itemRow.RejectedBuildVersion != buildVersion)
                        .AsEnumerable()
                        .Select(itemRow => new { ItemRow = itemRow, Json = CreateItemJson(vaultKeyById, itemRow) })
                        .Where(x => x.Json != null)
                        .Select(x => new { Row = x.ItemRow, Json = x.Json })
                        .ToList();
                if (itemsToPush.Count == 0)
                {
                    break;
                }
                int merged = 0;
                // Batches of 80. For example 200 items go out as 80, 80 and 40.
                for (int offset = 0; offset < itemsToPush.Count; offset += 80)
                {
                    var range = itemsToPush.GetRange(offset, Math.Min(80, itemsToPush.Count - offset));
                    var response = await Session.PatchVaultItemsAsync(operationHistory, vaultRow.Uuid, vaultRow.ContentVersion, range.Select(x => x.Json));
                    var updateTime = DateTimeOffset.Now.ToUnixTimeSeconds();
                    var failedItemsToPull = new List<ItemRow>();
                    // Accepted items take the server's version and become clean. Only items sent
                    // in this batch are matched.
                    foreach (var item in response.UpdatedItemVersions)
                    {
                        var x = range.FirstOrDefault(x => x.Row.Uuid == item.Key);
                        if (x != null)
                        {
                            x.Row.Version = item.Value;
                            x.Row.LocalEditCount = 0;
                            x.Row.RejectedBuildVersion = null;
                            x.Row.RejectionReason = null;
                            // UpdatedAt becomes the current second, or one second later when it
                            // already equals it.
                            if (x.Row.UpdatedAt != updateTime)
                            {
                                x.Row.UpdatedAt = updateTime;
                            }
                            else
                            {
                                x.Row.UpdatedAt = updateTime + 1; // make sure that this item is still considered dirty next time we sync
                            }
                            operationHistory.AddLine($"pushed item: {x.Row.Uuid}");
                        } 
                        else
                        {
                            operationHistory.AddLine($"protocol error: server responded with update of item {item.Key} but client didn't send it.");
                        }
                    }
                    // A rejected item records this build and the reason, so it is skipped until
                    // the build changes or it is edited again.
                    foreach (var item in response.FailedItemReasons)
                    {
                        var x = range.FirstOrDefault(x => x.Row.Uuid == item.Key);
                        if (x != null)
                        {
                            x.Row.RejectedBuildVersion = buildVersion;
                            x.Row.RejectionReason = item.Value;
                            if (x.Row.UpdatedAt != updateTime)
                            {
                                x.Row.UpdatedAt = updateTime;
                            }
                            else
                            {
                                x.Row.UpdatedAt = updateTime + 1; // make sure that this item is still considered dirty next time we sync
                            }
                            operationHistory.AddLine($"sync error: server rejected item {item.Key} with reason {item.Value}");

                            // locking and unlocking an Login item whose website is Universal may cause the item version and hence the SQL trigger increments the sequence numbers
                            // leading to out-of-sync with the server and a stale client edit; the following code fixes the problem by retrieving the item from the server and run a merge different to sync:
                            if (item.Value == "104")
                            {
                                failedItemsToPull.Add(x.Row);
                            }
                        }
                        else
                        {
                            operationHistory.AddLine($"protocol error: server responded with failure of item {item.Key} but client didn't send it");
                        }
                    }
                    operationHistory.AddLine($"batch push complete; updated: {response.UpdatedItemVersions.Count}; failed: {response.FailedItemReasons.Count}; new vault content version: {response.ContentVersion}; success: {response.IsSuccess}");
                    // The vault's content version advances only when the server reports success.
                    if (response.IsSuccess)
                    {
                        vaultRow.ContentVersion = response.ContentVersion;
                    }
                    if (db.SaveChanges() != 0)
                    {
                        hasChanges = true;
                    }

                    // To free memory, it would be better to enumerate the list of items using yield rather than preprocess the list and remove them after each savechanges()
                    // However, the network call of the above PatchVaultItemsAsync() would invalidate the enumerating list and cause runtime error
                    foreach (var row in failedItemsToPull)
                    {
                        // Each queued item is fetched alone. A fetch or decrypt failure skips it
                        // and leaves the recorded rejection.
                        var item = await Session.GetSingleItemAsync(operationHistory, row.Vault.Uuid, row.Uuid);
                        if (item == null)
                        {
                            operationHistory.AddLine($"Failed to retrieve item {row.Uuid} from server.");
                            continue;
                        }
                        if (!vaultKeyById.TryGetValue(row.VaultId, out SymmetricKey vaultKey))
                        {
                            operationHistory.AddLine($"Uninitialized vault key in vault {row.VaultId}.");
                            continue;
                        }
                        var localOverview = vaultKey.DecryptToJson(new Jwe(row.Overview));
                        if (localOverview == null)
                        {
                            operationHistory.AddLine($"Failed to decrypt local overview of item {row.Id} for merge.");
                            continue;
                        }
                        var localDetail = vaultKey.DecryptToJson(new Jwe(row.Details));
                        if (localDetail == null)
                        {
                            operationHistory.AddLine($"Failed to decrypt local detail of item {row.Id} for merge.");
                            continue;
                        }
                        var remoteOverview = vaultKey.DecryptToJson(item.EncryptedOverview);
                        if (remoteOverview == null)
                        {
                            operationHistory.AddLine($"Failed to decrypt remote overview of item {row.Id} for merge.");
                            continue;
                        }
                        var remoteDetail = vaultKey.DecryptToJson(item.EncryptedDetails);
                        if (remoteDetail == null)
                        {
                            operationHistory.AddLine($"Failed to decrypt remote detail of item {row.Id} for merge.");
                            continue;
                        }
                        var localOverviewRam = new OverviewRam(localOverview);
                        var remoteOverviewRam = new OverviewRam(remoteOverview);
                        var localDetailRam = new DetailRam(localDetail);
                        var remoteDetailRam = new DetailRam(remoteDetail);
                        DetailRam stayDetail;
                        OverviewRam stayOverview;
                        // The same timestamp rule as in PullItemsAsync, with ties favouring the
                        // local copy.
                        if (row.UpdatedAt < item.UpdatedAt)
                        {
                            // remote is latest, merge onto remote
                            remoteDetailRam.Merge(localDetailRam, item.UpdatedAt);
                            remoteOverviewRam.Merge(localOverviewRam);
                            stayDetail = remoteDetailRam;
                            stayOverview = remoteOverviewRam;
                        }
                        else
                        {
                            // local is latest, merge onto local
                            localOverviewRam.Merge(remoteOverviewRam);
                            localDetailRam.Merge(remoteDetailRam, row.UpdatedAt);
                            stayOverview = localOverviewRam;
                            stayDetail = localDetailRam;
                        }
                        // The merged row stays dirty, and its rejection is cleared below so the
                        // next pass selects it again.
                        row.LocalEditCount++;
                        row.CategoryUuid = row.CategoryUuid == "001" || item.TemplateUuid == "001" ? "001" : item.TemplateUuid; // never update Login items to another category
                        row.ChangerUuid = item.ChangerUuid;
                        row.CreatedAt = item.CreatedAt;
                        row.Overview = new Jwe(vaultKey.Encrypt(stayOverview.Save(null))).ToJweBytes();
                        row.Details = new Jwe(vaultKey.Encrypt(stayDetail.Save(null))).ToJweBytes();
                        row.FaveIndex = item.FavoriteIndex;
                        row.Trashed = item.IsTrashed ? 1 : 0;
                        row.UpdatedAt = item.UpdatedAt;
                        if (row.UpdatedAt == DateTimeOffset.Now.ToUnixTimeSeconds())
                        {
                            row.UpdatedAt++; // makes sure this item is still dirty next sync
                        }
                        row.Version = item.ItemVersion;
                        row.RejectedBuildVersion = null;
                        row.RejectionReason = null;
                        if (db.SaveChanges() != 0)
                        {
                            hasChanges = true;
                        }
                        // merged counts the items that got through the merge and is what allows
                        // another pass.
                        merged++;
                    }

                    // when the last network call is not successful, the rest of the calls in the pass will fail logically as well,
                    if (!response.IsSuccess)
                    {
                        // A failed batch stops the remaining batches of this pass.
                        break;
                    }
                }
                // Without merges nothing new can succeed in another pass, so the loop ends.
                if (merged == 0)
                {
                    break;
                }
            }

            return hasChanges;
        }

        /// <summary>
        /// Builds the patch JSON for one item. The stored overview and details are embedded as
        /// their encrypted JSON, and the vault key is needed to check icon and document references.
        /// Null means the item is not pushed.
        /// </summary>
        static JObject CreateItemJson(Dictionary<long, SymmetricKey> vaultKeyById, ItemRow itemRow)
        {
            JObject itemOverviewJson = Json.TryParse(itemRow.Overview);
            if (itemOverviewJson == null)
            {
                return null;
            }
            JObject itemDetailsJson = Json.TryParse(itemRow.Details);
            if (itemDetailsJson == null)
            {
                return null;
            }
            // Timestamps are clamped to between 0 and one hour from now. For example a createdAt
            // two days ahead is sent as now plus one hour.
            long timestampLimit = DateTimeOffset.Now.AddHours(1).ToUnixTimeSeconds();
            var jsonPatch = new JObject()
            {
                ["itemVersion"] = itemRow.Version,
                ["encOverview"] = itemOverviewJson,
                ["encDetails"] = itemDetailsJson,
                ["faveIndex"] = itemRow.FaveIndex,
                ["trashed"] = itemRow.Trashed != 0 ? "Y" : "N",
                ["uuid"] = itemRow.Uuid,
                ["templateUuid"] = itemRow.CategoryUuid,
                ["createdAt"] = UnixSeconds.ToDateTimeOffset(Math.Max(0, Math.Min(timestampLimit, itemRow.CreatedAt))),
                ["updatedAt"] = UnixSeconds.ToDateTimeOffset(Math.Max(0, Math.Min(timestampLimit, itemRow.UpdatedAt))),
            };
            // encryptedBy comes from the overview's "kid", or from the details' "kid" when the
            // overview has none.
            jsonPatch["encryptedBy"] = itemOverviewJson["kid"] ?? itemDetailsJson["kid"];
            // fileReferences
            var fileReferences = new JArray();
            #region 1. item icon as a file reference
            // An item in a vault without a key is not pushed.
            if (!vaultKeyById.TryGetValue(itemRow.VaultId, out SymmetricKey vaultKey))
            {
                return null;
            }
            JObject itemOverview = vaultKey.DecryptToJson(new Jwe(itemOverviewJson));
            // An icon reference is added only when the overview has a file id and a readable
            // signing key. The signature covers the key id, file id, item uuid and item version
            // concatenated in that order.
            if (itemOverview?["icons"] is JObject icons && icons["detail"] is JObject icon && Json.GetString(icon, "fileId") is string fileId && SymmetricKey.FromJson(icon["signingKey"] as JObject) is SymmetricKey symmetricKey)
            {
                var data = $"{symmetricKey.Id}{fileId}{itemRow.Uuid}{itemRow.Version}".ToBytesFromUtf8();
                var fileSignature = Cryptography.HmacSha256(symmetricKey.KeyMaterial, data).ToBase64UrlEncoded();
                var fileReference = new JObject()
                {
                    ["fileId"] = fileId,
                    ["signature"] = fileSignature,
                };
                fileReferences.Add(fileReference);
            }
            #endregion
            #region 2. document as a file reference
            // Category "006" items that have documentAttributes must carry a document id and
            // signing key, otherwise the whole item is held back.
            if (itemRow.CategoryUuid == "006")
            {
                var itemDetails = vaultKey.DecryptToJson(new Jwe(itemDetailsJson));
                if (itemDetails == null)
                {
                    return null;
                }
                if (itemDetails["documentAttributes"] is JObject documentAttributes)
                {
                    if (Json.GetString(documentAttributes, "documentId") is not string documentId)
                    {
                        return null;
                    }
                    if (SymmetricKey.FromJson(documentAttributes["signingKey"] as JObject) is not SymmetricKey documentSigningKey)
                    {
                        return null;
                    }
                    // The same concatenation as for the icon, so both signatures change whenever
                    // the item version changes.
                    var data = $"{documentSigningKey.Id}{documentId}{itemRow.Uuid}{itemRow.Version}".ToBytesFromUtf8();
                    var fileSignature = Cryptography.HmacSha256(documentSigningKey.KeyMaterial, data).ToBase64UrlEncoded();
                    var fileReference = new JObject()
                    {
                        ["fileId"] = documentId,
                        ["signature"] = fileSignature,
                    };
                    fileReferences.Add(fileReference);
                }
            }
            #endregion
            if (fileReferences.Count > 0)
            {
                jsonPatch["fileReferences"] = fileReferences;
            }
            return jsonPatch;
        }

        #region 7. AVATARS
        /// <summary>
        /// Fetches account, user and vault avatars that differ from the images currently in memory.
        /// Nothing is fetched when the row has no base avatar URL.
        /// </summary>
        async Task PullAvatarsAsync(OperationHistory operationHistory, Db db, AccountRow accountRow)
        {
            if (!string.IsNullOrEmpty(accountRow.BaseAvatarUrl))
            {
                if (AccountImage?.Uuid != accountRow.TeamAvatar)
                {
                    await PullAvatarAsync(operationHistory, db, accountRow, accountRow.TeamAvatar);
                }
                if (UserImage?.Uuid != accountRow.UserAvatar)
                {
                    await PullAvatarAsync(operationHistory, db, accountRow, accountRow.UserAvatar);
                }
                foreach (var vaultRow in accountRow.Vaults)
                {
                    // Vault avatars need the in-memory vault and its key to decrypt the
                    // attributes; vaults without them are skipped.
                    if (App.Current.Workspace.GetVault(vaultRow.Id) is WorkspaceVault vault && vault.VaultKey?.DecryptToJson(new Jwe(vaultRow.EncAttrs)) is JObject vaultAttributesJson)
                    {
                        var vaultAttributes = new VaultAttributes(vaultAttributesJson);
                        if (vault.VaultImage?.Uuid != vaultAttributes.Avatar)
                        {
                            await PullAvatarAsync(operationHistory, db, accountRow, vaultAttributes.Avatar);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Downloads one avatar unless it is empty or already stored. The content is saved through
        /// The.Database.PostAvatar from the download callback.
        /// </summary>
        private async Task PullAvatarAsync(OperationHistory operationHistory, Db db, AccountRow accountRow, string avatar)
        {
            if (!string.IsNullOrEmpty(avatar))
            {
                var existingContent = WorkspaceData.Database.GetAvatar(accountRow.Id, avatar);
                if (existingContent == null)
                {
                    // The URL is the base avatar URL, the account uuid and the avatar joined with
                    // "/".
                    await Session.PullFileAsync(operationHistory, $"{accountRow.BaseAvatarUrl}/{accountRow.AccountUuid}/{avatar}", null, null, (byte[] content) =>
                    {
                        The.Database.PostAvatar(accountRow.Id, avatar, content, DateTimeOffset.Now.ToUnixTimeSeconds());
                    });
                }
            }
        }
        #endregion

        /// <summary>
        /// Reports item usage rows in batches of 80. Only batches the server accepted are marked as
        /// reported, so failed ones are retried on a later sync.
        /// </summary>
        async Task PushUsageAsync(OperationHistory operationHistory, Db db)
        {
            List<ItemUsageRow> usageRows = await The.Database.GetUsageRowsAsync(AccountId);
            if (usageRows.Count == 0)
            {
                return;
            }
            List<ItemUsageRow> successfulPush = new List<ItemUsageRow>();
            try
            {
                for (int i = 0; i < usageRows.Count; i += 80)
                {
                    var range = usageRows.GetRange(i, Math.Min(80, usageRows.Count - i));
                    if (await Session.PostUsageAsync(operationHistory, new JArray(range.Select(x => CreateUsageJson(x)))))
                    {
                        successfulPush.AddRange(range);
                    }
                }
            }
            finally
            {
                operationHistory.Add("usage reported", successfulPush.Count);
                if (successfulPush.Count != usageRows.Count)
                {
                    operationHistory.Add("failed usage report", usageRows.Count - successfulPush.Count);
                }
                // The finally block marks accepted rows even when a later batch throws.
                foreach (var item in successfulPush)
                { // don't delete the rows in case another process or thread has updated them during the report
                    // Each reported vault and item pair has its local_edit_count reset to 0
                    // through a parameterized update.
                    db.Database.ExecuteSqlRaw("UPDATE item_usage SET local_edit_count=0 WHERE account_id={0} AND vault_uuid={1} AND item_uuid={2}", new object[] { AccountId, item.VaultUuid, item.ItemUuid });
                }
            }
        }

        /// <summary>
        /// lastUsedAt is sent as UTC in round-trip "O" format. It is omitted when
        /// UnixSeconds.ToDateTimeOffset returns null.
        /// </summary>
        static JObject CreateUsageJson(ItemUsageRow row)
        {
            var jsonObject = new JObject
            {
                ["vaultUuid"] = row.VaultUuid,
                ["itemUuid"] = row.ItemUuid,
                ["lastUsedVersion"] = row.LastVersion,
            };
            DateTimeOffset? lastUsedAt = UnixSeconds.ToDateTimeOffset(row.LastUsedAt);
            if (lastUsedAt != null)
            {
                jsonObject["lastUsedAt"] = lastUsedAt.Value.UtcDateTime.ToString("O");
            }
            return jsonObject;
        }

        /// <summary>
        /// Syncs each local "L" vault whose attributes decrypt and name an existing folder with
        /// both keys. A watcher is started for the folder before reading it.
        /// </summary>
        void RunLocal(Db db, AccountRow accountRow)
        {
            foreach (VaultRow vaultRow in accountRow.Vaults.Where(x => x.Type == "L"))
            {
                // get the vault
                if (App.Current.Workspace.GetVault(vaultRow.Id) is WorkspaceVault vault && vault.VaultKey != null && vault.VaultKey.DecryptToJson(new Jwe(vaultRow.EncAttrs)) is JObject vaultAttributesJson)
                {
                    VaultAttributes vaultAttributes = new VaultAttributes(vaultAttributesJson);
                    // vault folder and keys are valid
                    if (vaultAttributes.LocalFolderPath != null && vaultAttributes.LocalMasterKey != null && vaultAttributes.LocalOverviewKey != null && Directory.Exists(vaultAttributes.LocalFolderPath))
                    {
                        RunWatcher(vault.VaultId, vaultAttributes.LocalFolderPath);
                        SyncLocalVault(db, vault, vaultAttributes);
                    }
                }
            }
        }

        /// <summary>
        /// One watcher per vault id for the life of the process. A later call with a different path
        /// keeps the original watcher.
        /// </summary>
        private static void RunWatcher(long vaultId, string path)
        {
            if (!FileSystemWatchersByVaultId.TryGetValue(vaultId, out VaultFolderWatcher vaultFolderWatcher))
            {
                vaultFolderWatcher = new VaultFolderWatcher(vaultId, path);
                FileSystemWatchersByVaultId.Add(vaultId, vaultFolderWatcher);
            }
        }

        /// <summary>
        /// Reads the whole folder, then adds new rows and updates existing rows matched by uuid.
        /// Timing and counts go to the history, and saving is left to the caller.
        /// </summary>
        static void SyncLocalVault(Db db, WorkspaceVault vault, VaultAttributes vaultAttributes)
        {
            var operationHistory = new OperationHistory($"sync local vault #{vault.VaultId}");
            var sw = Stopwatch.StartNew();
            var opvFolder = new OpvFolder(vaultAttributes.LocalFolderPath, vaultAttributes.LocalOverviewKey, vaultAttributes.LocalMasterKey);
            opvFolder.Read();
            operationHistory.AddLine($"read {opvFolder.Items.Count:n0} items from folder {sw.Elapsed.TotalSeconds:n3} sec.");
            sw.Restart();
            var itemRows = db.Items.Where(i => i.VaultId == vault.VaultId).ToList();
            operationHistory.AddLine($"read {itemRows.Count:n0} items from database {sw.Elapsed.TotalSeconds:n3} sec.");
            sw.Restart();
            int added = 0;
            int merged = 0;
            foreach (var opvItem in opvFolder.Items)
            {
                // Items whose category is unknown to the account are logged and skipped.
                var category = vault.WorkspaceAccount.TryGetCategory(opvItem.CategoryUuid);
                if (category != null)
                {
                    var existingItemRow = itemRows.FirstOrDefault(x => x.Uuid == opvItem.ItemUuid);
                    // Returned rows are new rows, including document items. An existing row is
                    // updated in place and not returned.
                    foreach (var itemRow in CreateLocalItemRow(opvFolder, vault, category, opvItem, existingItemRow, ref merged))
                    {
                        added++;
                        itemRows.Add(itemRow);
                        db.Items.Add(itemRow);
                    }
                }
                else
                {
                    operationHistory.AddLine($"failed to find category {opvItem.CategoryUuid} for item {opvItem.ItemUuid}");
                }
            }
            operationHistory.AddLine($"added {added:n0} items, merged {merged:n0} items in {sw.Elapsed.TotalSeconds:n3} sec.");
            operationHistory.Flush(true);
        }

        /// <summary>
        /// Builds or updates the row for one folder item, plus any document items made from its
        /// attachments. merged counts existing rows that were updated.
        /// </summary>
        static List<ItemRow> CreateLocalItemRow(OpvFolder opvFolder, WorkspaceVault vault, WorkspaceCategory category, OpvItem opvItem, ItemRow existingItemRow, ref int merged)
        {
            var itemRowList = new List<ItemRow>();
            // tag
            opvFolder.TagFromFolder.TryGetValue(opvItem.FolderUuid ?? "", out string folderTag);
            // overview
            var overview = Import1Pif.CreateOverview(null, null, opvItem.OverviewJson, null, tags =>
            {
                if (!string.IsNullOrWhiteSpace(folderTag))
                {
                    tags.Add(folderTag);
                }
            });
            // details
            var details = Import1Pif.CreateDetails(category, null, opvItem.DetailsJson);
            // decryption methods
            var opdatas = new List<Func<byte[], byte[]>>
            {
                x => opvItem.ItemKey.GetOpdata01(x),
                x => opvFolder.OverviewKey.GetOpdata01(x),
            };
            // Backup keys from the details are added as further decryption attempts for
            // attachments. Keys that fail to parse are left out.
            foreach (var value in Json.GetArray<JToken>(opvItem.DetailsJson, "backupKeys"))
            {
                var backupKey = OpvKey.CreateFromBytes(value.ToString().ToBytesFromBase64());
                if (backupKey != null)
                {
                    opdatas.Add(x => backupKey.GetOpdata01(x));
                }
            }
            // update?
            var itemUuid = existingItemRow?.Uuid ?? opvItem.ItemUuid;
            // An existing row with the same UpdatedAt returns an empty list and is left untouched.
            if (existingItemRow != null)
            {
                if (existingItemRow.UpdatedAt != opvItem.UpdatedAt)
                { // needs update
                    // When both sides changed, the stored copy and the folder copy are merged. Any
                    // decrypt or missing-JSON failure returns without changes.
                    if (existingItemRow.LocalEditCount != 0)
                    { // both sides edited, requires a merge
                        var existingOverview = vault.VaultKey.DecryptToJson(new Jwe(existingItemRow.Overview));
                        if (existingOverview == null)
                        {
                            return itemRowList;
                        }
                        var existingDetails = vault.VaultKey.DecryptToJson(new Jwe(existingItemRow.Details));
                        if (existingDetails == null)
                        {
                            return itemRowList;
                        }
                        var importOverview = opvItem.OverviewJson;
                        if (importOverview == null)
                        {
                            return itemRowList;
                        }
                        var importDetails = opvItem.DetailsJson;
                        if (importDetails == null)
                        {
                            return itemRowList;
                        }
                        OverviewRam existingOverviewRam = new OverviewRam(existingOverview);
                        OverviewRam importOverviewRam = new OverviewRam(importOverview);
                        DetailRam existingDetailsRam = new DetailRam(existingDetails);
                        DetailRam importDetailsRam = new DetailRam(importDetails);
                        DetailRam mergedDetails;
                        OverviewRam mergedOverview;
                        // Equal timestamps cannot reach here, so the folder copy wins only when
                        // strictly newer.
                        bool useRemote = existingItemRow.UpdatedAt < opvItem.UpdatedAt;
                        if (useRemote)
                        { // remote is more recent
                            importDetailsRam.Merge(existingDetailsRam, opvItem.UpdatedAt);
                            importOverviewRam.Merge(existingOverviewRam);
                            mergedDetails = importDetailsRam;
                            mergedOverview = importOverviewRam;
                        }
                        else
                        { // local is more recent (this is the most likely scenario)
                            existingOverviewRam.Merge(importOverviewRam);
                            existingDetailsRam.Merge(importDetailsRam, existingItemRow.UpdatedAt);
                            mergedOverview = existingOverviewRam;
                            mergedDetails = existingDetailsRam;
                        }
                        overview = mergedOverview.Save(null);
                        details = mergedDetails.Save(null);
                        existingItemRow.LocalEditCount++;
                    }
                    // Counts every existing row that gets updated, whether or not a merge was
                    // needed.
                    merged++;
                }
                else
                {
                    return itemRowList;
                }
            }
            // Document items are created from the attachments using the final overview and
            // details, under the item's uuid and title.
            foreach (var documentItemRow in FolderVaultImport.CreateDocumentsFromAttachments(vault, opvFolder.Attachments, opdatas, details, overview, null, itemUuid, Json.GetString(overview, "title")))
            {
                itemRowList.Add(documentItemRow);
            }
            // icon
            var iconBytes = Json.GetString(opvItem.OverviewJson, "icon").ToBytesFromBase64();
            FolderVaultImport.ImportCustomIcon(vault, category, itemUuid, iconBytes, overview);
            // item
            var now = DateTimeOffset.Now.ToUnixTimeSeconds();
            var localItemRow = existingItemRow ?? new ItemRow
            {
                Uuid = itemUuid,
                VaultId = vault.VaultId,
            };
            localItemRow.CategoryUuid = opvItem.CategoryUuid;
            // Zero timestamps from the folder are replaced with the current time.
            localItemRow.CreatedAt = opvItem.CreatedAt != 0 ? opvItem.CreatedAt : now;
            localItemRow.UpdatedAt = opvItem.UpdatedAt != 0 ? opvItem.UpdatedAt : now;
            localItemRow.FaveIndex = opvItem.FaveIndex;
            localItemRow.Trashed = opvItem.IsTrashed ? 1 : 0;
            localItemRow.Overview = new Jwe(vault.VaultKey.Encrypt(overview.ToString(Formatting.None))).ToJweBytes();
            localItemRow.Details = new Jwe(vault.VaultKey.Encrypt(details.ToString(Formatting.None))).ToJweBytes();
            // Raised for both new and updated rows, marking them as locally edited.
            localItemRow.LocalEditCount++;
            if (existingItemRow == null)
            {
                itemRowList.Add(localItemRow);
            }
            return itemRowList;
        }

        /// <summary>
        /// Background thread per watched folder that starts a sync of the vault's account after
        /// file writes.
        /// </summary>
        private sealed class VaultFolderWatcher
        {
            public readonly string Path;
            private readonly long VaultId;
            private readonly Thread Thread;

            public VaultFolderWatcher(long vaultId, string path)
            {
                VaultId = vaultId;
                Path = path;
                // Marked as a background thread so it does not keep the process alive.
                Thread = new Thread(WatcherThread)
                {
                    Name = "Watcher for " + path,
                    IsBackground = true,
                };
                Thread.Start();
            }

            private void WatcherThread()
            {
                // Only LastWrite changes, including those in subdirectories, wake the wait.
                using (var watcher = new FileSystemWatcher(Path) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.LastWrite })
                {
                    // Without a timeout argument the wait has no limit, so the loop ends through
                    // the break below.
                    while (!watcher.WaitForChanged(WatcherChangeTypes.All).TimedOut)
                    {
                        The.Console.Info("detected changes in local vault folder, starting sync in 5 seconds");
                        // The 5-second pause lets a burst of writes settle before the sync starts.
                        System.Threading.Thread.Sleep(5000);
                        var vault = App.Current.Workspace.GetVault(VaultId);
                        // A vault that is no longer in the workspace ends the watcher thread.
                        if (vault == null)
                        {
                            break;
                        }
                        // StartSync collapses repeated requests, so changes detected during a
                        // running sync lead to one more pass.
                        vault.WorkspaceAccount.StartSync();
                    }
                }
            }
        }
        #endregion
    }
}
