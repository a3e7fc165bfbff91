/*
 * Hosts the one main window of the program, which shows a view in a secured content area and can
 * lay a second view, the flyout, over it. Static entry points may be called from any thread: they
 * move to the UI dispatcher, find or create the single instance, restore it from minimized, show
 * and activate it, then set its content or open settings. PostFlyout opens a flyout (remembering
 * keyboard focus and disabling the content beneath) or closes it (restoring focus), and lock
 * events, Escape and clicks on the fog border all close it. Window handlers save bounds on
 * deactivation, restore them on load, and track the last non-minimized state, while a Win32
 * message hook answers WM_GETMINMAXINFO so that maximizing fits the monitor's work area. The
 * accounts menu is rebuilt from the workspace's cloud accounts when its data context changes.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;
using Size = System.Windows.Size;

namespace TalroNix.OnePassword
{
	internal partial class MaxiWindow : Window
	{
		/// <summary>
		/// Prefix handed to both SaveBounds and RestoreBounds; the two calls must use the same key
		/// for saved bounds to be found on the next load.
		/// </summary>
		private const string WindowRectConfigurationKey = "maxi_";

		#region Private non-static variables

		/// <summary>
		/// Set in Window_StateChanged only for non-minimized states, so minimizing keeps the
		/// earlier value. Example: maximize, then minimize, and it stays true, so a later restore
		/// from minimized goes back to Maximized.
		/// </summary>
		private bool WasMaximized = false;
		/// <summary>
		/// Element that had keyboard focus when a flyout opened; PostFlyout puts focus back on it
		/// and clears it on close.
		/// </summary>
		private IInputElement FocusBeforeFlyout = null;

		#endregion

		public MaxiWindow()
		{
			InitializeComponent();

			// The behavior instance is not stored in a field.
			new DropQrCodeBehavior(this);

			// Empty placeholder content until a caller supplies a real view through ShowAndFocus
			// or the settings path.
			SecureContentControl.SetSecuredContentCreator(() => new Canvas());

			var banners = ((BannerManager)The.Banners).BannersToDisplay;
			// Both taskbar progress properties bind one-way to the first entry of the banner
			// display list, so the taskbar reflects whichever banner sits at index 0;
			// BannersHost_Loaded shows the same list in the window.
			BindingOperations.SetBinding(TaskbarItemInfo, System.Windows.Shell.TaskbarItemInfo.ProgressStateProperty, new Binding("[0].ProgressState") { Mode = BindingMode.OneWay, Source = banners });
			BindingOperations.SetBinding(TaskbarItemInfo, System.Windows.Shell.TaskbarItemInfo.ProgressValueProperty, new Binding("[0].ProgressAsDouble") { Mode = BindingMode.OneWay, Source = banners });
		}

		/// <summary>
		/// Brings the window forward with the item view behind it and then toggles the settings
		/// flyout to the requested tab.
		/// </summary>
		public static void ShowAndFocusSettings(SettingsTabs startTab = SettingsTabs.General)
		{
			// Everything below touches WPF objects, so an off-thread call re-queues itself with
			// the same argument and returns at once.
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				The.AppHost.RunOnUIThread(() => ShowAndFocusSettings(startTab));
				return;
			}

			var maxi = FindOrCreateMaxi();

			// If Maxi is not already showing an item or its account list then show
			// its account list.
			if (maxi.SecureContentControl.GetSecuredContent() is MaxiView)
			{
				// do nothing
			}
			else
			{
				// Content is replaced only when it is not already a MaxiView, so an item or list
				// already on screen keeps its state.
				maxi.SecureContentControl.SetSecuredContentCreator(() => new MaxiView(new MaxiContext()));
			}

			// If Maxi is minimized then restore it.
			if (maxi.WindowState == WindowState.Minimized)
				maxi.WindowState = maxi.WasMaximized ? WindowState.Maximized : WindowState.Normal;

			// We can't activate a minimized window, however we can still show it.
			try
			{
				// Show makes the window visible, Activate brings it forward, and MoveFocus puts
				// focus on its first focusable element.
				maxi.Show();
				maxi.Activate();
				maxi.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
			}
			catch (InvalidOperationException)
			{
				// sometimes, VS simulates a mouse click [as it restarts the program when running
				//   it in debugging mode for a second time] -- this will screw up timing and set
				//   the application to minimized while this code is being executed so we must
				//   watch for exceptions and ignore it -- because who cares, it's probably close
				//   to minimized anyway, right?
			}

			// ToggleSettings closes the flyout if settings are already open, so calling this
			// method while settings show hides them.
			maxi.ToggleSettings(startTab);
		}

		/// <summary>
		/// Unlike the settings path, always replaces the secured content with a sign-in view
		/// prefilled from the arguments, then closes any open flyout.
		/// </summary>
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
				var view = new TeamSignInView();
				view.SetValues(domain, email, secretKey, password, error);

				return view;
			});
			maxi.PostFlyout(null);
		}

		/// <summary>
		/// Closes the flyout when it already holds a SettingsView; otherwise opens a new one with
		/// the chosen tab selected.
		/// </summary>
		public void ToggleSettings(SettingsTabs tab = SettingsTabs.General)
		{
			if (FlyoutContentPresenter.Content is SettingsView)
			{
				PostFlyout(null);
			}
			else
			{
				PostFlyout(() =>
				{
					var view = new SettingsView();

					switch (tab)
					{
						case SettingsTabs.Network:
							view.AdvancedTabItem.IsSelected = true;
							// Focus is queued at Background priority so it runs after the new view
							// has been placed in the presenter and laid out; until then the target
							// control is not in the visual tree.
							view.Dispatcher.BeginInvoke(new Action(() => view.ProxyAddress.Focus()), DispatcherPriority.Background);
							break;
						case SettingsTabs.Update:
							view.AboutTabItem.IsSelected = true;
							view.Dispatcher.BeginInvoke(new Action(() => view.UpdateControl.UpdateButton.Focus()), DispatcherPriority.Background);
							break;
						case SettingsTabs.Browser:
							view.BrowserTabItem.IsSelected = true;
							// This tab scrolls its list into view instead of focusing a control.
							view.Dispatcher.InvokeAsync(() => view.RefusedConnectionsItemsList.BringIntoView(), DispatcherPriority.Background);
							break;
						case SettingsTabs.General:
							view.GeneralTabItem.IsSelected = true;
							view.Dispatcher.BeginInvoke(new Action(() => view.AutoStartCheckBox.Focus()), DispatcherPriority.Background);
							break;
					}
					return view;
				});
			}
		}

		/// <summary>
		/// Null closes the flyout; any other value builds and opens one. Closing while the flyout
		/// is already collapsed does nothing, and FocusBeforeFlyout is left as it was.
		/// </summary>
		public void PostFlyout(Func<FrameworkElement> createView)
		{
			if (createView == null)
			{
				if (FlyoutGrid.Visibility == Visibility.Visible)
				{
					FlyoutGrid.Visibility = Visibility.Collapsed;
					FlyoutContentPresenter.Content = null;
					SecureContentControl.IsEnabled = true;
					// Focus first goes to the start of the content, then the line below overrides
					// it when an earlier element was remembered.
					SecureContentControl.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));

					if (FocusBeforeFlyout != null)
					{
						Keyboard.Focus(FocusBeforeFlyout);
						FocusBeforeFlyout = null;
					}
				}
			}
			else
			{
				// Captured before createView runs so the element focused before the flyout is
				// recorded.
				FocusBeforeFlyout = Keyboard.FocusedElement;
				
				var view = createView();

				FlyoutContentPresenter.Content = view;
				FlyoutGrid.Visibility = Visibility.Visible;

				// Disabling the content beneath is deferred to Background priority, after the
				// flyout is shown; closing re-enables it at once.
				view.Dispatcher.BeginInvoke(new Action(() => SecureContentControl.IsEnabled = false), DispatcherPriority.Background);
			}
		}

		/// <summary>
		/// A newly created window is not shown here; callers show it through ShowAndFocus or Show.
		/// </summary>
		public static MaxiWindow FindOrCreateMaxi()
		{
			// because there is only supposed to be one MaxiWindow, find it or create it if it doesn't exist
			return Application.Current.Windows.OfType<MaxiWindow>().FirstOrDefault() ?? new MaxiWindow();
		}
		
		/// <summary>
		/// Sets the content creator, restores from minimized using WasMaximized, then shows,
		/// activates and focuses. postAction sits inside the try, so it is skipped when Show or
		/// Activate throws InvalidOperationException.
		/// </summary>
		public void ShowAndFocus(Func<FrameworkElement> createSecureContentAsync, Action postAction = null)
		{
			SecureContentControl.SetSecuredContentCreator(createSecureContentAsync);

			if (WindowState == WindowState.Minimized)
				WindowState = WasMaximized ? WindowState.Maximized : WindowState.Normal;

			try
			{
				// we can't activate a minimized window, however we can still show it
				Show();
				Activate();
				MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
				postAction?.Invoke();
			}
			catch (InvalidOperationException)
			{
				// sometimes, VS simulates a mouse click [as it restarts the program when running
				//   it in debugging mode for a second time] -- this will screw up timing and set
				//   the application to minimized while this code is being executed so we must
				//   watch for exceptions and ignore it -- because who cares, it's probably close
				//   to minimized anyway, right?
			}
		}

		/// <summary>
		/// Entry point for any thread; off the UI thread the work is queued with the same context
		/// and this call returns at once.
		/// </summary>
		internal static void ShowAndFocusFromAnyThread(MaxiContext maxiContext)
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				The.AppHost.RunOnUIThread(() => ShowAndFocus(maxiContext));
				return;
			}

			ShowAndFocus(maxiContext);
		}

		/// <summary>
		/// With BringToForeground set, a minimized window is restored to Normal whatever
		/// WasMaximized holds, then activated.
		/// </summary>
		static void ShowAndFocus(MaxiContext maxiContext)
		{
			var maxi = FindOrCreateMaxi();
			if (maxiContext.BringToForeground)
			{
				// If Maxi is minimized then restore it.
				if (maxi.WindowState == WindowState.Minimized)
					maxi.WindowState = WindowState.Normal;

				// We can't activate a minimized window, however we can still show it.
				maxi.Activate();
			}

			// With no lock set up or no account in memory or in the database, the sign-in view is
			// shown instead of items.
			if (!The.AppLock.Exists() || !HasAccounts())
			{
				maxi.ShowAndFocus(() => new TeamSignInView());
			}
			else
			{
				// If Maxi is not already showing an item or its account list then show
				// an item (or fake that it is if that item is not currently visible).
				if (maxi.SecureContentControl.GetSecuredContent() is MaxiView)
				{
					// The view already exists, so the context is applied straight to the
					// workspace.
					ApplyContext(maxiContext);
				}
				else
				{
					var view = new MaxiView(maxiContext);
					// ApplyContext runs inside the creator, so it happens when the secured content
					// control builds the view; the search box is focused after the window is
					// shown.
					maxi.ShowAndFocus(() => { ApplyContext(maxiContext); return view; }, () => view.ItemListView.SearchBox.Focus());
				}

				// Any flyout is closed so the requested item is visible.
				maxi.PostFlyout(null);
			}
		}

		/// <summary>
		/// A vault id takes precedence over an account id; when both are set only the vault becomes
		/// active.
		/// </summary>
		private static void ApplyContext(MaxiContext maxiContext)
		{
			if (maxiContext.VaultId.HasValue)
			{
				App.Current.Workspace.Screen.SetActiveCompilation(App.Current.Workspace.GetVault(maxiContext.VaultId.Value)?.ScreenVault);
			}
			else if (maxiContext.AccountId.HasValue)
			{
				App.Current.Workspace.Screen.SetActiveCompilation(App.Current.Workspace.GetAccount(maxiContext.AccountId.Value)?.ScreenAccount);
			}

			if (maxiContext.Item != null)
			{
				// When the item is not in the current display list, the category filter is cleared
				// and all vaults become active so GotoItem can reach it.
				if (!App.Current.Workspace.Maxi.ItemList.DisplayList.OfType<ScreenItem>().Contains(maxiContext.Item))
				{
					App.Current.Workspace.Screen.Maxi.ItemList.CategoryFilter = null;
					App.Current.Workspace.Screen.SetActiveCompilation(AllVaults.Instance);
				}

				App.Current.Workspace.Screen.GotoItem(maxiContext.Item);

				// Edit mode applies only if, after GotoItem, the list's selection is a ScreenItem.
				if (maxiContext.ItemDisplayMode == ItemDisplayModes.Edit && App.Current.Workspace.Screen.Maxi.ItemList.SelectedItem is ScreenItem selectedItem)
					selectedItem.Edit();
			}
		}

		/// <summary>
		/// Buttons are refreshed on every state change, but WasMaximized only on Normal or
		/// Maximized.
		/// </summary>
		private void Window_StateChanged(object sender, EventArgs e)
		{
			UpdateMaximizeButton();

			if (WindowState != WindowState.Minimized)
			{
				WasMaximized = (WindowState == WindowState.Maximized);
				// While locked, focus is moved to the first focusable element after a restore or
				// maximize.
				if (The.AppLock.IsLocked)
				{
					MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
				}
			}
		}

		private void UpdateMaximizeButton()
		{
			// Exactly one of the two buttons is visible at a time: Restore when maximized,
			// Maximize otherwise.
			MaximizeButton.Visibility = WindowState == WindowState.Maximized ? Visibility.Collapsed : Visibility.Visible;
			RestoreButton.Visibility = WindowState == WindowState.Maximized ? Visibility.Visible : Visibility.Collapsed;
		}

		private void BannersHost_Loaded(object sender, RoutedEventArgs e)
		{
			((ItemsControl)sender).ItemsSource = ((BannerManager)The.Banners).BannersToDisplay;
		}

		#region P/Invoke Maximize Menu Override

		private const int WM_GETMINMAXINFO = 0x24;

		private void Window_Deactivated(object sender, EventArgs e)
		{
			// Bounds are saved each time the window loses activation, and content implementing
			// ISaveLayout saves its layout too.
			App.Current.SaveBounds(this, WindowRectConfigurationKey);

			if (SecureContentControl.GetSecuredContent() is ISaveLayout saver)
				saver.SaveLayout();
		}

		/// <summary>
		/// SourceInitialized is the first point where the window handle exists, so the hook is
		/// attached here.
		/// </summary>
		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			// Attach the WindowProc callback
			((HwndSource)HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)).AddHook(new HwndSourceHook(WindowProc));
		}
		
		/// <summary>
		/// Only WM_GETMINMAXINFO is marked handled; every message returns zero, and others leave
		/// handled false so normal processing continues.
		/// </summary>
		private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			switch (msg)
			{
				case WM_GETMINMAXINFO:
					WmGetMinMaxInfo(hwnd, lParam);
					handled = true;
					break;
			}

			return IntPtr.Zero;
		}

		private void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
		{
			var mmi = (User32.MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(User32.MINMAXINFO));

			// Adjust the maximized size and position to fit the work area of the correct monitor.
			var monitor = User32.MonitorFromWindow(hwnd, 2);
			if (monitor != IntPtr.Zero)
			{
				var monitorInfo = new User32.MONITORINFOEX() { cbSize = Marshal.SizeOf(typeof(User32.MONITORINFOEX)), dwFlags = 0 };
				if (User32.GetMonitorInfo(monitor, ref monitorInfo))
				{
					var workArea = monitorInfo.rcWork;
					var minSize = new Point(MinWidth, MinHeight);
					// Maximum size is the work area's extent; position is its offset from the
					// monitor's origin. Example: monitor left 1920 and a 40-pixel taskbar on the
					// left give work area left 1960, so pos.X is 40.
					var max = new Point(Math.Abs(workArea.Right - workArea.Left), Math.Abs(workArea.Bottom - workArea.Top));
					var pos = new Point(Math.Abs(workArea.Left - monitorInfo.rcMonitor.Left), Math.Abs(workArea.Top - monitorInfo.rcMonitor.Top));

					// MinWidth and MinHeight are device-independent units; the composition
					// transform turns them into pixels, e.g. 400 becomes 600 at 150% scaling.
					if (HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).CompositionTarget is CompositionTarget ct)
						minSize = ct.TransformToDevice.Transform(minSize);

					mmi.ptMaxSize.X = (int)max.X;
					mmi.ptMaxSize.Y = (int)max.Y;
					mmi.ptMaxTrackSize.X = mmi.ptMaxSize.X;
					mmi.ptMaxTrackSize.Y = mmi.ptMaxSize.Y;
					mmi.ptMaxPosition.X = (int)pos.X;
					mmi.ptMaxPosition.Y = (int)pos.Y;
					mmi.ptMinTrackSize.X = (int)minSize.X;
					mmi.ptMinTrackSize.Y = (int)minSize.Y;
				}
				else
				{
					var win32Error = Marshal.GetLastWin32Error();
					The.Console.Warning($"Error 0x{win32Error:X} getting monitor info for 1Password window.");
				}
			}

			// The structure is written back even when no monitor info was obtained, in which case
			// its fields are unchanged.
			Marshal.StructureToPtr(mmi, lParam, true);
		}

		#endregion

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Bounds are restored before the buttons are updated so they match the restored state.
			App.Current.RestoreBounds(this, WindowRectConfigurationKey);
			UpdateMaximizeButton();

			try
			{
				DwmApi.EnableBlur(this);
			}
			catch (DllNotFoundException)
			{
				// When the blur library cannot be loaded, a plain white background is used
				// instead.
				Background = Brushes.White;
			}

			The.AppLock.Locked += AppLock_Changed;
			The.AppLock.UnlockStarted += AppLock_Changed;
			// The first call closes any flyout before the lock events take over.
			AppLock_Changed();
		}

		private void Window_Unloaded(object sender, RoutedEventArgs e)
		{
			// Mirrors the subscriptions made in Window_Loaded.
			The.AppLock.Locked -= AppLock_Changed;
			The.AppLock.UnlockStarted -= AppLock_Changed;
		}

		private void AppLock_Changed()
		{
			PostFlyout(null);
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Pending edits are saved only when item content is on screen.
			if (SecureContentControl.GetSecuredContent() is MaxiView)
				App.Current.Workspace.Screen.SaveEdit();
		}

		private void Window_Activated(object sender, EventArgs e)
		{
		}

		private void SettingsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ToggleSettings();
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Escape:
					// Escape is consumed only when a flyout is open; otherwise it is left for
					// other handlers.
					if (FlyoutGrid.Visibility == Visibility.Visible)
					{
						PostFlyout(null);
						e.Handled = true;
					}
					break;
			}
		}

		private void ConsoleCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (The.Console is IConsoleWindow showable)
				showable.ShowWindow();
		}

		private void Window_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// IsKeyboardFocused is true only when the window element itself gets focus, not a
			// child; that focus is redirected to the search box.
			if (IsKeyboardFocused && SecureContentControl.GetSecuredContent() is MaxiView itemView)
			{
				e.Handled = true;
				itemView.ItemListView.SearchBox.Focus();
			}
		}

		private void LockButton_Click(object sender, RoutedEventArgs e)
		{
			The.AppHost.Lock("lock button");
		}

		private async void TwitterMenuItem_ClickAsync(object sender, RoutedEventArgs e)
		{
			await The.AppHost.OpenUriAsync("https://twitter.com/examplevendor");
		}

		private async void FacebookMenuItem_ClickAsync(object sender, RoutedEventArgs e)
		{
			await The.AppHost.OpenUriAsync("https://www.facebook.com/examplevendor");
		}

		private async void NewsletterMenuItem_ClickAsync(object sender, RoutedEventArgs e)
		{
			await The.AppHost.OpenUriAsync("https://vendor.example/newsletter/");
		}

		private void ReleaseNotesMenuItem_Loaded(object sender, RoutedEventArgs e)
		{
			var menuItem = (MenuItem)sender;
			// Header shows the running version string.
			menuItem.Header = $"Release Notes for {App.Current.VersionString}";
		}

		private async void ReleaseNotesMenuItem_ClickAsync(object sender, RoutedEventArgs e)
		{
			// The beta setting selects which release-notes page opens.
			await The.AppHost.OpenUriAsync(The.Settings.IsBetaEnabled
					? "https://app-updates.vendor.example/product_history/OPW6#beta"
					: "https://app-updates.vendor.example/product_history/OPW6");
		}

		private void MinimizeWindowCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.MinimizeWindow(this);
		}

		private void MaximizeWindowCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.MaximizeWindow(this);
		}

		private void RestoreWindowCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.RestoreWindow(this);
		}

		private void CloseWindowCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.CloseWindow(this);
		}

		private void TitleBorder_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Right-clicking the title border opens the system menu at the pointer.
			SystemCommands.ShowSystemMenu(this, e.GetPosition(null));
		}

		private void ExitApplicationCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			App.Current.Shutdown();
		}

		private void FogBorder_MouseButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Clicking the fog behind a flyout closes it.
			PostFlyout(null);
		}

		private void AccountsMenuItem_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var menuItemSeparatorStyle = (Style)Resources["AccountPreviewSeparatorStyle"];
			var menuItemStyle = (Style)Resources["AccountPreviewMenuItemStyle"];
			var menuInfoLabelStyle = (Style)Resources["AccountPreviewLabelStyle"];

			// remove all existing previous accounts
			for (var i = AccountsMenuItem.Items.IndexOf(AccountsMenuSeparator) - 1; i >= 0; --i)
			{
				AccountsMenuItem.Items.RemoveAt(i);
			}

			var accounts = App.Current.Workspace.Screen.CloudAccounts;
			for (var i = 0; i < accounts.Count; i++)
			{
				var accountImage = new AccountImage16View();
				var screenAccount = accounts[i];
				// Each header binding below resolves against screenAccount, set as the menu item's
				// data context.
				accountImage.SetBinding(DataContextProperty, new Binding("AccountImage") { Source = screenAccount });

				var accountMenuItem = new MenuItem() { DataContext = screenAccount, Icon = accountImage };
				accountMenuItem.SetBinding(MenuItem.HeaderProperty, new Binding("Title"));
				
				accountMenuItem.Items.Add(new Separator() { Style = menuItemSeparatorStyle });

				var serverInfoItem = new MenuItem() { Style = menuItemStyle, Icon = new TextBlock() { Style = menuInfoLabelStyle, Text = "Sign-in address" } };
				serverInfoItem.SetBinding(MenuItem.HeaderProperty, new Binding("Server"));
				// Sub-entries are added through the Add helper with a label and an action.
				serverInfoItem.Add("Open in browser", () => The.AppHost.OpenUriAsync(screenAccount.Server));
				serverInfoItem.Add("Copy", () => The.AppHost.CopyToClipboard(screenAccount.Server));
				accountMenuItem.Items.Add(serverInfoItem);

				var emailInfoItem = new MenuItem() { Style = menuItemStyle, Icon = new TextBlock() { Style = menuInfoLabelStyle, Text = "Email address" } };
				emailInfoItem.SetBinding(MenuItem.HeaderProperty, new Binding("Email"));
				emailInfoItem.Add("Copy", () => { The.AppHost.CopyToClipboard(screenAccount.Email); });
				accountMenuItem.Items.Add(emailInfoItem);

				var secretKeyInfoItem = new MenuItem() { Style = menuItemStyle, Icon = new TextBlock() { Style = menuInfoLabelStyle, Text = "Secret key" } };
				secretKeyInfoItem.SetBinding(MenuItem.HeaderProperty, new Binding("SecretKeyPreview"));
				secretKeyInfoItem.Add("Copy", () => screenAccount.CopySecretKey());
				accountMenuItem.Items.Add(secretKeyInfoItem);

				// Set up other devices
				var setupDevicesSubmenuItem = new MenuItem() { Header = "Set up other devices" };
				setupDevicesSubmenuItem.Click += (_, __) => PostFlyout(() => new SetupOtherDevicesFlyout(screenAccount));
				accountMenuItem.Items.Add(setupDevicesSubmenuItem);

				// Sign out
				accountMenuItem.Add("Sign out", screenAccount.SignOutAsync);

				var lastAuthInfoItem = new MenuItem() { FontSize = 10, IsEnabled = false };
				lastAuthInfoItem.SetBinding(MenuItem.HeaderProperty, new Binding("LastAuthText"));
				accountMenuItem.Items.Add(lastAuthInfoItem);

				// Inserting at i keeps the accounts in list order above the separator; three
				// accounts go in at indexes 0, 1 and 2.
				AccountsMenuItem.Items.Insert(i, accountMenuItem);
			}
		}

		internal static bool HasAccounts()
		{
			// The database is queried only when the screen holds no accounts, since || stops at
			// the first true operand.
			return App.Current.Workspace.Screen.Accounts.Any() || Db.AnyAccounts();
		}
	}
}
