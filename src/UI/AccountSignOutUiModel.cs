namespace TalroNix.OnePassword.UI
{
	/// <summary>
	/// What the sign-out confirmation asks.
	/// </summary>
	internal sealed class AccountSignOutUiModel
	{
		public string Message { get; }

		public AccountSignOutUiModel(string message)
		{
			Message = message;
		}
	}
}
