/*
 * Hosts PasswordGeneratorView behind a SecureContentControl, so the view is built only while the
 * app is unlocked. ShowNew shows the window, restores its location under its own key, activates it
 * and clicks inside it. Escape closes the window, and focus that lands on the window itself is
 * passed to the generator's Regenerate button.
 */
using System.Windows;
using System.Windows.Input;

namespace TalroNix.OnePassword {
    partial class PasswordGeneratorWindow {
        public PasswordGeneratorWindow(string browserUrl) {
            InitializeComponent();
            SecureContentControl.SetSecuredContentCreator(()=> new PasswordGeneratorView(browserUrl));
        }

        public static void ShowNew(string browserUrl) {
            var passwordGeneratorWindow = new PasswordGeneratorWindow(browserUrl);
            passwordGeneratorWindow.Show();
            // Location key prefix for this window. It is applied after Show, so the window already
            // exists when its location is preserved.
            App.Current.PreserveLocation(passwordGeneratorWindow, "passwordGenerator_");
            passwordGeneratorWindow.Activate();
            WindowExtensions.ClickMouseInWindow(passwordGeneratorWindow);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e) {
            if(e.Key == Key.Escape) {
                e.Handled = true;
                Close();
            }
        }

        /// <summary>
        /// Acts only when the window itself holds focus and the real view is present, not the lock
        /// page. Focus then goes to the Regenerate button.
        /// </summary>
        private void Window_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            if(IsKeyboardFocused && SecureContentControl.GetSecuredContent() is PasswordGeneratorView view) {
                e.Handled = true;
                view.PasswordEditorPopup.RegenerateButton.Focus();
            }
        }
    }
}
