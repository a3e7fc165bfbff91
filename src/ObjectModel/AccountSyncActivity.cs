using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// One sync of a team account, and what it changed.
	/// </summary>
	internal sealed class AccountSyncActivity
	{
		public bool IsAccountChanged { get; private set; }
		public bool IsKeysetChanged { get; private set; }
		public bool AreTemplatesChanged { get; private set; }
		public bool IsVaultChanged { get; private set; }
		public bool AnyChanges => IsAccountChanged || IsKeysetChanged || AreTemplatesChanged || IsVaultChanged;

		/// <summary>
		/// The workspace's account of the same row keeps the database in sync with the server;
		/// it is asked to sync, and everything is reported as changed, so that the account's data
		/// is read again from the database.
		/// </summary>
		public static Task<AccountSyncActivity> RunAsync(Account account, TeamSession session)
		{
			App.Current.Workspace.GetAccount(account.Id)?.StartSync();
			return Task.FromResult(new AccountSyncActivity
			{
				IsAccountChanged = true,
				IsKeysetChanged = true,
				AreTemplatesChanged = true,
				IsVaultChanged = true,
			});
		}
	}
}
