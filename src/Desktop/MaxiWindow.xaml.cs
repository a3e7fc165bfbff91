/*
 * Holds the main window, which shows one page at a time: team sign-in, the main vault view,
 * options, password change, import, open-vault or account sign-in. Each public static entry point
 * first moves the call onto the UI thread if needed, then reuses the open MaxiWindow or creates
 * one. It then hands SecureContentControl a function that builds the page. WasMaximized remembers
 * the last non-minimized state so a minimized window comes back as it was. Window bounds are saved
 * under a config key on deactivate and restored on load.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI;
using TalroNix.OnePassword.UI.Behaviors;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.Desktop
{
	public partial class MaxiWindow : Window
	{
		/// <summary>
		/// Static logger shared by all MaxiWindow instances.
		/// </summary>
		private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<MaxiWindow>();
		private const string WindowRectConfigurationKey = "windows:window:0:rect";
		/// <summary>
		/// Only Window_StateChanged updates this, so minimizing keeps the last normal or maximized
		/// state.
		/// </summary>
		private bool WasMaximized;

		public MaxiWindow()
		{
			InitializeComponent();
			new DropQrCodeBehavior(this);

			// This must be done so the SecureContentControl has something in it when it gets onto the visual tree (via the XAML)
			SecureContentControl.SetSecuredContentCreator(() => new System.Windows.Controls.Canvas());
		}

		#region Open/focus/prefocus page methods

		public static void ShowAndFocus(MaxiContext maxiContext)
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				The.AppHost.RunOnUIThread(() => ShowAndFocus(maxiContext));
				return;
			}
			var maxi = FindOrCreateMaxi();

			// With no app lock, or with no account whose data is TeamAccountData, the team sign-in
			// page is shown instead of the vault view.
			if (!The.AppLock.Exists() || The.AccountManager.GetSortedAccountsSnapshot().Count(x => x.Data is TeamAccountData) == 0)
			{
				maxi.ShowAndFocus(() => new TeamSignInPage());
				return;
			}

			// Try to use main page, because it's fast
			if (maxi.SecureContentControl.GetSecuredContent() is MainPage existingPage)
			{
				// Reusing the page already shown keeps its state and avoids rebuilding it.
				FocusMainPage(existingPage);
				if (maxi.WindowState == WindowState.Minimized)
				{
					maxi.WindowState = maxi.WasMaximized ? WindowState.Maximized : WindowState.Normal;
				}
				// Show or Activate can throw InvalidOperationException, and it is swallowed so the
				// request simply ends. Unlike the private ShowAndFocus, this branch also calls
				// Activate.
				try
				{
					maxi.Show();
					maxi.Activate();
					maxi.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
				}
				catch (InvalidOperationException)
				{
				}
				return;
			}

			// Else build main page async
			Func<FrameworkElement> createSecureContentAsync = () =>
			{
				var mainPage = new MainPage();
				FocusMainPage(mainPage);

				return mainPage;
			};

			maxi.ShowAndFocus(createSecureContentAsync);

			void FocusMainPage(MainPage view)
			{
				// A null context skips every filter change, but RefreshIfPending still runs.
				if (maxiContext != null)
				{
					if (maxiContext.VaultId != null)
					{
						// The vault filter is cleared and then set to the single requested vault,
						// so earlier vault filters do not linger.
						view.DisplayContext.FilterByVaultId.Clear();
						view.DisplayContext.FilterByVaultId.Add(maxiContext.VaultId.Value);
					}
					if (maxiContext.ItemId != null)
					{
						// FirstOrDefault makes CurrentItem null when no loaded item has the
						// requested id.
						view.DisplayContext.CurrentItem = view.DisplayContext.Items.FirstOrDefault(x => x.Id == maxiContext.ItemId);
					}
					if (maxiContext.ItemDisplayMode != null)
					{
						view.DisplayContext.DisplayMode = maxiContext.ItemDisplayMode.Value;
					}
				}

				view.DisplayContext.RefreshIfPending();
			}
		}

		public static void ShowAndFocusOptions(OptionsTabs startTab = OptionsTabs.General)
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				The.AppHost.RunOnUIThread(() => ShowAndFocusOptions(startTab));
				return;
			}
			var maxi = FindOrCreateMaxi();
			maxi.ShowAndFocus(() =>
			{
				var view = new OptionsPage();
				// Only Network and Update select a tab here, and Update selects AboutTabItem. Any
				// other value, General included, leaves the page's default tab.
				switch (startTab)
				{
					case OptionsTabs.Network:
						view.NetworkTab.IsSelected = true;
						break;
					case OptionsTabs.Update:
						view.AboutTabItem.IsSelected = true;
						break;
				}
				return view;
			});
		}

		public static void ShowAndFocusPasswordChange()
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				The.AppHost.RunOnUIThread(() => ShowAndFocusPasswordChange());
				return;
			}
			var maxi = FindOrCreateMaxi();
			maxi.ShowAndFocus(() => new ChangeMasterPasswordPage());
		}

		public static void ShowAndFocusImport()
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				The.AppHost.RunOnUIThread(() => ShowAndFocusImport());
				return;
			}
			var maxi = FindOrCreateMaxi();
			maxi.ShowAndFocus(() => new ImportPage());
		}

		public static void ShowAndFocusOpenVault(FolderVaultPreview vaultPreview)
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				The.AppHost.RunOnUIThread(() => ShowAndFocusOpenVault(vaultPreview));
				return;
			}
			var maxi = FindOrCreateMaxi();
			maxi.ShowAndFocus(() =>
			{
				var view = new OpenVaultPage();
				view.SetVault(vaultPreview);
				return view;
			});
		}

		public static void ShowAndFocusAccountSignIn(string domain, string email, string secretKey, string password, string error)
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				The.AppHost.RunOnUIThread(() => ShowAndFocusAccountSignIn(domain, email, secretKey, password, error));
				return;
			}
			var maxi = FindOrCreateMaxi();
			maxi.ShowAndFocus(() =>
			{
				var view = new TeamSignInPage();
				view.SetValues(domain, email, secretKey, password, error);
				return view;
			});
		}

		private static MaxiWindow FindOrCreateMaxi()
		{
			// Reusing the first open MaxiWindow means repeated requests replace the content of one
			// window instead of opening more.
			return Application.Current.Windows.OfType<MaxiWindow>().FirstOrDefault() ?? new MaxiWindow();
		}

		private void ShowAndFocus(Func<FrameworkElement> createSecureContentAsync)
		{
			// The page is built by the creator given here, so each call replaces what the window
			// shows.
			SecureContentControl.SetSecuredContentCreator(createSecureContentAsync);
			if (WindowState == WindowState.Minimized)
			{
				// Example: maximized, then minimized, then asked to show, gives Maximized because
				// WasMaximized is still true.
				WindowState = this.WasMaximized ? WindowState.Maximized : WindowState.Normal;
			}
			try
			{
				this.Show();
				this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
			}
			catch (InvalidOperationException)
			{
			}
		}

		#endregion

		#region Event handling methods

		private void Window_StateChanged(object sender, EventArgs e)
		{
			if (WindowState != WindowState.Minimized)
			{
				this.WasMaximized = WindowState == WindowState.Maximized;
			}
		}

		private void BannersHost_Loaded(object sender, RoutedEventArgs e)
		{
			((System.Windows.Controls.ItemsControl)sender).ItemsSource = The.BannerManager.Banners;
		}

		private void Window_Deactivated(object sender, EventArgs e)
		{
			// Bounds and page layout are saved each time the window loses activation, not only
			// when it closes.
			App.Current.SaveBounds(this, WindowRectConfigurationKey);
			// Only pages that implement ISaveLayout save their layout.
			if (SecureContentControl.GetSecuredContent() is ISaveLayout sl)
			{
				sl.SaveLayout();
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			App.Current.RestoreBounds(this, WindowRectConfigurationKey);
		}

		#endregion
	}
}
