/*
 * Shows a dialog that asks for a proxy username and password, checks them against the proxy
 * through The.ProxyManager, and only then closes. The result reaches callers through Task, which
 * completes with a Credential when the proxy accepts the entry, or with null when the user cancels
 * with the button or Escape. OK and Return both go through AuthenticateCredentials. Error text and
 * focus handlers also set automation names, so screen readers announce the prompt, the errors and
 * the field states.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace TalroNix.OnePassword
{
    internal partial class ProxyCredentials
    {
        private readonly Uri ProxyUri;
        /// <summary>
        /// TrySetResult is used on both paths, so whichever of accept or cancel happens first sets
        /// the result and any later attempt is ignored.
        /// </summary>
        private readonly TaskCompletionSource<Credential> TaskCompletionSource = new TaskCompletionSource<Credential>();
        public Task<Credential> Task { get => TaskCompletionSource.Task; }

        public ProxyCredentials(Uri proxyUri)
        {
            InitializeComponent();
            ProxyUri = proxyUri;
            ProxyServer.Text = proxyUri.Host;
        }

        /// <summary>
        /// Async void because it is started from click and key handlers. The window stays disabled
        /// while the proxy is asked, so a second OK or Return cannot start a parallel check.
        /// </summary>
        private async void AuthenticateCredentials()
        {
            string username = ProxyUserName.Text.Trim();
            string password = ProxyPassword.Password.Trim();
            // Clears the previous error so a stale message is not left showing while a new attempt
            // runs.
            this.ErrorMessage.Text = "";
            this.ErrorMessage.Visibility = Visibility.Collapsed;

            // Both values are trimmed first, so whitespace-only input counts as empty here.
            if (username == "" || password == "")
            {
                this.ErrorMessage.Text = "Username and password are required.";
                this.ErrorMessage.Visibility = Visibility.Visible;
                // Renames the window for automation so a screen reader reads the error out.
                AutomationProperties.SetName(this, this.ErrorMessage.Text);
                this.Focus();
                return;
            }

            this.IsEnabled = false;

            The.Console.Info($"authenticating with proxy server.");
            // No address is passed, so the check runs against the system proxy for the probe URL,
            // not against ProxyUri.
            if (await The.ProxyManager.AreCredentialsValidAsync(username, password))
            {
                The.Console.Info($"user proxy credentials accepted by server.");
                // The target is the proxy host, which is the same key TrySetFromCredentialManager
                // uses to read stored credentials.
                var credential = new Credential(CredentialType.Generic, target: ProxyUri.Host, username: username, password: password);
                TaskCompletionSource.TrySetResult(credential);
                Close();
            }
            else
            {
                The.Console.Warning($"user proxy credentials rejected by server.");
                this.ErrorMessage.Text = "The username or password entered is incorrect.";
                this.ErrorMessage.Visibility = Visibility.Visible;
                AutomationProperties.SetName(this, this.ErrorMessage.Text);
                this.Focus();
            }

            this.IsEnabled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        private void Cancel()
        {
            The.Console.Warning($"proxy authentication manually cancelled.");
            // A null result tells AskAndSetProxyCredentials that the user declined, and it returns
            // false.
            TaskCompletionSource.TrySetResult(null);
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            AuthenticateCredentials();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            AutomationProperties.SetName(this, "Proxy authentication required.");
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    Cancel();
                    break;
                case Key.Return:
                    e.Handled = true;
                    AuthenticateCredentials();
                    break;
            }
        }

        private void ProxyUserName_GotFocus(object sender, RoutedEventArgs e)
        {
            AutomationProperties.SetName(ProxyUserName, $"Username: {ProxyUserName.Text}");
        }

        private void ProxyPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            // Only says whether a password was typed, as "concealed", and never exposes its text.
            AutomationProperties.SetName(ProxyPassword, $"Password: {(ProxyPassword.Password.Length > 0 ? "concealed" : "")}");
        }
    }
}
