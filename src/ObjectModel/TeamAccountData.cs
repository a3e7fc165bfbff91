/*
 * Keeps a team account's in-memory state (keysets, templates, vaults, email and server) in line
 * with the local database and the server, and signs the account in. AuthorizeAsync loops on a
 * server lookup that sends the device UUID and the decrypted secret key, and it handles each
 * lookup status in turn. When the email or domain has changed, it writes the new values and runs
 * the lookup again. Otherwise AuthorizeAndGetNotifierUrlAsync runs the SRP exchange, sets the
 * session keys and returns the notifier URL that the listener then uses. RefreshFromDatabaseAsync
 * and RefreshAfterSyncAsync reload the account row with its billing and vaults, create or refresh
 * a TeamVaultData for each vault row, and remove this account's vaults that the row no longer
 * lists. The login is decrypted with the app lock key on each use; if that fails, keysets stay
 * unloaded and sign-in stops.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.Rams;
using TalroNix.OnePassword.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel
{
    internal class TeamAccountData : AccountData
    {
        /// <summary>
        /// Remembered so that AlertAccountConnectionTrouble adds this banner at most once while it
        /// is still in the banner list; a new one is made only after it has been removed.
        /// </summary>
        private Banner AuthErrorBanner;
        /// <summary>
        /// Created per account in the constructor, handed the notifier URL after each successful
        /// sign-in, and disposed in Dispose.
        /// </summary>
        private readonly AccountNotificationsListener NotificationsListener;

        public string BaseAvatarUrl { get; private set; }
        public AccountEncryptedLogin EncryptedLogin { get; }
        public TeamSession Session { get; }
        public AccountEncryption Encryption { get; }
        public bool IsSyncRequired { get; set; } = true;

        /// <summary>
        /// Keyed by template UUID and filled through GetOrCreateTemplate, so a reload updates
        /// existing template objects in place instead of replacing them.
        /// </summary>
        public Dictionary<string, TeamTemplate> Templates = new Dictionary<string, TeamTemplate>();

        public TeamAccountData(AccountRow row) : base(row)
        {
            NotificationsListener = The.CreateTeamAccountNotificationsListener(row.Id);
            BaseAvatarUrl = row.BaseAvatarUrl;
            // Kept encrypted; every user of the login decrypts it again with the current app lock
            // key.
            EncryptedLogin = AccountEncryptedLogin.TryCreate(row.EncLogin);
            // The session of the workspace's account of the same row: one session per account.
            Session = App.Current.Workspace.GetAccount(row.Id)?.Session;
            Encryption = new AccountEncryption();
        }

        /// <summary>
        /// Reloads keysets and templates, then makes the vault manager match the vault rows of this
        /// account. When refreshScreen is true, it also resets the item manager so that items are
        /// shown again.
        /// </summary>
        public async Task RefreshFromDatabaseAsync(bool refreshScreen)
        {
            await LoadKeysetsAsync();
            await LoadTemplatesAsync();

            // Starts with every vault of this account that is now loaded; each one still present
            // in the database is struck off, and whatever is left is removed after the loop.
            var vaultsToRemove = The.VaultManager.GetVaultDataSnapshot().Where(x => x.Account.Id == Id).ToList();
            var vaultsToLoad = new List<VaultData>();

            // The query runs on the thread pool, and the context is disposed inside it, so the
            // caller gets detached rows with billing, vaults and vault access already included.
            var accountRow = await Task.Run(() =>
            {
                using (var db = new LocalContext())
                {
                    return db.Accounts
                        .Include(x => x.AccountBilling)
                        .Include(x => x.Vaults)
                        .ThenInclude(x => x.VaultAccess)
                        .FirstOrDefault(x => x.Id == Id);
                }
            });

            var isFrozenAccount = IsFrozenAccount(accountRow);

            foreach (var vaultRow in accountRow.Vaults)
            {
                // The vault is new to this account when its slot in the vault manager holds no
                // TeamVaultData yet.
                var vault = The.VaultManager[vaultRow.Id];
                var vaultData = vault.Data as TeamVaultData;
                var isNewVault = vaultData == null;

                if (isNewVault)
                {
                    vaultData = new TeamVaultData(vaultRow);
                }
                else
                {
                    // Removing this instance from the list keeps the vault from being deleted
                    // after the loop.
                    vaultsToRemove.Remove(vaultData);
                }

                // Refresh runs before a new vault's data is assigned, so the vault manager never
                // holds a TeamVaultData that has not been filled from its row.
                vaultData.Refresh(vaultRow, isFrozenAccount);

                if (isNewVault)
                {
                    vault.Data = vaultData;
                }

                vaultsToLoad.Add(vaultData);
            }

            foreach (var vault in vaultsToRemove)
            {
                The.VaultManager.Remove(vault.Id);
            }

            if (refreshScreen)
            {
                The.ItemManager.Reset();
            }
        }

        /// <summary>
        /// Returns true only after a full sign-in has set the session keys and started the
        /// notification listener. Every failure returns false, and some of them also show a banner
        /// or delete the local account. The loop runs again only after an email or domain change
        /// has been saved.
        /// </summary>
        public async Task<bool> AuthorizeAsync(bool alertConnectionTrouble)
        {
            if (The.AppLock.IsLocked)
            {
                return false;
            }

            LookupResult lookupResult = null;
            var operationHistory = new OperationHistory($"authorize account #{Id}");

            while (true)
            {
                // The password is not needed for the lookup. If the login can't be decrypted, the
                // secret key argument is null.
                lookupResult = await Session.GetAuthAsync(operationHistory, Email, await GetDeviceUuidAsync(), null, EncryptedLogin.TryDecrypt(The.AppLock.AppKey)?.SecretKey);

                if (lookupResult.Status == LookupStatus.UserDeleted)
                {
                    DeleteAccount($"Your 1Password account {Title} has been deleted and can not longer be accessed. Please contact your administrator for more information.");

                    return false;
                }

                if (lookupResult.Status == LookupStatus.DeprecatedApi)
                {
                    The.AppHost.RunOnUIThread(() =>
                    {
                        // The banner is compared by its text, so repeated lookups with this status
                        // add the update banner only once.
                        if (The.BannerManager.Banners.All(x => !object.Equals("1Password is out of date and needs to be updated to continue working with your account. Click here to install the latest version.", x.Content)))
                        {
                            var banner = new Banner(actionAsync: async () =>
                            {
                                The.AppHost.ShowSettings(SettingsTabs.Update);
                                await Task.Yield();
                            })
                            {
                                Content = "1Password is out of date and needs to be updated to continue working with your account. Click here to install the latest version.",
                                Style = BannerStyle.Error
                            };

                            The.BannerManager.Banners.Add(banner);
                        }
                    });

                    return false;
                }

                // The account state "S" means suspended. The stored state is written only when it
                // differs from the lookup. For example, stored "S" with a lookup of Ok calls
                // Suspend(false), which writes "A", then reloads the accounts and goes on to sign
                // in.
                var wasSuspended = AccountState == "S";
                if (wasSuspended != (lookupResult.Status == LookupStatus.UserSuspended))
                {
                    Suspend(lookupResult.Status == LookupStatus.UserSuspended);

                    The.ItemManager.Reset();
                    The.AppHost.RunOnUIThread(async () =>
                    {
                        await The.AccountManager.ReloadAccountsAsync(false);
                        await The.Router.SetDestinationAsync("op://show");
                    });
                }

                if (lookupResult.Status == LookupStatus.UserSuspended)
                {
                    The.AppHost.RunOnUIThread(() =>
                    {
                        var errorString = $"Your 1Password account {Title} has been suspended and can not currently be accessed. Please contact your administrator for more information.";
                        if (The.BannerManager.Banners.All(x => !object.Equals(errorString, x.Content)))
                        {
                            var banner = new Banner
                            {
                                Content = errorString,
                                Style = BannerStyle.Error
                            };

                            The.BannerManager.Banners.Add(banner);
                        }
                    });

                    return false;
                }

                if (lookupResult.Status is LookupStatus.Unknown)
                {
                    Logger.LogError("Failed to lookup!");

                    return false;
                }

                // Deletes the local account row and this device's UUID entry, then shows the
                // message.
                if (lookupResult.Status is LookupStatus.DeviceDeleted)
                {
                    DeleteAccount($"Your 1Password account {Title} has been removed because this device has been de-authorized.");

                    return false;
                }

                // An unknown device is registered once and the lookup is repeated; the new result
                // still has to pass the Ok check below.
                if (lookupResult.Status is LookupStatus.UnknownDevice)
                {
                    if (!await RegisterAsync())
                    {
                        Logger.LogError("Failed to register device!");

                        if (alertConnectionTrouble)
                        {
                            AlertAccountConnectionTrouble();
                        }

                        return false;
                    }

                    lookupResult = await Session.GetAuthAsync(operationHistory, Email, await GetDeviceUuidAsync(), null, EncryptedLogin.TryDecrypt(The.AppLock.AppKey)?.SecretKey);
                }

                if (lookupResult.Status is not LookupStatus.Ok)
                {
                    Logger.LogError("Failed to pre-authorize!");

                    if (alertConnectionTrouble)
                    {
                        AlertAccountConnectionTrouble();
                    }

                    return false;
                }

                Logger.LogInformation("A{accountId} session id {sessionId}, lookup is {lookupStatus}.", Id, Session.SessionId, lookupResult.Status);

                // Decrypted again here because the password is needed for SRP. A null login stops
                // sign-in with the same alert used for connection trouble.
                var accountLogin = EncryptedLogin.TryDecrypt(The.AppLock.AppKey);
                if (accountLogin == null)
                {
                    if (alertConnectionTrouble)
                    {
                        AlertAccountConnectionTrouble();
                    }

                    return false;
                }

                var isEmailChanged = lookupResult.NewEmail != null && lookupResult.NewEmail != Email;
                // The domain is compared with the first label of the current host, ignoring case.
                // For a host "x.y.z" that label is "x": a new domain "X" counts as unchanged,
                // while "w" counts as a change.
                var isDomainChanged = lookupResult.NewDomain != null && !string.Equals(lookupResult.NewDomain, Uri.Host.Split('.')[0], StringComparison.OrdinalIgnoreCase);

                if (isEmailChanged || isDomainChanged)
                {
                    using (var db = new LocalContext())
                    {
                        var row = db.Accounts.FirstOrDefault(x => x.Id == Id);

                        if (row == null)
                        {
                            Logger.LogCritical($"Account row not found.");

                            return false;
                        }

                        if (isEmailChanged)
                        {
                            Logger.LogInformation($"Account email is changed.");

                            row.UserEmail = lookupResult.NewEmail;
                            Email = row.UserEmail;
                        }

                        if (isDomainChanged)
                        {
                            Logger.LogInformation($"Account domain is changed.");

                            var ub = new UriBuilder(row.Server);
                            var hostParts = ub.Host.Split(new [] {'.'});
                            if (hostParts.Length == 0)
                            {
                                Logger.LogCritical($"Account domain is short form.");

                                row.Server = lookupResult.NewDomain;

                                return false;
                            }

                            hostParts[0] = lookupResult.NewDomain;
                            ub.Host = string.Join(".", hostParts);
                            row.Server = ub.Uri.ToString();

                            Uri = new Uri(row.Server);
                            Session.UpdateServer(Uri.ToString());
                        }

                        // Both changes are saved together. Because the device UUID key is built
                        // from Uri and Email, after a change the next lookup reads a different key
                        // and may create and store a new UUID.
                        db.SaveChanges();
                    }

                    // Retry the authorization process!
                    continue;
                }

                // The SRP math and the sign-in requests run on the thread pool.
                var notifierUrl = await Task.Run(async () =>
                {
                    return await AuthorizeAndGetNotifierUrlAsync(lookupResult.UserAuthorization, Email, accountLogin.Password, accountLogin.SecretKey);
                });

                NotificationsListener.NotifierUrl = notifierUrl;
                if (NotificationsListener.NotifierUrl is null)
                {
                    if (alertConnectionTrouble)
                    {
                        AlertAccountConnectionTrouble();
                    }

                    return false;
                }

                // The listener connects in the background, so authorization does not block on
                // notifications.
                NotificationsListener.Listen(operationHistory, true);

                // Records the sign-in time as Unix seconds on the account row, if the row still
                // exists.
                await Task.Run(() =>
                {
                    using (var db = new LocalContext())
                    {
                        var row = db.Accounts.FirstOrDefault(x => x.Id == Id);

                        if (row != null)
                        {
                            row.LastAuthAt = DateTimeOffset.Now.ToUnixTimeSeconds();

                            db.SaveChanges();
                        }
                    }
                });

                break;
            }

            return true;
        }

        /// <summary>
        /// The listener is disposed only on the first call, before the base class marks the object
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                NotificationsListener?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Applies only the account, keyset and vault changes that the activity flags, using a
        /// fresh copy of the account row. It then calls RefreshFromDatabaseAsync(true), which
        /// reloads keysets and templates, refreshes every vault of the account and resets the item
        /// manager.
        /// </summary>
        public async Task RefreshAfterSyncAsync(AccountSyncActivity activity)
        {
            var accountRow = await Task.Run(() =>
            {
                using (var db = new LocalContext())
                {
                    return db.Accounts
                        .Include(x => x.AccountBilling)
                        .Include(x => x.Vaults)
                        .ThenInclude(x => x.VaultAccess)
                        .FirstOrDefault(x => x.Id == Id);
                }
            });

            if (activity.IsAccountChanged)
            {
                Title = accountRow.TeamName;
                UserName = $"{accountRow.UserFirstName} {accountRow.UserLastName}";
                AccountUuid = accountRow.AccountUuid;
                BaseAvatarUrl = accountRow.BaseAvatarUrl;
            }

            if (activity.IsKeysetChanged)
            {
                await LoadKeysetsAsync();
            }

            if (activity.AreTemplatesChanged)
            {
            }

            var vaultsToRemove = The.VaultManager.GetVaultDataSnapshot().Where(x => x.Account.Id == Id).ToList();
            var isFrozenAccount = IsFrozenAccount(accountRow);

            foreach (var vaultRow in accountRow.Vaults)
            {
                var vault = The.VaultManager[vaultRow.Id];
                var vaultData = vault.Data as TeamVaultData;
                var isNewVault = vaultData == null;

                // A new vault is always refreshed, while an existing vault is refreshed only when
                // the activity reports vault changes.
                bool mustRefreshVault;
                if (isNewVault)
                {
                    vaultData = new TeamVaultData(vaultRow);
                    mustRefreshVault = true;
                }
                else
                {
                    vaultsToRemove.Remove(vaultData);
                    mustRefreshVault = activity.IsVaultChanged;
                }

                if (mustRefreshVault)
                {
                    vaultData.Refresh(vaultRow, isFrozenAccount);
                }

                if (isNewVault)
                {
                    vault.Data = vaultData;
                }
            }

            foreach (var vault in vaultsToRemove)
            {
                The.VaultManager.Remove(vault.Id);
            }

            await RefreshFromDatabaseAsync(true);
        }

        /// <summary>
        /// A null UUID yields null and nothing is added. Otherwise the template for the UUID is
        /// returned, and it is created and stored on first use.
        /// </summary>
        private TeamTemplate GetOrCreateTemplate(string templateUuid)
        {
            if (templateUuid is null)
            {
                return null;
            }

            var template = Templates.GetValueOrDefault(templateUuid);
            if (template is null)
            {
                template = new TeamTemplate(templateUuid);
                Templates[template.Uuid] = template;
            }

            return template;
        }

        /// <summary>
        /// Removes the account row and the stored device UUID in one SaveChanges, so adding the
        /// account again later gets a new device UUID. The UI then reloads accounts, goes to the
        /// show destination and displays the message as an error banner.
        /// </summary>
        private void DeleteAccount(string message)
        {
            using (var db = new LocalContext())
            {
                var account = db.Accounts.FirstOrDefault(x => x.Id == Id);
                if (account != null)
                {
                    db.Accounts.Remove(account);
                }

                var deviceUuidKey = GetDeviceUuidKey();
                var deviceUuid = db.Config.FirstOrDefault(x => x.Name == deviceUuidKey);
                if(deviceUuid != null)
                {
                    db.Config.Remove(deviceUuid);
                }

                db.SaveChanges();
            }

            The.ItemManager.Reset();
            The.AppHost.RunOnUIThread(async () =>
            {
                await The.AccountManager.ReloadAccountsAsync(false);
                await The.Router.SetDestinationAsync("op://show");

                var banner = new Banner
                {
                    Content = message,
                    Style = BannerStyle.Error
                };

                The.BannerManager.Banners.Add(banner);
            });
        }

        /// <summary>
        /// Writes "S" or "A" to the stored account state. Suspending also removes all of the
        /// account's vaults from the vault manager. If the row is missing, nothing changes.
        /// </summary>
        private void Suspend(bool isSuspended)
        {
            using (var db = new LocalContext())
            {
                var account = db.Accounts.FirstOrDefault(x => x.Id == Id);
                if(account != null)
                {
                    account.AccountState = isSuspended ? "S" : "A";

                    if (isSuspended)
                    {
                        The.VaultManager.RemoveByAccountId(Id);
                    }

                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Decrypts this account's keysets with the email, password and secret key. A warning is
        /// logged unless every row gave a key and there was at least one row: 4 of 4 is logged as
        /// information, while 3 of 4 or 0 of 0 is logged as a warning.
        /// </summary>
        private async Task LoadKeysetsAsync()
        {
            var sw = Stopwatch.StartNew();
            var keysetRows = await Task.Run(() =>
            {
                using (var db = new LocalContext())
                {
                    return db.Keysets.Where(x => x.AccountId == Id).ToList();
                }
            });

            // If the login can't be decrypted, no keys are loaded, and the count comparison below
            // logs the shortfall.
            var teamLogin = EncryptedLogin.TryDecrypt(The.AppLock.AppKey);
            if (teamLogin != null)
            {
                Encryption.Load(keysetRows, Email, teamLogin.Password, teamLogin.SecretKey);
            }

            if (Encryption.KeyCount == keysetRows.Count && Encryption.KeyCount != 0)
            {
                Logger.LogInformation("Decrypted {decrypted:n0} keys in {ms}ms.", Encryption.KeyCount, sw.ElapsedMilliseconds);
            }
            else
            {
                Logger.LogWarning("Decrypted {decrypted:n0}/{total:n0} keys in {ms}ms.", Encryption.KeyCount, keysetRows.Count, sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// The context is created outside the thread-pool lambda and disposed only after the await,
        /// so it outlives the query. JSON that is missing or fails to parse passes null contents
        /// and localization to CreateSampleItemDetailsJson.
        /// </summary>
        private async Task LoadTemplatesAsync()
        {
            using (var db = new LocalContext())
            {
                var rows = await Task.Run(() =>
                {
                    return db.Categories.Where(x => x.AccountId == Id).ToList();
                });

                foreach (var row in rows)
                {
                    var json = Json.TryParse(row.Json);
                    var template = GetOrCreateTemplate(row.Uuid);

                    template.SingularName = row.SingularName;
                    template.PluralName = row.PluralName;
                    template.SampleItemDetailsJson = TeamTemplate.CreateSampleItemDetailsJson(row.Uuid, json?.SelectToken("attrs.contents") as JArray, json?.SelectToken("attrs.localization") as JObject);
                }
            }
        }

        /// <summary>
        /// The UUID is created once for each server and email pair and then persisted, so later
        /// calls return the same value.
        /// </summary>
        private async Task<string> GetDeviceUuidAsync()
        {
            var deviceUuidKey = GetDeviceUuidKey();

            var uuid = await Config.One.GetAsync(deviceUuidKey);
            if (uuid == null)
            {
                uuid = Uuid.CreateShort();

                await Config.One.SetAsync(deviceUuidKey, uuid);
            }

            return uuid;
        }

        /// <summary>
        /// Built from the current Uri and Email, so a change to either of them selects a different
        /// stored UUID.
        /// </summary>
        private string GetDeviceUuidKey() => $"DeviceUuid.{Uri}.{Email}";

        /// <summary>
        /// Sends the device description; the result is whatever PostDeviceAsync reports.
        /// </summary>
        private async Task<bool> RegisterAsync()
        {
            return await Session.PostDeviceAsync(new OperationHistory($"registering device of account #{Id}"), await GetDeviceJsonAsync());
        }

        /// <summary>
        /// What registration and sign-in tell the server of this device.
        /// </summary>
        private async Task<JObject> GetDeviceJsonAsync()
        {
            var json = new JObject
            {
                ["clientName"] = "1Password for Windows",
                ["osName"] = "Windows",
                ["userAgent"] = "1Password",
                ["uuid"] = await GetDeviceUuidAsync()
            };

            The.PopulateDeviceJson(json);

            return json;
        }

        /// <summary>
        /// Returns the notifier URL, or null if any step fails. The session keys are cleared first,
        /// so a failed attempt leaves no key from an earlier session. The client value A is sent
        /// with the session ID, the key material comes from the server's B, and the verify request
        /// then carries the device description.
        /// </summary>
        private async Task<string> AuthorizeAndGetNotifierUrlAsync(SrpParameters srpParameters, string email, string password, SecretKey secretKey)
        {
            Session.SessionKey = null;
            Session.SessionMacKey = null;

            var srp = new Srp(email, password, secretKey, srpParameters);

            var json = new JObject()
            {
                ["sessionID"] = Session.SessionId,
                ["userA"] = srp.A.ToHex()
            };

            var operationHistory = new OperationHistory($"signing in account #{Id}");
            var userBString = await Session.PostAuthAsync(operationHistory, json);
            if (userBString is null)
            {
                Logger.LogError("No userB.");

                return null;
            }

            // A null result means B did not validate, and the session keys stay cleared.
            var keyMaterial = srp.GetKeyMaterial(Session.SessionId, userBString);
            if (keyMaterial is null)
            {
                Logger.LogError("Failed to validate B.");

                return null;
            }

            // The AES-256-GCM session key is tied to the session ID and built from the SRP key
            // material.
            var symmetricKey = new SymmetricKey(Session.SessionId, "A256GCM", keyMaterial);
            Session.SessionKey = symmetricKey;
            // The MAC key is HMAC-SHA256 over the UTF-8 bytes of this fixed text, keyed with the
            // session key material.
            Session.SessionMacKey = Cryptography.HmacSha256(symmetricKey.KeyMaterial, "He never wears a Mac, in the pouring rain. Very strange.".ToBytesFromUtf8());

            Logger.LogInformation("Session key is ready.");

            var verifyResponseRam = await Session.PostAuthVerifyAsync(operationHistory, secretKey, await GetDeviceJsonAsync());
            if (verifyResponseRam is null)
            {
                Logger.LogError("Failed to get notifier URL.");

                return null;
            }

            return verifyResponseRam.NotifierUrl;
        }

        /// <summary>
        /// Runs on the UI thread and adds at most one sign-in banner while it is shown. Clicking it
        /// opens team sign-in prefilled with the server, the email and the secret key, if that can
        /// still be decrypted.
        /// </summary>
        private void AlertAccountConnectionTrouble()
        {
            The.AppHost.RunOnUIThread(() =>
            {
                if (AuthErrorBanner is null || !The.BannerManager.Banners.Contains(AuthErrorBanner))
                {
                    AuthErrorBanner = new Banner(actionAsync: async () =>
                    {
                        The.AppHost.ShowTeamSignIn(Uri.ToString(), Email, EncryptedLogin.TryDecrypt(The.AppLock.AppKey)?.SecretKey.ToString(), null, null);
                        await Task.Yield();
                    })
                    {
                        Content = $"{Title} authentication error, please sign in again.",
                        Style = BannerStyle.Error
                    };

                    The.BannerManager.Banners.Add(AuthErrorBanner);
                }
            });
        }

        /// <summary>
        /// An account counts as frozen when any of its billing rows has status "F".
        /// </summary>
        private bool IsFrozenAccount(AccountRow accountRow)
        {
            return accountRow.AccountBilling.Any(x => x.Status == "F");
        }
    }
}
