using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TalroNix.OnePassword.Core.LocalDatabase;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// The team accounts of the local database, by row id in the accounts table.
	/// </summary>
	internal sealed class AccountManager
	{
		private readonly ConcurrentDictionary<long, Account> Accounts = new ConcurrentDictionary<long, Account>();

		/// <summary>
		/// Reading an unknown id adds an empty Account for it, as ItemManager does for items.
		/// </summary>
		public Account this[long id] => Accounts.GetOrAdd(id, newId => new Account(newId));

		public int AccountsCount => Accounts.Values.Count(x => x.Data != null);

		/// <summary>
		/// The accounts that have data, in the order of their row ids.
		/// </summary>
		public List<Account> GetSortedAccountsSnapshot()
		{
			return Accounts.Values.Where(x => x.Data != null).OrderBy(x => x.Id).ToList();
		}

		/// <summary>
		/// Gives the row's account its data, made from the row.
		/// </summary>
		public Account CreateFromRow(AccountRow row)
		{
			var account = this[row.Id];
			account.Data = new TeamAccountData(row);
			return account;
		}

		/// <summary>
		/// Reads the team accounts from the database: new ones get their data, those gone from it
		/// lose theirs, and each then refreshes its vaults.
		/// </summary>
		public async Task ReloadAccountsAsync(bool refreshScreen = true)
		{
			var rows = await Task.Run(() =>
			{
				using (var db = new LocalContext())
				{
					return db.Accounts
						.AsNoTracking()
						.Include(x => x.AccountBilling)
						.Where(x => x.AccountType != "L" && x.AccountType != "#Folder")
						.ToList();
				}
			});

			foreach (var account in Accounts.Values.Where(x => x.Data != null && rows.All(row => row.Id != x.Id)).ToList())
			{
				account.Data.Dispose();
				account.Data = null;
				The.VaultManager.RemoveByAccountId(account.Id);
			}

			foreach (var row in rows)
			{
				var account = this[row.Id];
				if (account.Data == null)
				{
					CreateFromRow(row);
				}
				await ((TeamAccountData)account.Data).RefreshFromDatabaseAsync(refreshScreen);
			}
		}
	}
}
