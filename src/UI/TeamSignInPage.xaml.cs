/*
 * Code-behind for a sign-in page that collects an account URL, secret key, email and password,
 * either typed in or filled from a QR code read from the clipboard or from an image file.
 * Validation rules set in the constructor gate sign-in. TrySignInAsync toggles the busy UI and
 * calls AttemptToSignInAsync, which finds or inserts a local account row keyed by server and
 * email, stores the login encrypted with the app key, and asks the account to authorize. On
 * success the row is saved, a sync is queued that navigates to the show route when it finishes,
 * and the app master password may be replaced. On failure a row inserted by this attempt is
 * removed and a status message is shown.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace TalroNix.OnePassword.UI
{
    public sealed partial class TeamSignInPage : Page
    {
        /// <summary>
        /// One logger shared by every instance, created from the app-wide logger factory.
        /// </summary>
        private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<TeamSignInPage>();

        public TeamSignInPage()
        {
            InitializeComponent();

            // Each rule lambda returns null when the input passes and the message to show
            // otherwise.
            DomainError.AddRule(x => !string.IsNullOrWhiteSpace(x) ? null : "Must enter account URL");
            DomainError.AddRule(x => x?.Length >= 5 ? null : "Account name or URL must have at least 5 characters");
            // Reuses UriFromUserInput, so input that helper cannot turn into an absolute URI is
            // rejected here, before AttemptToSignInAsync repeats the same conversion.
            DomainError.AddRule(x => UriFromUserInput(x) == null ? "Enter your account name or full URL (https://accountname.1password.com)" : null);
            // Uses the same SecretKey.TryParse that AttemptToSignInAsync calls, so a key accepted
            // here also parses there.
            SecretKeyError.AddRule(x => OnePassword.SecretKey.TryParse(x) != null ? null : "Must enter correct secret key");
            EmailError.AddRule(x => Validations.Email(x));
            EmailError.AddRule(x => !string.IsNullOrWhiteSpace(x) ? null : "Must enter email");
            PasswordError.AddRule(x => !string.IsNullOrWhiteSpace(x) ? null : "Must enter password");
        }

        /// <summary>
        /// An error goes to the QR status line and blocks filling. Fields are overwritten only when
        /// there is no error and at least one value is given; null values become empty strings, so
        /// a call with only an email clears the other three fields.
        /// </summary>
        public void SetValues(string domain, string email, string secretKey, string password, string error)
        {
            QrScanError.Text = error ?? "";

            if (error == null && (domain != null || secretKey != null || email != null || password != null))
            {
                Domain.Text = domain ?? "";
                SecretKey.Text = secretKey ?? "";
                Email.Text = email ?? "";
                Password.Password = password ?? "";

                // Activation and focus are posted through RunOnUIThread; focus goes to Password
                // because the other fields have just been filled.
                The.AppHost.RunOnUIThread(() =>
               {
                   Window.GetWindow(this)?.Activate();
                   Password.Focus();
               });
            }
        }

        private void ScanQRCodeClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            // A new menu is built on each click. The single custom placement at (0,0), plus a
            // vertical offset of the button's height, puts the menu directly under the button.
            var m = new ContextMenu()
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.Custom,
                PlacementTarget = button,
                VerticalOffset = button.ActualHeight,
                CustomPopupPlacementCallback =
                    (popupSize, targetSize, offset)
                        => new[]
                        {
                            new System.Windows.Controls.Primitives.CustomPopupPlacement(
                                new System.Windows.Point(0, 0), System.Windows.Controls.Primitives.PopupPrimaryAxis.Vertical)
                        }
            };

            var mi = new MenuItem() { Header = "From clipboard" };
            mi.Click += (_, __) => ScanFromClipboard();
            m.Items.Add(mi);

            mi = new MenuItem() { Header = "From image file..." };
            mi.Click += (_, __) =>
            {
                var dialog = new OpenFileDialog()
                {
                    CheckFileExists = true,
                    Filter = "Image files|*.png;*.jpg;*.bmp|All files|*.*"
                };

                // ShowDialog returns a nullable bool, so only an explicit true (a file was chosen)
                // proceeds.
                if (dialog.ShowDialog() == true)
                {
                    Bitmap bm;

                    // Only these two constructor failures are mapped to messages:
                    // ArgumentException for content that is not a usable image, and
                    // FileNotFoundException for a missing path. Both return without touching the
                    // fields; other exceptions are not caught here.
                    try
                    {
                        bm = new Bitmap(dialog.FileName);

                        if(bm == null)
                        {
                            Logger.LogWarning("No image in file.");
                            QrScanError.Text = "No image in file.";
                            return;
                        }
                    }
                    catch (ArgumentException ae)
                    {
                        Logger.LogError(ae, "error scanning file.");
                        QrScanError.Text = "Can not use selected file.";
                        return;
                    }
                    catch (FileNotFoundException fe)
                    {
                        Logger.LogError(fe, "file to scan is not found.");
                        QrScanError.Text = "File not found.";
                        return;
                    }

                    // Whatever text the reader decodes goes to FillFromUrl, which decides whether
                    // it is an account link.
                    var bcReader = new BarCodeReader();

                    FillFromUrl(bcReader.CaptureAndAnalyzeBarCode(bm));
                }
            };
            m.Items.Add(mi);

            m.IsOpen = true;
        }

        private void ScanFromClipboard()
        {
            // The clipboard is read through Windows Forms and cast with as, so no image, or one
            // that is not a Bitmap, leads to the warning branch. This also runs on every page
            // load.
            var img = System.Windows.Forms.Clipboard.GetImage() as Bitmap;
            if (img == null)
            {
                Logger.LogWarning("No image in clipboard.");
                QrScanError.Text = "No image in clipboard.";
            }
            else
            {
                var bcReader = new BarCodeReader();

                FillFromUrl(bcReader.CaptureAndAnalyzeBarCode(img));
            }
        }

        /// <summary>
        /// Accepts only a URL with the expected scheme whose first two path parts are team-account
        /// and add. Its email, key and server query values overwrite the fields and clear the
        /// status. The password is not part of the code, so focus moves there.
        /// </summary>
        private void FillFromUrl(string url)
        {
            var p = new ParsedUrl(url);
            
            if (p.Scheme == "onepassword" && p.GetPart(0) == "team-account" && p.GetPart(1) == "add")
            {
                var email = p.GetValue("email");
                var key = p.GetValue("key");
                var domain = p.GetValue("server");

                QrScanError.Text = "";
                Email.Text = email;
                SecretKey.Text = key;
                Domain.Text = domain;
                Password.Focus();
            }
            else
            {
                QrScanError.Text = "No account information found.";
            }
        }

        /// <summary>
        /// Return is marked handled and moves focus down to the next field in the layout; the Email
        /// and SecretKey handlers below do the same.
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

        /// <summary>
        /// Return in the password box submits, the same as the sign-in button.
        /// </summary>
        private async void Password_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                await TrySignInAsync();
            }
        }

        private async void SingInButton_Click(object sender, RoutedEventArgs e)
        {
            await TrySignInAsync();
        }

        private async void CancelButton_Click(object sender, System.EventArgs e)
        {
            await CancelAsync();
        }

        /// <summary>
        /// Returns before any UI change if any of the four validators reports an error. During the
        /// attempt the button is disabled and progress is shown. The finally block restores them
        /// only when sync did not start, including when AttemptToSignInAsync throws, so after a
        /// success the page stays busy until the queued sync navigates away.
        /// </summary>
        private async Task TrySignInAsync()
        {
            if (await ErrorText.HasErrorsAsync(DomainError, SecretKeyError, EmailError, PasswordError))
            {
                return;
            }

            OperationStatus.Text = "";
            ProgressBar.Visibility = Visibility.Visible;
            SignInButton.IsEnabled = false;

            var isSyncStarted = false;

            try
            {
                isSyncStarted = await AttemptToSignInAsync();
            }
            finally
            {
                if (!isSyncStarted)
                {
                    SignInButton.IsEnabled = true;
                    ProgressBar.Visibility = Visibility.Collapsed;
                    Password.Focus();
                }
            }
        }

        private async Task CancelAsync()
        {
            await The.Router.SetDestinationAsync("op://show", false);
        }

        private async void Page_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;

                await CancelAsync();
            }
        }

        private async void CreateAccountButton_Click(object sender, RoutedEventArgs e)
        {
            await The.AppHost.OpenUriAsync("https://start.1password.com/signup/team?type=I");
        }

        /// <summary>
        /// Tries the clipboard for a QR code first and then clears QrScanError, so a clipboard
        /// without an image or without account data shows no message on load, while fields filled
        /// from a valid code stay.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ScanFromClipboard();

            QrScanError.Text = "";
            
            // In this case, with at most one account and an empty vault snapshot, the back button
            // is hidden.
            if (The.AccountManager.AccountsCount <= 1 && The.VaultManager.GetVaultDataSnapshot().Count == 0)
            {
                TitleBar.HideBackButton();
            }
        }

        /// <summary>
        /// Marking the event handled keeps the page from following the link itself; the URI opens
        /// through AppHost instead.
        /// </summary>
        private async void AccountDetailsHyperlink_RequestNavigateAsync(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;

            await The.AppHost.OpenUriAsync(e.Uri);
        }

        /// <summary>
        /// Returns true only when authorization succeeded and a sync was queued. It re-parses
        /// inputs the validators already checked, and a null at any of these early steps returns
        /// false without a status message.
        /// </summary>
        private async Task<bool> AttemptToSignInAsync()
        {
            var uri = UriFromUserInput(Domain.Text);
            if (uri == null)
                return false;

            var secretKey = OnePassword.SecretKey.TryParse(SecretKey.Text);
            if (secretKey == null)
                return false;

            // The trimmed, normalized password encrypts the stored login and may also become the
            // new app master password below.
            var password = The.AppHost.Normalize(Password.Password.Trim());
            if (password == null)
                return false;

            var login = new AccountLogin(secretKey, password);
            // The email is normalized and lowercased so the server-and-email lookup matches a
            // stored row whatever the input's case.
            var email = The.AppHost.Normalize(Email.Text.Trim()).ToLowerInvariant();

            // The app key encrypts the stored login; without it nothing can be saved, so sign-in
            // stops here.
            var dbKey = The.AppLock.AppKey;
            if (dbKey == null)
            {
                Logger.LogError("No database key to sign in to 1Password Account.");
                return false;
            }

            var isAccountPasswordMatchAppPassword = false;

            // One context spans the lookup, insert, authorization and final save or rollback. This
            // keeps the in-memory EncLogin change on an existing row tracked until
            // SaveChanges(false) writes it.
            using (var db = new LocalContext())
            {
                AccountRow accountRow = null;
                var isNewRow = false;

                // The database work runs on the thread pool; accountRow and isNewRow are captured
                // and read after the await.
                await Task.Run(async () =>
                {
                    var server = uri.ToString();
                    // Matches on the scheme-and-server string from UriFromUserInput and the
                    // lowercased email, loading billing rows with it.
                    accountRow = db.Accounts.Include(x => x.AccountBilling)
                        .FirstOrDefault(x => x.Server == server && x.UserEmail == email);

                    isNewRow = accountRow == null;

                    // A new row gets a short UUID, empty placeholder strings and one empty billing
                    // row, and is saved at once; the rollback below deletes it if authorization
                    // fails.
                    if (isNewRow)
                    {
                        accountRow = new AccountRow
                        {
                            AccountUuid = Uuid.CreateShort(),
                            AccountType = "",
                            AccountState = "",
                            TeamName = "",
                            TeamAvatar = "",
                            BaseAttachmentUrl = "",
                            BaseAvatarUrl = "",
                            UserFirstName = "",
                            UserLastName = "",
                            UserAvatar = "",
                            UserUuid = "",
                            UserEmail = email,
                            Server = server,
                            EncLogin = login.Encrypt(dbKey).ToBase64()
                        };

                        accountRow.AccountBilling.Add(new AccountBillingRow
                        {
                            Status = ""
                        });

                        db.Accounts.Add(accountRow);
                        db.SaveChanges();
                    }
                    else
                    {
                        // For an existing row, the previously stored login is decrypted with the
                        // app key and its password is tried against the app lock. If it unlocks,
                        // the app password is replaced after a successful sign-in. A null at any
                        // step leaves the flag false.
                        var appKey = The.AppLock.AppKey;
                        if (appKey != null)
                        {
                            var encryptedAccountLogin = AccountEncryptedLogin.TryCreate(accountRow.EncLogin);
                            if (encryptedAccountLogin != null)
                            {
                                var accountLogin = encryptedAccountLogin.TryDecrypt(appKey);
                                if (accountLogin != null)
                                {
                                    //update account master password if account master password match Device master password
                                    isAccountPasswordMatchAppPassword = (await The.AppLock.TryUnlockAsync(accountLogin.Password)) != null;
                                }
                            }
                        }
                        // The new encrypted login is assigned in memory only; it is persisted only
                        // if authorization succeeds.
                        accountRow.EncLogin = login.Encrypt(dbKey).ToBase64();
                    }
                });

                var acc = The.AccountManager.CreateFromRow(accountRow);
                // Only team account data can authorize; any other data type falls through to the
                // failure path.
                var tad = acc.Data as TeamAccountData;

                if (tad != null && await tad.AuthorizeAsync(false))
                {
                    // On success: save pending changes, save any provisional key under the row id,
                    // then queue a sync whose completion callback navigates on the UI thread.
                    db.SaveChanges(false);
                    await The.AppLock.SaveProvisionalKeyIfAnyAsync(accountRow.Id, login.Password);

                    acc.QueueSync(() =>
                    {
                        The.AppHost.RunOnUIThread(async () =>
                        {
                            await The.Router.SetDestinationAsync("op://show", false);
                        });
                    });

                    // Set only when the old account password unlocked the app. The lock is
                    // recreated with the new password, and an information banner is added on the
                    // UI thread.
                    if (isAccountPasswordMatchAppPassword)
                    {
                        Logger.LogInformation("Updating app master password to match master password of account {id}", acc.Id);

                        await The.AppLock.CreateAsync(password);

                        The.AppHost.RunOnUIThread(() =>
                        {
                            The.BannerManager.Banners.Add(
                                new Banner(null, null)
                                {
                                    Content = "Master password updated for the app",
                                    Style = BannerStyle.Information
                                });
                        });
                    }

                    return true;
                }

                //Remove just added Account Row
                if (isNewRow)
                {
                    // On failure, a row inserted by this attempt is deleted after confirming it
                    // still exists. An existing row is not saved, so its previous encrypted login
                    // stays in the database.
                    if (db.Accounts.FirstOrDefault(x => x.Id == accountRow.Id) != null)
                    {
                        db.Accounts.Remove(accountRow);
                        db.SaveChanges(false);
                    }
                }
                // The wording adds proxy configuration only when HttpExtensions.HasProxyIssues is
                // set.
                if (HttpExtensions.HasProxyIssues)
                {
                    OperationStatus.Text =
                        "Unable to sign in, please check details provided, your network connection and proxy configuration.";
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
                return null;

            userInput = userInput.Trim();

            if (!userInput.StartsWith("http"))
            {
                userInput = $"https://{userInput}";
            }

            if (!userInput.Contains("."))
            {
                userInput += ".1password.com";
            }

            if (!Uri.TryCreate(userInput.ToLowerInvariant(), UriKind.Absolute, out var uri))
            {
                return null;
            }

            return new Uri(uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped));
        }
    }
}
