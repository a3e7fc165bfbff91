/*
 * Shows a single reusable borderless popup at the mouse cursor, hosting a MiniView that the secure
 * content control builds lazily. The public ShowAndFocus switches to the UI thread and reuses any
 * open MiniWindow, or else creates one with its saved size and a chrome that has no caption and no
 * resize border. It then shows, activates, places and focuses the window. Once content has
 * rendered, a click is simulated in the window and, after a short pause, the system resize border
 * is restored. Losing activation saves the size and hides the window instead of closing it, so the
 * same instance is found on the next show.
 */
using TalroNix.OnePassword.Desktop;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.Controls;
using TalroNix.OnePassword.WinApi;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace TalroNix.OnePassword.UI
{
	public partial class MiniWindow : Window
	{
		private const string MiniSizeConfigurationKey = "windows:mini:size";

		public static bool IsMiniVisible => Instance?.IsVisible ?? false;

		public MiniWindow()
		{
			InitializeComponent();

			SourceInitialized += Window_SourceInitialized;
		}

		public static void ShowAndFocus(Func<IMiniCaller> getMiniCaller, IProcessInformation processInformation = null)
		{
			if (getMiniCaller == null) throw new ArgumentNullException(nameof(getMiniCaller));

			The.AppHost.RunOnUIThread(() =>
			{
				ShowAndFocus(
					createSecureContentAsync: () =>
					{
						IMiniCaller miniCaller = getMiniCaller();

						// A null caller yields null content for the secure control.
						if (miniCaller == null) return null;

						var result = new MiniView(miniCaller, processInformation);
						result.SetDisplayContext(miniCaller.CreateDisplayContext());

						return result;
					}
				);
			});
		}

		/// <summary>
		/// The open MiniWindow is looked up among the application's windows instead of being kept
		/// in a static field, so a closed window drops out of the search.
		/// </summary>
		private static MiniWindow Instance => Application.Current.Windows.OfType<MiniWindow>().FirstOrDefault();

		private static void ShowAndFocus(Func<FrameworkElement> createSecureContentAsync)
		{
			var instance = Instance;

			if (instance == null)
			{
				instance = new MiniWindow();

				instance.SecureContentControl.SetSecuredContentCreator(createSecureContentAsync);

				App.Current.RestoreSize(instance, MiniSizeConfigurationKey);

				WindowInteropHelper windowInteropHelper = new WindowInteropHelper(instance);
				// Creating the handle now raises SourceInitialized, which places the window at the
				// cursor before it is shown.
				windowInteropHelper.EnsureHandle();

				WindowChrome.SetWindowChrome(instance, new WindowChrome
				{
					CaptionHeight = 0,
					CornerRadius = new CornerRadius(0),
					GlassFrameThickness = new Thickness(0),
					NonClientFrameEdges = NonClientFrameEdges.None,
					UseAeroCaptionButtons = false,
					ResizeBorderThickness = new Thickness(0)
				});
			}

			instance.SecureContentControl.SetSecuredContentCreator(createSecureContentAsync);

			try
			{
				// The handler is subscribed on every show and removes itself after the first
				// render.
				instance.ContentRendered += instance.Window_ContentRenderedAsync;
				instance.Show();
				instance.Activate();

				instance.PlaceMiniOnScreen();
				instance.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
			}
			catch (InvalidOperationException e)
			{
				// Somehow it tries to activate disposed window
			}
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			if (sender is Window window)
			{
				window.SourceInitialized -= Window_SourceInitialized;
			}

			PlaceMiniOnScreen();
		}

		private async void Window_ContentRenderedAsync(object sender, EventArgs e)
		{
			if (sender is Window window)
			{
				window.ContentRendered -= Window_ContentRenderedAsync;

				if (!window.IsVisible || window.Content == null) return;

				window.ClickMouseInWindow();

				// The resize border stays zero until 200 ms after the simulated click, then takes
				// the system value.
				await Task.Delay(200);

				if (WindowChrome.GetWindowChrome(window) is WindowChrome windowChrome)
				{
					windowChrome.ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness;
					WindowChrome.SetWindowChrome(window, windowChrome);
				}
			}
		}

		private void Window_Deactivated(object sender, EventArgs e)
		{
			if (IsInitialized && IsVisible)
			{
				App.Current.SaveSize(this, MiniSizeConfigurationKey);

				try
				{
					// Hiding is skipped under a debugger, where switching focus to the debugger
					// would otherwise deactivate and hide the popup.
					if (!Debugger.IsAttached)
					{
						Hide();
					}
				}
				catch (InvalidOperationException)
				{
					// we wanted to close the window anyway
				}
			}
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is Window window)
			{
				if (Mouse.LeftButton == MouseButtonState.Pressed)
				{
					e.Handled = true;
					window.DragMove();
				}
			}
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape && sender is Window window)
			{
				window.Hide();
				e.Handled = true;
			}
		}

		private void PlaceMiniOnScreen()
		{
			var source = PresentationSource.FromVisual(this);

			// Without a presentation source there is no device transform, so placement is retried
			// once the source is initialized.
			if (source == null)
			{
				SourceInitialized += Window_SourceInitialized;
				return;
			}

			var transformFromDevice = source.CompositionTarget.TransformFromDevice;

			User32.GetCursorPos(out User32.POINT cursorPosition);
			Point mousePosition = transformFromDevice.Transform(new Point(cursorPosition.X, cursorPosition.Y));

			var workingArea = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cursorPosition.X, cursorPosition.Y)).WorkingArea;
			Point workAreaTopLeft = transformFromDevice.Transform(new Point(workingArea.Left, workingArea.Top));
			Point workAreaBottomRight = transformFromDevice.Transform(new Point(workingArea.Right, workingArea.Bottom));

			// Pushes the window back inside the work area on the right and bottom, in
			// device-independent units: with a right edge of 1920, a width of 300 and a cursor X
			// of 1800, X becomes 1620, and Math.Max keeps it from crossing the left or top edge.
			if (mousePosition.X + Width > workAreaBottomRight.X)
			{
				mousePosition.X = Math.Max(workAreaTopLeft.X, workAreaBottomRight.X - Width);
			}

			if (mousePosition.Y + Height > workAreaBottomRight.Y)
			{
				mousePosition.Y = Math.Max(workAreaTopLeft.Y, workAreaBottomRight.Y - Height);
			}

			Left = mousePosition.X;
			Top = mousePosition.Y;
		}
	}
}
