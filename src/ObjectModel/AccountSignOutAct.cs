using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// Signs out of the account with this row id, through the workspace's account of that id.
	/// </summary>
	internal sealed class AccountSignOutAct : IAct
	{
		private readonly long AccountId;

		public AccountSignOutAct(long accountId)
		{
			AccountId = accountId;
		}

		public string Tag => $"Sign out A{AccountId}";

		public async Task RunAsync()
		{
			var account = App.Current.Workspace.GetAccount(AccountId);
			if (account != null)
			{
				await account.SignOutInUIThreadAsync();
			}
		}
	}
}
