/*
 * Holds the unlocked application key in memory and moves the app between locked and unlocked
 * states, using AppKeyData to create, wrap and decode the key bytes kept in user secrets. Login
 * decodes the stored bytes and records their hash, which IsLockRequired later compares with the
 * stored bytes to notice a change. On first launch an in-memory provisional key is made and all
 * accounts are removed; SaveProvisionalKeyIfAnyAsync later wraps that key under the master
 * password.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static System.FormattableString;


namespace TalroNix.OnePassword
{
    // Handles presence, locking, and unlocking of the app.
    internal sealed class AppLock
    {
        public event Action UnlockStarted;
        public event Action Locked;
        
        /// <summary>
        /// Hash of the stored key bytes at unlock; set to 0 when a login attempt leaves the app
        /// locked.
        /// </summary>
        private int PasswordHashCodeUsedToUnlock;

        private OpvKey _AppKey = null;
        public OpvKey AppKey
        {
            get => _AppKey;
            // Locked fires only on the unlocked-to-locked transition, but a refresh is scheduled
            // on every assignment.
            private set
            {
                var wasLocked = IsLocked;
                _AppKey = value;
                if (IsLocked && !wasLocked)
                {
                    Locked?.Invoke();
                }
                App.Current.Workspace.ScheduleRefreshFromDatabase("app locked");
            }
        }

        public bool IsLocked => AppKey == null;

        public async Task<bool> LoginAsync(string password)
        {
            var appKeyData = GetAppKeyData();
            // Waits up to 20 × 100 ms, about two seconds, for key bytes to appear in user secrets
            // before giving up.
            for (int i = 0; i < 20; i++)
            {
                if (appKeyData != null) break;
                await Task.Delay(100);
                appKeyData = GetAppKeyData();
            }
            AppKey = appKeyData == null ? null : await appKeyData.ToKeyAsync(password);
            // The hash comes from the key data stored after decoding, as a re-encryption during
            // decoding stores different bytes; otherwise IsLockRequired would lock again at once.
            PasswordHashCodeUsedToUnlock = AppKey == null ? 0 : AppKeyData.GetKeyDataHash(The.UserSecrets.EncryptedMasterKey);
            if (IsLocked) return false;
            UnlockStarted?.Invoke();
            LoadDataAndRunSyncInBackground("successful login");
            return true;
        }

        public void TryDeleteAppKeyAndStartOver()
        {
            using (var db = new Db("checking if database must start over"))
            {
                DataMigrations.DeleteEmptyFolderAccount(db);
                if (!db.Accounts.Any())
                {
                    The.Console.Warning("no accounts in database, resetting to the fresh start.");
                    The.UserSecrets.EncryptedMasterKey = null;
                    // With the stored key cleared, a provisional key is made only if no key is
                    // held in memory.
                    SetupProvisionalKeyIfMust();
                    The.AppHost.OpenMaxi(new MaxiContext(selectAllItems: true));
                }
            }
        }

        /// <summary>
        /// Decodes the stored key without changing the lock state or the recorded hash.
        /// </summary>
        public async Task<OpvKey> TryUnlockAsync(string password)
        {
            var appKeyData = GetAppKeyData();
            return appKeyData == null ? null : await appKeyData.ToKeyAsync(password);
        }

        public void Logout()
        {
            // The host is told first; clearing AppKey afterwards raises Locked if the app was
            // unlocked.
            The.AppHost.OnAppLocked();
            AppKey = null;
        }

        public void OnStarted()
        {
            // Raised without checking IsLocked.
            Locked?.Invoke();
        }

        public bool IsLockRequired()
        {
            // A locked app needs no locking; otherwise any change to the stored key bytes since
            // unlock requires it.
            if (IsLocked) return false;
            var keyDataHash = AppKeyData.GetKeyDataHash(The.UserSecrets.EncryptedMasterKey);
            return keyDataHash != PasswordHashCodeUsedToUnlock;
        }

        public async Task CreateAsync(string password)
        {
            AppKeyData appKeyData;
            // While locked a new random key is created; while unlocked the current key is
            // rewrapped under the new password, so data encrypted with it stays readable.
            if (AppKey == null)
            {
                appKeyData = AppKeyData.Create(password, out var createError, acceptAnyPassword: true);
            }
            else
            {
                appKeyData = AppKeyData.Create(password, AppKey.GetData(), acceptAnyPassword: false);
            }
            The.UserSecrets.EncryptedMasterKey = appKeyData.ToBytes();
            await LoginAsync(password);
            The.Console.Info("Created app password.");
        }

        public async Task SetAppPasswordToAccountPasswordAsync(WorkspaceAccount account, string password)
        {
            The.Console.Info(Invariant($"Updating app master password to match master password of account {account.AccountId}"));
            // Goes through the shared The.AppLock instance rather than this one.
            await The.AppLock.CreateAsync(password);
            The.Banners.Post(
                Invariant($"Use master password of {account.Title} to sign in to the app."),
                BannerStyle.Information
            );
        }

        public bool Exists() => The.UserSecrets.EncryptedMasterKey != null;

        // Called on first launch to create a provisional key.
        public void SetupProvisionalKeyIfMust(bool alwaysSetup = false)
        {
            // The provisional key exists only in memory; nothing is written to user secrets, so
            // Exists stays false until SaveProvisionalKeyIfAnyAsync.
            if (alwaysSetup || (AppKey == null && !Exists()))
            {
                var keyData = OpvKey.CreateApplicationKeyData();
                AppKey = OpvKey.CreateFromBytes(keyData);
                PasswordHashCodeUsedToUnlock = AppKeyData.GetKeyDataHash(keyData.ToArray());
                RemoveAllAccounts();
                The.Console.Info("Provisional database key is ready.");
            }
        }

        // Once the user sets the master password, save the provision key and WIPE the contents.
        public async Task SaveProvisionalKeyIfAnyAsync(long accountIdToPreserve, string masterPassword)
        {
            // Runs only while a key is held in memory and no key bytes are stored.
            if (AppKey == null || Exists())
            {
                return;
            }
            var appKeyData = AppKeyData.Create(masterPassword, AppKey.GetData(), acceptAnyPassword: false);
            var buffer = appKeyData.ToBytes();
            The.UserSecrets.EncryptedMasterKey = buffer;
            // Recording the hash of the saved bytes keeps IsLockRequired false after this write.
            PasswordHashCodeUsedToUnlock = AppKeyData.GetKeyDataHash(buffer);
            await Task.Run(() =>
            {
                using (var db = new Db("saving provisional key"))
                {
                    // Folder accounts and the given account survive; every other account is
                    // deleted on a background thread.
                    var accounts = db.Accounts.Where(x => x.AccountType != "#Folder" && x.Id != accountIdToPreserve).ToList();
                    db.RemoveRange(accounts);
                    db.SaveChanges();
                    if (accounts.Count > 0)
                    {
                        The.Console.Error($"Deleted {accounts.Count} accounts as part of persisting provisional database key.");
                    }
                }
            });
            App.Current.Workspace.ScheduleRefreshFromDatabase("saved provisional key as permanent");
        }

        private static void RemoveAllAccounts()
        {
            using (var db = new Db("removing all accounts as part of making provisional database key."))
            {
                var accounts = db.Accounts.ToList();
                db.RemoveRange(accounts);
                // SaveChanges returns the count of entries written, which is what the log reports.
                var saved = db.SaveChanges();
                if (saved > 0)
                {
                    The.Console.Error($"Deleted {saved} accounts as part of making provisional database key.");
                }
            }
        }

        private AppKeyData GetAppKeyData()
        {
            return AppKeyData.FromBytes(The.UserSecrets.EncryptedMasterKey);
        }

        private void LoadDataAndRunSyncInBackground(string reason)
        {
            // Fire-and-forget: the refresh is scheduled, then after a one-second pause all
            // accounts are authorized and syncs started.
            var _ = Task.Run(async () =>
            {
                App.Current.Workspace.ScheduleRefreshFromDatabase(reason);
                await Task.Delay(1000);
                await App.Current.Workspace.AuthorizeAllAsync();
                App.Current.Workspace.StartAllSyncs(0);
            });
        }
    }
}
