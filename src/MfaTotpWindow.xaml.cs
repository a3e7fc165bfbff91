using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Asks for the code of the authenticator app; Task gives the code, or null when cancelled
    /// or closed.
    /// </summary>
    internal partial class MfaTotpWindow
    {
        readonly int Digits;
        readonly TaskCompletionSource<string> TaskCompletionSource = new TaskCompletionSource<string>();
        public Task<string> Task => TaskCompletionSource.Task;

        public MfaTotpWindow(ScreenAccount account, int digits)
        {
            InitializeComponent();
            Digits = digits;
            // MaxLength only limits typing; Submit still checks the length.
            Code.MaxLength = digits;
            Message.Text = $"Enter the {digits}-digit code from your authenticator app for {account?.Title}.";
            Loaded += (_, __) => Code.Focus();
        }

        void Submit()
        {
            var code = Code.Text.Trim();
            // char.IsDigit accepts any Unicode decimal digit, not only 0 to 9.
            if (code.Length != Digits || !code.All(char.IsDigit))
            {
                ErrorMessage.Text = $"The code has {Digits} digits.";
                return;
            }
            TaskCompletionSource.TrySetResult(code);
            Close();
        }

        void OkButton_Click(object sender, RoutedEventArgs e) => Submit();

        void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// After a successful Submit the result is already set, so this null is ignored.
        /// </summary>
        void Window_Closed(object sender, EventArgs e) => TaskCompletionSource.TrySetResult(null);
    }
}
