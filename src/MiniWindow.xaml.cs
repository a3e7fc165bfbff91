/*
 * Shows one borderless popup window at the mouse cursor. It hides when it loses activation, when
 * Escape is pressed or when the app locks, and it can be dragged with the left button.
 * ShowAndFocus reuses the MiniWindow found among the application's windows, or builds one with its
 * saved size and a chrome that starts with no resize border. The first render after each showing
 * gives that border back. Placement needs a presentation source, so PlaceMiniOnScreen falls back
 * to SourceInitialized when the window has none yet, and the size is saved on each deactivation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Media;

namespace TalroNix.OnePassword {
    partial class MiniWindow {
        /// <summary>
        /// Key prefix shared by RestoreSize and SaveSize, so this window's size is stored and read
        /// under one name.
        /// </summary>
        const string MiniSizeConfigurationKey = "mini_";
        /// <summary>
        /// False when the application's window list holds no MiniWindow.
        /// </summary>
        public static bool IsMiniVisible => Instance?.IsVisible ?? false;

        public MiniWindow() {
            InitializeComponent();
            SourceInitialized += Window_SourceInitialized;
            // The window may not stay maximized; MiniWindow_StateChanged puts it back to Normal.
            StateChanged += MiniWindow_StateChanged;
        }

        public static void ShowAndFocus() {
            var window = Instance;
            if(window == null) {
                window = new MiniWindow();
                window.SecureContentControl.SetSecuredContentCreator(()=> new MiniView());
                App.Current.RestoreSize(window, MiniSizeConfigurationKey);
                var helper = new WindowInteropHelper(window);
                // Creating the native handle before Show gives the window a presentation source
                // early, so its chrome and position can be set up before it appears.
                helper.EnsureHandle();
                // Caption and resize border start at zero; Window_ContentRenderedAsync later sets
                // the resize border to the system value.
                WindowChrome.SetWindowChrome(window, new WindowChrome {
                    CaptionHeight = 0,
                    CornerRadius = new CornerRadius(0),
                    GlassFrameThickness = new Thickness(0),
                    NonClientFrameEdges = NonClientFrameEdges.None,
                    UseAeroCaptionButtons = false,
                    ResizeBorderThickness = new Thickness(0)
                });
            }
            // Set on every call, including for an existing window. SetSecuredContentCreator
            // rebuilds the view right away when the control is loaded and the app is unlocked, so
            // each showing can get a fresh MiniView.
            window.SecureContentControl.SetSecuredContentCreator(()=> new MiniView());
            try {
                // Subscribed on each showing; the handler removes itself on its first run.
                window.ContentRendered += window.Window_ContentRenderedAsync;
                window.Show();
                window.Activate();
                // Placed after Show and Activate, at the cursor position of this moment.
                window.PlaceMiniOnScreen();
                window.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            } catch(InvalidOperationException) {
            }
        }

        /// <summary>
        /// Returns the first MiniWindow in the application's window list, or null; ShowAndFocus
        /// builds a new window only when this is null.
        /// </summary>
        static MiniWindow? Instance => Application.Current.Windows.OfType<MiniWindow>().FirstOrDefault();

        void MiniWindow_StateChanged(object? sender, EventArgs e) {
            if(WindowState == WindowState.Maximized) {
                WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// Removes itself and then places the window. PlaceMiniOnScreen subscribes it again if it
        /// is called while no source exists.
        /// </summary>
        private void Window_SourceInitialized(object? sender, EventArgs e) {
            if(sender is Window window) {
                window.SourceInitialized -= Window_SourceInitialized;
            }
            PlaceMiniOnScreen();
        }

        /// <summary>
        /// Runs once per subscription. It does nothing further if the window is hidden or has no
        /// content. Otherwise it simulates a click inside the window, waits 200 ms and then sets
        /// the chrome's resize border to the system value.
        /// </summary>
        private async void Window_ContentRenderedAsync(object? sender, EventArgs e) {
			if(sender is Window window) {
				window.ContentRendered -= Window_ContentRenderedAsync;
				if(!window.IsVisible || window.Content == null) return;
				WindowExtensions.ClickMouseInWindow(window);
				await Task.Delay(200);
				var chrome = WindowChrome.GetWindowChrome(window);
				if (chrome != null){
					chrome.ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness;
					WindowChrome.SetWindowChrome(window, chrome);
				}
			}
        }

        /// <summary>
        /// Saves the size and then hides the window. While a debugger is attached the window stays
        /// visible, so it does not vanish when focus moves to the debugger.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e) {
            if(IsInitialized && IsVisible) {
                App.Current.SaveSize(this, MiniSizeConfigurationKey);
                try {
                    if(!System.Diagnostics.Debugger.IsAttached) {
                        Hide();
                    }
                } catch(InvalidOperationException) {
                }
            }
        }

        /// <summary>
        /// DragMove throws unless the left button is down, so the button state is checked first.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if(sender is Window window) {
                if(Mouse.LeftButton == MouseButtonState.Pressed) {
                    e.Handled = true;
                    window.DragMove();
                }
            }
        }

        /// <summary>
        /// Hides rather than closes, so Instance still finds the window for the next ShowAndFocus.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) {
            if(e.Key == Key.Escape && sender is Window window) {
                window.Hide();
                e.Handled = true;
            }
        }

        void PlaceMiniOnScreen() {
            PresentationSource source = PresentationSource.FromVisual(this);
            if(source == null) {
                // No source yet: placement is retried from Window_SourceInitialized.
                SourceInitialized += Window_SourceInitialized;
            } else {
                // TransformFromDevice converts device pixels into the device-independent units
                // used by Width, Height, Left and Top.
                var transform = source.CompositionTarget!.TransformFromDevice;

                User32.GetCursorPos(out var screenMouse);
                var mouse = transform.Transform(new Point(screenMouse.X, screenMouse.Y));
                // The monitor is picked by the device mouse point; each edge is then clamped
                // into its working area.
                var screenPosition = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)screenMouse.X, (int)screenMouse.Y)).WorkingArea;

                var screenWorkingAreaTopLeft = transform.Transform(new Point(screenPosition.Left, screenPosition.Top));
                var screenWorkingAreaBottomRight = transform.Transform(new Point(screenPosition.Right, screenPosition.Bottom));

                // For example, with the mouse at X 1900, Width 300 and the right edge at 1920, X
                // becomes Max(left, 1620) = 1620. The Max keeps the window's left edge inside the
                // area even when the window is wider than the area.
                if(mouse.X + Width > screenWorkingAreaBottomRight.X) {
                    mouse.X = Math.Max(screenWorkingAreaTopLeft.X, screenWorkingAreaBottomRight.X - Width);
                }

                if(mouse.Y + Height > screenWorkingAreaBottomRight.Y) {
                    mouse.Y = Math.Max(screenWorkingAreaTopLeft.Y, screenWorkingAreaBottomRight.Y - Height);
                }

                Left = mouse.X;
                Top = mouse.Y;
            }
        }

        private void BannersHost_Loaded(object sender, RoutedEventArgs e) {
            var bannersHost = ((ItemsControl)sender);
            // Binds the banner list straight to the items control, so changes to BannersToDisplay
            // show up here.
            bannersHost.ItemsSource = ((BannerManager)The.Banners).BannersToDisplay;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Paired with the unsubscribe in Window_Unloaded, so the lock event holds no handler
            // for an unloaded window.
            The.AppLock.Locked += AppLock_Locked;
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e) {
            The.AppLock.Locked -= AppLock_Locked;
        }

        /// <summary>
        /// Locking hides the window without closing it.
        /// </summary>
        private void AppLock_Locked() {
            Hide();
        }
    }
}
