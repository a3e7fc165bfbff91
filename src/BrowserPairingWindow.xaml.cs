/*
 * Shows a pairing prompt for a browser session with the pairing code and details of the connecting
 * process. The user's choice comes back through one of two callbacks: Accept when Authorize is
 * clicked, and Refuse when the window closes any other way.
 */
using System;
using System.Windows;
using System.Windows.Documents;

namespace TalroNix.OnePassword
{
    [Obsolete]
    partial class BrowserPairingWindow : Window
    {
        readonly Action Accept;
        readonly Action Refuse;
        /// <summary>
        /// Set on Authorize before the window closes, so that OnClosing does not also call Refuse.
        /// </summary>
        bool IsAccepted;

        internal BrowserPairingWindow(string code, BrowserSession session, Action accept, Action refuse)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            InitializeComponent();

            Accept = accept ?? throw new ArgumentNullException(nameof(accept));
            Refuse = refuse ?? throw new ArgumentNullException(nameof(refuse));

            BrowserInformation.DataContext = session.Connection.ProcessInformation;
            // Replaces the {browser} placeholder in the text block's XAML text with the name of
            // the connecting process.
            BrowserNameTextBlock.Text = BrowserNameTextBlock.Text.Replace("{browser}", session.Connection.ProcessInformation.ProcessName);
            // A string is a sequence of characters, so each character of the code becomes its own
            // item.
            CodeTextBlock.ItemsSource = code;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!IsAccepted)
                Refuse();

            base.OnClosing(e);
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void Authorize_Click(object sender, RoutedEventArgs e)
        {
            // Must be set before Close, because Close runs OnClosing, which would otherwise call
            // Refuse; Accept runs only after the window has closed.
            IsAccepted = true;
            Close();
            Accept();
        }

        void BrowserHyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (((Hyperlink)sender).DataContext is ProcessInformation processInformation)
            {
                The.AppHost.OpenFileLocation(processInformation.FileName);
            }
        }

        async void LearnMoreHyperlink_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Marked handled so the hyperlink's own navigation does not also run; the URI is
            // opened through the app host instead.
            e.Handled = true;
            if (sender is Hyperlink hyperlink)
                await The.AppHost.OpenUriAsync(hyperlink.NavigateUri);
        }
    }
}
