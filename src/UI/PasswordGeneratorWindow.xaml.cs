/*
 * Opens a new generator window on each call, building its PasswordGeneratorView lazily through the
 * secure content control, restoring the stored location after showing, and closing on Escape.
 */
using TalroNix.OnePassword.Framework;
using System.Windows;
using System.Windows.Input;

namespace TalroNix.OnePassword.UI
{
	public partial class PasswordGeneratorWindow : Window
	{
		public PasswordGeneratorWindow()
		{
			InitializeComponent();

			SecureContentControl.SetSecuredContentCreator(
				() => new PasswordGeneratorView()
			);
		}

		public static void ShowNew()
		{
			new PasswordGeneratorWindow().ShowAndFocus();
		}

		public void ShowAndFocus()
		{
			Show();

			App.Current.PreserveLocation(this, "windows:passwordGenerator:location");

			Activate();

			this.ClickMouseInWindow();
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				e.Handled = true;
				// Escape closes the window rather than hiding it, so each ShowNew builds a fresh
				// window.
				Close();
			}
		}
	}
}
