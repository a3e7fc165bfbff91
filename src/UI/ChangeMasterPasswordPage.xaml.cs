/*
 * Replaces the master password: the constructor attaches rules to three error displays, and the
 * change button runs them all, then, only if none fails, passes the new password to
 * The.AppLock.CreateAsync and returns to the Security settings tab.
 */
using TalroNix.OnePassword.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword.UI
{
	public partial class ChangeMasterPasswordPage : Page
	{
		public ChangeMasterPasswordPage()
		{
			InitializeComponent();
			new Framework.EnterFocusNext(CurrentPasswordBox);
			new Framework.EnterFocusNext(ConfirmPasswordBox);
			new Framework.EnterFocusNext(NewPasswordBox);

			// The current password is checked by trying an unlock with it, so empty input or a
			// null unlock result both fail.
			CurrentPasswordError.AddRule(async x => string.IsNullOrEmpty(x) || (await The.AppLock.TryUnlockAsync(x)) == null ? "Must enter current master password" : null);
			NewPasswordError.AddRule(x => string.IsNullOrWhiteSpace(x) ? "Must enter new master password" : null);
			// Reads the new box's password when the rule runs, not when it is added.
			ConfirmPasswordError.AddRule(x => x == NewPasswordBox.Password ? null : "Must confirm new master password");
		}

		private static void GoBack()
		{
			The.AppHost.ShowSettings(SettingsTabs.Security);
		}

		private async void ChangeMasterPasswordButton_Click(object sender, RoutedEventArgs e)
		{
			if (await ErrorText.HasErrorsAsync(NewPasswordError, ConfirmPasswordError, CurrentPasswordError)) return;
			await The.AppLock.CreateAsync(NewPasswordBox.Password);
			GoBack();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			GoBack();
		}
	}
}
