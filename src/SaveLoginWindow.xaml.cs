/*
 * Hosts a SaveLoginView built from the browser session and login data, behind a
 * SecureContentControl. ShowAndFocus shows the window, restores its location under its own key,
 * activates it and clicks inside it. Escape closes it on key up.
 */
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {
    partial class SaveLoginWindow {
        public SaveLoginWindow(BrowserSession browserSession, JObject brainJson, JObject brainOverview, string brainLocation, string nakedDomain, JObject details) {
            InitializeComponent();
            SecureContentControl.SetSecuredContentCreator(()=> new SaveLoginView(browserSession, brainJson, brainOverview, brainLocation, nakedDomain, details));
        }

        public void ShowAndFocus() {
            Show();
            App.Current.PreserveLocation(this, "saveLogin_");
            Activate();
            WindowExtensions.ClickMouseInWindow(this);
        }

        /// <summary>
        /// Reacts on key up, not key down, and closes the window.
        /// </summary>
        private void Page_KeyUp(object sender, KeyEventArgs e) {
            if(e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
