/*
 * Hosts a SaveLoginPage for a browser session's login details. The secure content control builds
 * the page lazily from the constructor arguments, and the window is shown at its stored location.
 */
using TalroNix.OnePassword.Browsers;
using TalroNix.OnePassword.Framework;
using Newtonsoft.Json.Linq;
using System.Windows;

namespace TalroNix.OnePassword.UI
{
	/// <summary>
	/// Interaction logic for SaveLoginWindow.xaml
	/// </summary>
	public partial class SaveLoginWindow : Window
	{
		public SaveLoginWindow(BrowserSession browserSession, JObject brainJson, JObject brainOverview, string brainLocation, string nakedDomain, JObject details)
		{
			InitializeComponent();

			SecureContentControl.SetSecuredContentCreator(
				() => new SaveLoginPage(browserSession, brainJson, brainOverview, brainLocation, nakedDomain, details)
			);
		}

		/// <summary>
		/// Follows the same show sequence as the password generator window, but with its own
		/// location key.
		/// </summary>
		public void ShowAndFocus()
		{
			Show();

			App.Current.PreserveLocation(this, "windows:saveLogin:location");

			Activate();

			this.ClickMouseInWindow();
		}
	}
}
