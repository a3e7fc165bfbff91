/*
 * A sign-in form that adds a team account from a domain or account name, a secret key, an email
 * and a password. The fields can be filled from a QR code read from the clipboard, an image file
 * or a screen capture; the decoded text must be an onepassword URL with team-account/add parts.
 * TrySignInAsync runs the validation rules, shows progress and then calls AttemptToSignInAsync.
 * That method finds or creates an AccountRow keyed by server and email, stores the encrypted login
 * and authorizes the account. On success it saves the row, adds the account, starts sync and opens
 * the main view; on failure it removes a newly created row and sets OperationStatus, which also
 * supplies the accessibility names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using TalroNix.OnePassword.UI;
using Microsoft.EntityFrameworkCore;
using MenuItem = System.Windows.Controls.MenuItem;

namespace TalroNix.OnePassword
{
	public sealed partial class TeamSignInView
	{
		/// <summary>
		/// Registers validation rules for each field; TrySignInAsync checks them before any sign-in
		/// work starts.
		/// </summary>
		public TeamSignInView()
		{
			InitializeComponent();
			DomainError.AddRule(x => !string.IsNullOrWhiteSpace(x) ? null : "Must enter account URL");
			DomainError.AddRule(x => x?.Length >= MinAccountDomainLength ? null : "Account name or URL must have at least 5 characters");
			// UriFromUserInput returns null only for blank input or text that Uri.TryCreate
			// rejects, so most short names still pass this rule.
			DomainError.AddRule(x => UriFromUserInput(x)                   == null ? "Enter your account name or full URL (https://accountname.vault.example)" : null);
			SecretKeyError.AddRule(x => TalroNix.OnePassword.SecretKey.TryParse(x) != null ? null : "Must enter correct secret key");
			EmailError.AddRule(x => Validations.Email(x));
			EmailError.AddRule(x => !string.IsNullOrWhiteSpace(x) ? null : "Must enter email");
			PasswordError.AddRule(x => !string.IsNullOrWhiteSpace(x) ? null : "Must enter password");
		}

		/// <summary>
		/// A non-null error only shows in QrScanError and leaves the fields untouched; fields are
		/// overwritten only when there is no error and at least one value is non-null.
		/// </summary>
		public void SetValues(string domain, string email, string secretKey, string password, string error)
		{
			QrScanError.Text = error ?? "";

			if (error == null && (domain != null || secretKey != null || email != null || password != null))
			{
				Domain.Text    = domain ?? "";
				SecretKey.Text = secretKey ?? "";
				Email.Text     = email ?? "";
				Password.Password  = password ?? "";

				// Activating the window and focusing Password is queued through RunOnUIThread, so
				// the user can type the password straight away.
				The.AppHost.RunOnUIThread(() =>
				{
					Window.GetWindow(this)?.Activate();
					Password.Focus();
				});
			}
		}

		/// <summary>
		/// OperationStatus stays empty when validation fails or AttemptToSignInAsync returns early,
		/// because TrySignInAsync clears it first; the generic text covers those cases.
		/// </summary>
		private string FailedSignInText => OperationStatus.Text == "" ? "One or more fields are empty or incorrect" : OperationStatus.Text;

		private void ScanFromClipboard()
		{
			// A clipboard image that is not a Bitmap becomes null through the cast and is reported
			// the same way as no image.
			var image = System.Windows.Forms.Clipboard.GetImage() as System.Drawing.Bitmap;
			if (image == null)
			{
				The.Console.Warning("No image in clipboard.");
				QrScanError.Text = "No image in clipboard.";
			}
			else
			{
				FillFromUrl(new BarCodeReader().CaptureAndAnalyzeBarCode(image));
			}
		}

		private void FillFromUrl(string url)
		{
			var parsed = new ParsedUrl(url);
			// Text from any QR code other than a team-account add link is rejected without
			// changing the entered fields.
			if (parsed.Scheme != "onepassword" ||
			    parsed.GetPart(0) != "team-account" ||
			    parsed.GetPart(1) != "add")
			{
				QrScanError.Text = "No account information found.";
			}
			else
			{
				QrScanError.Text = "";
				Email.Text       = parsed.GetValue("email");
				SecretKey.Text   = parsed.GetValue("key");
				Domain.Text      = parsed.GetValue("server");
				Password.Focus();
			}
		}

		/// <summary>
		/// Return moves focus to the next field instead of submitting; only the password field
		/// submits.
		/// </summary>
		private void Domain_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				Domain.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
			}
		}

		private void Email_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				Email.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
			}
		}

		private void SecretKey_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				SecretKey.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
			}
		}

		private async void Password_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				// Handled is set before the await so the Return key is not processed further while
				// sign-in runs.
				var signInSuccess = await TrySignInAsync();

				if (!signInSuccess)
				{
					// The failure reason becomes the password box's automation name so a screen
					// reader announces it; Password_GotFocus later restores the label.
					AutomationProperties.SetName(Password, FailedSignInText);
				}
			}
		}

		private async void SingInButton_Click(object sender, RoutedEventArgs e)
		{
			var signInSuccess = await TrySignInAsync();

			if (!signInSuccess)
			{
				AutomationProperties.SetName(SignInButton, FailedSignInText);
				AutomationProperties.SetName(Password, FailedSignInText);
			}
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			Cancel();
		}

		/// <summary>
		/// Returns true only when sync has started; validation errors return false without showing
		/// progress.
		/// </summary>
		private async Task<bool> TrySignInAsync()
		{
			OperationStatus.Text = "";
			if (await ErrorText.HasErrorsAsync(DomainError, SecretKeyError, EmailError, PasswordError))
			{
				return false;
			}

			ProgressBar.Visibility        = Visibility.Visible;
			SignInButton.IsEnabled = false;
			var isSyncStarted = false;
			try
			{
				isSyncStarted = await AttemptToSignInAsync();
			}
			finally
			{
				// On success the button stays disabled and progress stays visible, because the
				// main view replaces this one; the finally block restores the form even if sign-in
				// throws.
				if (!isSyncStarted)
				{
					SignInButton.IsEnabled = true;
					ProgressBar.Visibility        = Visibility.Collapsed;
					Password.Focus();
					
					// giving some calming time to windows automation
					await Task.Delay(80);
				}
			}

			return isSyncStarted;
		}

		private void Cancel()
		{
			The.AppHost.OpenMaxi();
		}

		private void UserControl_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				e.Handled = true;
				Cancel();
			}
		}

		private async void CreateAccountButton_Click(object sender, RoutedEventArgs e)
		{
			await The.AppHost.OpenUriAsync("https://start.vault.example/signup/team?type=I");
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			ScanFromClipboard();
			QrScanError.Text = "";

			// no back button if there are no other accounts
			var accounts = App.Current.Workspace.Screen.Accounts;
			// The back button is hidden when there is at most one account and no account has any
			// vault.
			if (accounts.Count() <= 1 && !accounts.SelectMany(a => a.Vaults, (a, v) => v).Any())
			{
				TitleBar.HideBackButton();
			}

			// if we don't have domain then set focus there.
			if (Domain.Text.Length == 0)
			{
				Domain.Focus();
			}
		}

		private async void AccountDetailsHyperlink_RequestNavigateAsync(object sender, RequestNavigateEventArgs e)
		{
			e.Handled = true;
			await The.AppHost.OpenUriAsync(e.Uri);
		}

		/// <summary>
		/// Returns false before touching the database if the domain, secret key, password or app
		/// key is missing. Past those checks, the function leaves only through a sync start or a
		/// status message.
		/// </summary>
		private async Task<bool> AttemptToSignInAsync()
		{
			var accountUri = UriFromUserInput(Domain.Text);
			if (accountUri == null)
			{
				return false;
			}

			var secretKey = TalroNix.OnePassword.SecretKey.TryParse(SecretKey.Text);
			if (secretKey == null)
			{
				return false;
			}

			// The password is trimmed and normalized before use; a null result stops sign-in.
			var password = The.AppHost.Normalize(Password.Password.Trim());
			if (password == null)
			{
				return false;
			}

			var login = new AccountLogin(secretKey, password);
			// The email is lowercased so the lookup below matches the way it was stored.
			var email = The.AppHost.Normalize(Email.Text.Trim()).ToLowerInvariant();
			// The app key encrypts the stored login, so no account can be saved without it.
			var dbKey = The.AppLock.AppKey;
			if (dbKey == null)
			{
				The.Console.Error("No database key to sign in to 1Password Account.");
				return false;
			}

			var  updateAppMasterPasswordOnSuccessfulLogin = false;
			
			using (var db = new Db("attempting to sign in to account", false))
			{
				var isNewRow = false;
				AccountRow accountRow = null;
				// Database lookup and row creation run on a worker thread to keep the UI
				// responsive.
				await Task.Run(async () =>
				{
					var server = accountUri.ToString();
					accountRow = db.Accounts.Include(x => x.AccountBilling).FirstOrDefault(x => x.Server == server && x.UserEmail == email);

					isNewRow = (accountRow == null);
					
					var now    = DateTimeOffset.Now.ToUnixTimeSeconds();

					if (isNewRow)
					{
						// Placeholder values are filled with real identifiers from the
						// authorization result after sign-in succeeds.
						accountRow = new AccountRow
						             {
							             AccountUuid     = Uuid.CreateShort(),
							             AccountType     = "",
							             AccountState    = "",
							             DeviceUuid   = Uuid.CreateShort(),
							             TeamName        = "",
							             TeamAvatar      = "",
							             BaseAttachmentUrl      = "",
							             BaseAvatarUrl      = "",
							             UserFirstName   = "",
							             UserLastName    = "",
							             UserAvatar      = "",
							             UserUuid         = "",
							             UserEmail       = email,
							             Server          = server,
							             EncLogin        = login.Encrypt(dbKey).ToBase64(),
							             CreatedAt       = now,
							             UpdatedAt       = now
						             };

						accountRow.AccountBilling.Add(new AccountBillingRow{Status = ""});

						db.Accounts.Add(accountRow);
						// The new row is saved at once so it has an Id that WorkspaceAccount and
						// the cleanup code can use.
						db.SaveChanges();
					}
					else
					{
						// Check if we can unlock the database with this account's old password. If
						// we can then we know the user doesn't have two accounts with multiple
						// server addresses, so we can try to transparently do a password change
						// on the app's master password.
						if (accountRow.Id == App.Current.Workspace.Screen.CloudAccounts.FirstOrDefault()?.AccountId)
						{
							// The check applies only when this row is the first cloud account.
							var appKey = The.AppLock.AppKey;
							if (appKey != null)
							{
								var oldAccountLogin = AccountEncryptedLogin.TryCreate(accountRow.EncLogin)?.TryDecrypt(appKey);
								if (oldAccountLogin != null)
								{
									var passwordForTryingToUnlocking = oldAccountLogin.Password;
									var canUnlockAppWithOldAccountPassword = await The.AppLock.TryUnlockAsync(passwordForTryingToUnlocking) != null;
									var haveNewAccountPassword = AppKeyData.NormalizePassword(oldAccountLogin.Password) != AppKeyData.NormalizePassword(password);
									// The master password update is requested only if the old
									// account password unlocks the app and the normalized new
									// password differs from it.
									updateAppMasterPasswordOnSuccessfulLogin = canUnlockAppWithOldAccountPassword & haveNewAccountPassword;
								}
							}
						}
						
						// The new encrypted login is only written to the row here; the save
						// happens in the success path below.
						accountRow.EncLogin  = login.Encrypt(dbKey).ToBase64();
						accountRow.UpdatedAt = now;
					}


				});

				var account = new WorkspaceAccount(App.Current.Workspace);
				// The second argument tells Refresh whether the workspace already holds any
				// accounts.
				account.Refresh(accountRow, App.Current.Workspace.Accounts.Count > 0);
			
				((IRefresh)account.ScreenAccount).Refresh();
				
				var isAttemptedToSignInToTheSameAccount = false;
				var authorizeResult = await account.AuthorizeAsync();
				if (authorizeResult.IsSuccess)
				{
					// The server and email returned by authorization replace what the user typed
					// before the row is saved.
					accountRow.UserEmail = authorizeResult.Email;
					accountRow.Server    = authorizeResult.Server;
					var operationHistory = new OperationHistory("sign in");
					
					// we are trying to sign in to existing account, but by URL and email we found an account, that is completely different
					if (!isNewRow && (
						accountRow.AccountUuid != authorizeResult.AccountUuid
						|| (!string.IsNullOrEmpty(accountRow.UserUuid) && accountRow.UserUuid != authorizeResult.UserUuid)))
					{
						isAttemptedToSignInToTheSameAccount = true;
					}
					else
					{
						accountRow.AccountUuid = authorizeResult.AccountUuid;
						accountRow.UserUuid    = authorizeResult.UserUuid;

						var isDatabaseUpdated = false;
						try
						{
							// A DbUpdateException here is treated as a conflict with an account
							// that is already stored, and is reported as a duplicate team/family
							// member.
							db.SaveChanges(false);
							isDatabaseUpdated = true;
						}
						catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
						{
							isAttemptedToSignInToTheSameAccount = true;
							operationHistory.Add(ex);
							operationHistory.Flush(true);
						}

						if (isDatabaseUpdated)
						{
							// Runs only after the row is saved, because it needs the row's Id.
							await The.AppLock.SaveProvisionalKeyIfAnyAsync(accountRow.Id, login.Password);
							App.Current.Workspace.Accounts.Add(account);
							account.StartSync();
							// Opening the main view is queued on the UI thread; the master
							// password change below does not wait for it.
							The.AppHost.RunOnUIThread(() =>
							{
								The.AppHost.OpenMaxi(new MaxiContext(accountId: account.AccountId));
							});

							if (updateAppMasterPasswordOnSuccessfulLogin) 
							{
								await The.AppLock.SetAppPasswordToAccountPasswordAsync(account, password);
							}
							
							return true;
						}
					}
				}

				// Cleanup of a failed sign-in: the row created above is removed if it still
				// exists, so later attempts start fresh.
				if (isNewRow)
				{
					if (db.Accounts.FirstOrDefault(x => x.Id == accountRow.Id) != null)
					{
						db.Accounts.Remove(accountRow);
						db.SaveChanges(false);
					}
				}

				// Messages are checked in order: proxy trouble, duplicate account, the server's
				// own error, then a generic network message.
				if (HttpExtensions.HasProxyIssues)
				{
					OperationStatus.Text = "Unable to sign in, please check details provided, your network connection and proxy configuration.";
				}
				else if (isAttemptedToSignInToTheSameAccount)
				{
					OperationStatus.Text = "A member from this Team/Family has already been added to 1Password.\nYou cannot add two accounts from the same Family or Team.";
				}
				else if(!string.IsNullOrEmpty(authorizeResult.ErrorMessage))
				{
					OperationStatus.Text = authorizeResult.ErrorMessage;
				}
				else
				{
					OperationStatus.Text = "Unable to sign in, please check details provided and your network connection.";
				}

				return false;
			}
		}

		private static Uri UriFromUserInput(string userInput)
		{
			if (string.IsNullOrWhiteSpace(userInput))
			{
				return null;
			}

			userInput = userInput.Trim();
			if (!userInput.StartsWith("http"))
			{
				userInput = "https://" + userInput;
			}

			if (!userInput.Contains("."))
			{
				userInput = userInput + ".vault.example";
			}

			if (!Uri.TryCreate(userInput.ToLowerInvariant(), UriKind.Absolute, out var uri))
			{
				return null;
			}

			return new Uri(uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped), UriKind.Absolute);
		}

		private void ScanFromClipboard_Click(object sender, RoutedEventArgs e)
		{
			ScanFromClipboard();
		}

		private void ScanFromImageFile_Click(object sender, RoutedEventArgs e)
		{
			// Only existing files can be picked; the filter offers png, jpg and bmp, or any file.
			var dlg = new Microsoft.Win32.OpenFileDialog
			          {
				          CheckFileExists = true,
				          Filter          = "Image files|*.png;*.jpg;*.bmp|All files|*.*"
			          };
			if (dlg.ShowDialog() == true)
			{
				System.Drawing.Bitmap image;
				try
				{
					// The Bitmap constructor throws ArgumentException for data it cannot read as
					// an image and FileNotFoundException for a missing file; both show a message
					// instead of scanning.
					image = new System.Drawing.Bitmap(dlg.FileName);
					if (image == null)
					{
						The.Console.Warning("No image in file.");
						QrScanError.Text = "No image in file.";
						return;
					}
				}
				catch (ArgumentException ex)
				{
					The.Console.Error($"error scanning file.\n{ex}");
					QrScanError.Text = "Can not use selected file.";
					return;
				}
				catch (System.IO.FileNotFoundException ex)
				{
					The.Console.Error($"file to scan is not found.\n{ex}");
					QrScanError.Text = "File not found.";
					return;
				}

				FillFromUrl(new BarCodeReader().CaptureAndAnalyzeBarCode(image));
			}
		}

		private void ScanFromScreen_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;

			var window = Window.GetWindow(this);
			// The window is hidden so the screen capture does not include it; the capture itself
			// is deferred to a background-priority dispatcher callback.
			window.Hide();
		
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(async () =>
			{
				await Task.Delay(50); // needed otherwise current window is still visible in screen shot, it seems
				
    			using(var bitmap = WindowExtensions.CaptureScreen())
    			{
    				window.Show(); // needed to show window before trying to parse barcode as window's message loop need to be started, otherwise sometimes application can get locked
    				if (bitmap != null)
    				{
    					// A null capture leaves the fields and QrScanError as they were.
    					FillFromUrl(new BarCodeReader().CaptureAndAnalyzeBarCode(bitmap));
    				}
    			}   
			}));
		}

		/// <summary>
		/// Used by the domain validation rule; input shorter than five characters fails.
		/// </summary>
		private const int MinAccountDomainLength = 5;

		/// <summary>
		/// Set while Domain_TextChanged rewrites the text itself, so the change this causes is
		/// ignored instead of adding the suffix again.
		/// </summary>
		private bool IsUpdatingDomainInput;

		private void Domain_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (IsUpdatingDomainInput)
			{
				return;
			}

			var text = Domain.Text;
			var selectionStart = Domain.SelectionStart;
			var selectionLength = Domain.SelectionLength;
			// A suffix is suggested only when the user has just typed with the caret at the end
			// and the text has no dot yet.
			if (e.Changes.Any(x => x.AddedLength > 0) && // user just added character
			    selectionStart == Domain.CaretIndex && // selection at the end is caused by changing text
			    selectionStart + selectionLength == text.Length && // caret is at the end
			    !text.Contains(".")) // user did not finish typing yet, no dot yet present
			{
				IsUpdatingDomainInput = true; // protects against text changed event when altering text in that event.
				try
				{
					string suggestedDomainExtension;
					// The region code chooses the suffix: listed European codes get the EU host,
					// CA the Canadian host, and all others the default host.
					switch (App.GetCurrentRegion())
					{
						case "AT":
						case "BE":
						case "BG":
						case "CY":
						case "CZ":
						case "DE":
						case "DK":
						case "EE":
						case "EL":
						case "ES":
						case "FI":
						case "FR":
						case "HR":
						case "HU":
						case "IE":
						case "IT":
						case "LT":
						case "LU":
						case "LV":
						case "MT":
						case "NL":
						case "PL":
						case "PT":
						case "RO":
						case "SE":
						case "SI":
						case "SK":
						case "UK":
							suggestedDomainExtension = ".vault-eu.example";
							break;
						case "CA":
							suggestedDomainExtension = ".vault-ca.example";
							break;
						default:
							suggestedDomainExtension = ".vault.example";
							break;
					}

					Domain.Text = text + suggestedDomainExtension;
					// Example: typing "acme" in region DE gives "acme.vault-eu.example" with the
					// 17-character suffix selected from index 4. The next key replaces the
					// selection; typing "." leaves a dot in the text, so no new suggestion is
					// made.
					Domain.Select(text.Length, Domain.Text.Length - text.Length);
				}
				finally
				{
					IsUpdatingDomainInput = false;
				}
			}
		}

		private void Password_GotFocus(object sender, RoutedEventArgs e)
		{
			// Restores the password box's accessible name to its label, replacing any failure text
			// set after a failed sign-in.
			AutomationProperties.SetName(Password, MasterPasswordLabel.Content?.ToString() ?? "");
		}

		private void SignInButton_GotFocus(object sender, RoutedEventArgs e)
		{
			// Restores the button's accessible name to its caption after a failed sign-in replaced
			// it.
			AutomationProperties.SetName(SignInButton, SignInButton.Content?.ToString() ?? "");
		}
	}
}
