namespace TalroNix.OnePassword.ObjectModel {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Microsoft.EntityFrameworkCore;
	using TalroNix.OnePassword.Core.LocalDatabase;

	internal sealed class Account : DataSlot<AccountData> {

		public Account(long id): base(id) {
		}

		/// <summary>
		/// Only team accounts carry a stored login; for any other account type nothing is copied. A
		/// login that fails to decrypt yields null, which is what goes to the clipboard.
		/// </summary>
		public void CopySecretKey() {
			if (this.Data is TeamAccountData td) {
				The.AppHost.CopyToClipboard(
					td.EncryptedLogin.TryDecrypt(The.AppLock.AppKey)?.SecretKey.ToString()
				);
			}
		}

		[Obsolete("use GetSortedVaults")]
		public List<VaultData> GetSortedVaultData(IEnumerable<VaultData> allVaults) {
			return (
				from vault in allVaults
					where vault.Account == this
					orderby vault.GetSortRank(), vault.Title
					select vault
			)
					.ToList();
		}

		public List<Vault> GetSortedVaults(IEnumerable<Vault> allVaults) {
			// Data is read once per vault so the filter and sort see the same snapshot; vaults
			// with no data are skipped by the null-conditional check.
			return (
				from a in allVaults.Select(vault => new { vault, vaultData = vault.Data })
					where a.vaultData?.Account == this
					orderby a.vaultData.GetSortRank(), a.vaultData.Title
					select a.vault
			)
					.ToList();
		}

		public async Task<byte[]> GetAvatarAsync(string avatar) {
			if (this.Data is TeamAccountData teamAccountData && !string.IsNullOrWhiteSpace(avatar)) {
				// Avatars are kept in the files table as the workspace's account keeps them (vault
				// 0, item "~avatars"); one not there yet is pulled from the server and saved.
				byte[] content = App.Current.Workspace.Database.GetAvatar(this.Id, avatar);
				if (content == null && teamAccountData.Session != null) {
					// The URL appends the account uuid and the avatar name to the base avatar URL.
					content = await teamAccountData.Session.GetFileAsync(
						new OperationHistory($"pulling avatar {avatar} of account #{this.Id}"),
						$"{teamAccountData.BaseAvatarUrl}/{teamAccountData.AccountUuid}/{avatar}",
						null
					);
					if (content != null) {
						The.Database.PostAvatar(this.Id, avatar, content, DateTimeOffset.Now.ToUnixTimeSeconds());
					}
				}
				// A failed pull yields null rather than throwing.
				return content;
			}
			return null;
		}

		/// <summary>
		/// Frozen means account state "A" together with billing status "F"; an account with no data
		/// is never frozen.
		/// </summary>
		public bool IsFrozen() {
			return this.Data?.AccountState == "A" && this.Data?.BillingStatus == "F";
		}

		public Dictionary<string, Category> LoadCategories(LocalContext db) {
			return db.Categories
				.AsNoTracking()
				.Where(category => category.AccountId == this.Id)
				.Select(category => new Category(category))
				.ToDictionary(x => x.Uuid);
		}

		public async Task<Category> LoadCategoryAsync(string categoryUuid) {
			Category result = await Task.Run(() => {
				using (LocalContext db = new LocalContext()) {
					CategoryRow categoryRow = db.Categories
						.FirstOrDefault(x => (x.AccountId == this.Id) && (x.Uuid == categoryUuid));
					// A missing category yields Category.Empty, never null.
					return (categoryRow != null) ? new Category(categoryRow) : Category.Empty;
				}
			});
			return result;
		}

		/// <summary>
		/// Marks this account to be synced when the next sync event occurs.
		/// </summary>
		public void QueueSync(Action afterSync = null) {
			The.ActManager.QueueSync(new AccountSyncAct(account: this, afterSync));
		}

	}

}
