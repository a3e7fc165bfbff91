/*
 * Holds the decrypted app key; null means locked, and setting it to null raises Locked. LoginAsync
 * reads the stored key data from config, decrypts it with the password and remembers its hash for
 * IsLockRequired. LogoutAsync can keep the key in HiddenKey so that a consent check restores it
 * without a password. When no key is stored, a provisional in-memory key is made and later saved
 * under the master password. A pause counter defers logout requests until auto-lock resumes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using Microsoft.Extensions.Logging;
using Microsoft.HockeyApp;
using static TalroNix.OnePassword.Framework.Singleton<TalroNix.OnePassword.Framework.Config>;

namespace TalroNix.OnePassword.ObjectModel
{
	public sealed class AppLock
	{
		private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<AppLock>();
		public event Action UnlockStarted;
		public event Action Locked;
		private int PasswordHashCodeUsedToUnlock;
		private int PauseCount;
		private bool IsLogoutRequestedWhilePaused;
		private OpvKey _AppKey;
		private OpvKey HiddenKey;

		public OpvKey AppKey
		{
			get { return _AppKey; }
			private set
			{
				_AppKey = value;
				if (value == null)
				{
					Locked?.Invoke();
				}
			}
		}

		public bool IsLocked => AppKey == null;

		public bool IsPaused => PauseCount > 0;

		public Func<Task> UnlockedAsync { get; set; }

		public async Task<bool> LoginAsync(string password)
		{
			var data = GetAppKeyData();
			// The stored key data may not be readable yet, so it is polled up to 20 times at 100
			// ms, about two seconds, before giving up.
			for(int i = 0; i < 20; i++)
			{
				if (data != null) break;
				await Task.Delay(100);
				data = GetAppKeyData();
			}
			AppKey = data == null ? null : await data.ToKeyAsync(password);
			// Zero is recorded on failure, so a failed login never matches a stored hash.
			PasswordHashCodeUsedToUnlock = AppKey == null ? 0 : data.GetHashCode();
			if(IsLocked) return false; //wrong password
			
			UnlockStarted?.Invoke();

			HiddenKey = null;
			await UnlockedAsync.Invoke();
			return true;
		}

		public async Task<OpvKey> TryUnlockAsync(string password)
		{
			var data = GetAppKeyData();
			return data == null ? null : await data.ToKeyAsync(password);
		}

		public async Task LogoutAsync()
		{
			The.AppHost.OnAppLocked();
			HiddenKey = null;
			// The key is kept hidden only when the consent verifier is enabled and usable;
			// otherwise logout discards it.
			if (One.UseConsentVerifier && await The.AppHost.CanVerifyConsentAsync())
			{
				HiddenKey = AppKey;
			}
			AppKey = null;
		}

		public async Task<bool> TryLoginWithConsentVerifierAsync()
		{
			if (HiddenKey != null && One.UseConsentVerifier && await The.AppHost.VerifyConsentAsync())
			{
				// Restoring the hidden key sets AppKey without raising Locked and clears
				// HiddenKey, so one consent check unlocks only once.
				AppKey = HiddenKey;
				HiddenKey = null;
				await UnlockedAsync();
				return true;
			}
			return false;
		}

		//used when the data lock options are changed
		public bool IsLockRequired() => !IsLocked && AppKeyData.GetKeyDataHash(One.EncryptedMasterKey) != PasswordHashCodeUsedToUnlock;

		public async Task CreateAsync(string password)
		{
			AppKeyData data;

			// Without a current key a new application key is made; otherwise the current key's
			// data is re-wrapped, so anything encrypted with it stays readable under the new
			// password.
			if (AppKey == null)
			{
				AppKeyData.CreateErrorCodes createError;				
				data = AppKeyData.Create(password, out createError, true); //do not block the user from creating 				
			}
			else
			{
				data = AppKeyData.Create(password, AppKey.GetData());
			}

			One.EncryptedMasterKey = data.ToBytes();
			await LoginAsync(password);
			Logger.LogInformation("Created app password.");
		}

		public bool Exists() => One.EncryptedMasterKey != null;

		/// <summary>Makes on-disk or in-memory SQLite database available for read access.</summary>
		/// <remarks>Must be done before any LocalContext instance is created.</remarks>
		public void SetupProvisionalKeyIfMust()
		{
			if (AppKey == null && !Exists())
			{
				byte[] applicationKeyData = OpvKey.CreateApplicationKeyData();
				AppKey = OpvKey.CreateFromBytes(applicationKeyData);
				// The hash is of the raw key data, not of a serialized AppKeyData.
				PasswordHashCodeUsedToUnlock = AppKeyData.GetKeyDataHash(applicationKeyData.ToArray());
				HiddenKey = null;

				// Any existing accounts are deleted whenever a provisional key is made.
				RemoveAllAccounts();
				Logger.LogInformation("Provisional database key is ready.");
			}
		}

		/// <remarks>Must not begin until the account for preserving is created (added to the database).</remarks>
		public async Task SaveProvisionalKeyIfAnyAsync(long accountIdToPreserve, string masterPassword)
		{
			// Runs only when a provisional key is in memory and nothing is stored yet.
			if (AppKey == null || Exists())
			{
				return;
			}

			var appKeyData = AppKeyData.Create(masterPassword, AppKey.GetData());
			var buffer = appKeyData.ToBytes();
			One.EncryptedMasterKey = buffer;
			PasswordHashCodeUsedToUnlock = AppKeyData.GetKeyDataHash(buffer);

			await Task.Run(() =>
			{
				using (var localContext = new LocalContext())
				{
					// Accounts of type "#Folder" and the preserved account survive; all others are
					// deleted.
					var accountsToRemove = localContext.Accounts.Where(x => x.AccountType != "#Folder" && x.Id != accountIdToPreserve).ToList();
					localContext.RemoveRange(accountsToRemove);
					localContext.SaveChanges();
					if(accountsToRemove.Count > 0)
					{
						Logger.LogWarning("Deleted {accountsCount} accounts as part of persisting provisional database key.", accountsToRemove.Count);
					}
				}
			});
			await The.AccountManager.ReloadAccountsAsync();
			Logger.LogInformation("Provisional database key is saved.");
		}

		public void PauseAutoLock()
		{
			// Only the first nested pause clears an earlier logout request.
			if (Interlocked.Increment(ref PauseCount) == 1)
			{
				IsLogoutRequestedWhilePaused = false;
			}
		}

		/// <summary>When called, should be between a call to <see cref="PauseAutoLock"/> and an <see cref="IsLocked"/>.</summary>
		public async Task ResumeAutoLockAsync()
		{
			// The logout runs when the last pause ends and a logout was requested meanwhile.
			if (Interlocked.Decrement(ref PauseCount) <= 0 && IsLogoutRequestedWhilePaused)
			{
				await LogoutAsync();
			}
		}

		public void RequestLogout()
		{
			// Only sets the flag; ResumeAutoLockAsync acts on it.
			IsLogoutRequestedWhilePaused = true;
		}

		private static void RemoveAllAccounts()
		{
			using (var localContext = new LocalContext())
			{
				localContext.RemoveRange(localContext.Accounts.ToList());
				int count = localContext.SaveChanges();
				if (count > 0)
				{
					Logger.LogWarning("Deleted {accountsCount} accounts as part of making provisional database key.", count);
				}
			}
		}
		
		private AppKeyData GetAppKeyData() => AppKeyData.FromBytes(One.EncryptedMasterKey);
	}
}
