/*
 * Asks the user to confirm sign-out in a blocking Yes/No message box that defaults to No, and
 * returns an already completed task that is true only for Yes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace TalroNix.OnePassword.UI
{
	internal sealed class AccountSignOutUi : IAccountSignOutUi
	{
		public Task<bool> ConfirmSignOutAsync(AccountSignOutUiModel uiModel)
		{
			if (uiModel == null) throw new ArgumentNullException(nameof(uiModel));

			MessageBoxResult result = MessageBox.Show(uiModel.Message, App.Current.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

			return Task.FromResult(result == MessageBoxResult.Yes);
		}
	}
}
