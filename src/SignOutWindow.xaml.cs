/*
 * Modal confirmation dialog. Null texts are shown as empty. The owner is the first MaxiWindow, or
 * none. It returns true only when the dialog ends with OK.
 */
using System.Linq;
using System.Windows;

namespace TalroNix.OnePassword {
    partial class SignOutWindow {
        public SignOutWindow() {
            InitializeComponent();
        }

        public bool ShowModal(string title, string message, string okButtonText, string cancelButtonText) {
            Title = title ?? "";
            Message.Text = message ?? "";
            OkButton.Content = okButtonText ?? "";
            CancelButton.Content = cancelButtonText ?? "";
            Owner = System.Windows.Application.Current.Windows.OfType<MaxiWindow>().FirstOrDefault();
            return ShowDialog() == true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            // Setting DialogResult ends ShowDialog, and ShowModal then returns false.
            DialogResult = false;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
        }
    }
}
