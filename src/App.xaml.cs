/*
 * Runs startup, shutdown and app-wide services for a WPF desktop application: single-instance
 * hand-off, window layout persistence, lock and sync timers, exception handling and database
 * schema upgrades. The constructor wires error handlers, settings and the database path before the
 * XAML loads. OnStartup hands the command line to an already running instance over a per-session
 * named pipe and quits, or else creates and shows the main window. The one-time ContentRendered
 * handler then starts the rest: the pipe command reader, timers, network tracking, updates, crash
 * prompts and data refresh. IsWelcomeStart and IsSilentStart are set in OnStartup and read later
 * in that handler to decide whether the main view opens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.HockeyApp;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The build number is part of both AssemblyVersionString and the client string below, so
        /// changing it changes both; "6.8." + "496" becomes "6.8.496".
        /// </summary>
        public const string BuildString = "496";
        public const string AssemblyVersionString = "6.8." + App.BuildString;
        public const string TalroNixClient = "1Password for Windows/" + App.BuildString;
        /// <summary>
        /// StartDatabase compares the stored schema_version against this value to skip migrations,
        /// and also uses it as a switch case label, so it has to stay a constant that differs from
        /// every other case label there.
        /// </summary>
        public const string LatestSchema = "11.3";

        /// <summary>
        /// Started on a background task in MaxiWindow_ContentRendered, and only when the configured
        /// maximum number of connections is above zero.
        /// </summary>
        private readonly NativeMessagingBrowserListener NativeMessagingBrowserListener = new NativeMessagingBrowserListener();
        /// <summary>
        /// Set to a 5 second interval in AfterInitializeComponent and started in
        /// MaxiWindow_ContentRendered; each tick checks for user idle time and for a required lock.
        /// </summary>
        private readonly DispatcherTimer LockTimer = new DispatcherTimer();
        /// <summary>
        /// Set to a 10 minute interval in AfterInitializeComponent and started as the final step of
        /// MaxiWindow_ContentRendered, so periodic syncs never begin before startup is complete.
        /// </summary>
        private readonly DispatcherTimer SyncTimer = new DispatcherTimer();

        /// <summary>
        /// True only when the database file already exists and /silent was passed; the main view is
        /// then not opened after startup.
        /// </summary>
        private bool IsSilentStart = false;
        /// <summary>
        /// True when no database file existed at startup; the sign-in view is shown instead of
        /// opening the main view.
        /// </summary>
        private bool IsWelcomeStart = false;
        /// <summary>
        /// Makes AskToSendCrashesAsync check for stored crash reports at most once per process.
        /// </summary>
        private bool IsCrashesChecked = false;

        /// <summary>
        /// Holds the id that Banners.Post returned and passes it back on the next call, so later
        /// read-only errors refer to the same banner.
        /// </summary>
        private int ReadOnlyDatabaseWarningBannerId = 0;

        /// <summary>
        /// When set, every first-chance exception is written to the console with its stack trace,
        /// which can be very noisy.
        /// </summary>
        public bool LogErrorsThrown = false;

        /// <summary>
        /// Hides Application.Current with a typed cast so callers can reach App members directly.
        /// </summary>
        public static new App Current => (App)Application.Current;

        /// <summary>
        /// Set by StartDatabase when the database file did not exist; StartNetwork then starts
        /// proxy configuration for the new database.
        /// </summary>
        public static bool IsFreshDB { get; private set; }

        /// <summary>
        /// Taken from the "Workspace" XAML resource at the end of the constructor and null until
        /// then, which is why the exception handlers reach it through the null-conditional
        /// operator.
        /// </summary>
        internal WorkspaceData Workspace { get; }

        /// <summary>
        /// Parses the file version attribute; when it cannot be parsed, a Version of 0.0 is
        /// returned instead of null.
        /// </summary>
        public Version Version { get { Version.TryParse(typeof(App).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version, out Version version); return version ?? new Version(); } }

        public string VersionString { get { Version.TryParse(typeof(App).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version, out Version version); return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "unidentified version"; } }

        public string Title { get { return typeof(App).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product; } }

        /// <summary>
        /// Captured in StartNetwork and then kept current by the NetworkAvailabilityChanged
        /// handler.
        /// </summary>
        public bool IsNetworkAvailable { get; private set; }

        public App()
        {
            // Error handlers are attached first so exceptions during the rest of construction are
            // already counted and filtered through ShouldCrash.
            StartErrorLogging();
            Thread.CurrentThread.Name = "UI thread";
            OverrideMenuDropAlignment();

            // The.Setup must run before ChooseDatabaseFileNames, which reads the database path
            // from The.Settings.
            The.Setup();
            ChooseDatabaseFileNames();

            // XAML resources exist only after InitializeComponent, so the workspace lookup below
            // has to follow it.
            InitializeComponent();

            AfterInitializeComponent();

            Workspace = (WorkspaceData)Current.Resources["Workspace"];
        }

        public void SaveBounds(Window window, string configurationKey)
        {
            // The key joins the caller's key with a hash of the monitor configuration, so every
            // monitor arrangement keeps its own layout; RestoreBounds holds the normal size even
            // while the window is maximized.
            The.Settings.SetWindowLayout(configurationKey + WindowExtensions.GetMonitorsConfigHash(), new JObject
            {
                ["x"] = window.RestoreBounds.X,
                ["y"] = window.RestoreBounds.Y,
                ["w"] = window.RestoreBounds.Width,
                ["h"] = window.RestoreBounds.Height,
                ["state"] = window.WindowState.ToString()
            });
        }

        public void RestoreBounds(Window window, string configurationKey)
        {
            try
            {
                JObject layout = The.Settings.GetWindowLayout(configurationKey + WindowExtensions.GetMonitorsConfigHash());
                // All four numbers must be present and parse; if any is missing the window is
                // centered on screen instead.
                if (layout != null &&
                    double.TryParse(Json.GetString(layout, "x", null), out double x) &&
                    double.TryParse(Json.GetString(layout, "y", null), out double y) &&
                    double.TryParse(Json.GetString(layout, "w", null), out double width) &&
                    double.TryParse(Json.GetString(layout, "h", null), out double height))
                {
                    Rect stored = new Rect(x, y, width, height);
                    Rect virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                    // The stored rectangle is confined to the virtual screen spanning all
                    // monitors, so a layout saved on a monitor that is now gone is not placed
                    // entirely off screen.
                    Rect bounds = RectExtensions.ConfineTo(stored, virtualScreen);
                    // If the state is missing or does not parse, the default value
                    // WindowState.Normal is used.
                    Enum.TryParse(Json.GetString(layout, "state", null), out WindowState state);
                    The.Console.Info($"Restoring bounds to {bounds}, stored {stored}, virtual screen {virtualScreen}, state {state}");
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    window.Left = bounds.Left;
                    window.Top = bounds.Top;
                    window.Width = bounds.Width;
                    window.Height = bounds.Height;
                    // A minimized state is restored as Normal so the window does not come up
                    // hidden in the taskbar.
                    window.WindowState = state == WindowState.Minimized ? WindowState.Normal : state;
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
            }
            catch (ArgumentException) { }
            catch (FormatException) { }
            catch (InvalidOperationException) { }
        }

        public void SaveSize(Window window, string configurationKey)
        {
            // Unlike SaveBounds, the key has no monitor hash, so one size is shared by all monitor
            // arrangements; RestoreSize reads it back with the same key.
            The.Settings.SetWindowLayout(configurationKey, new JObject
            {
                ["w"] = window.RestoreBounds.Size.Width,
                ["h"] = window.RestoreBounds.Size.Height
            });
        }

        public void RestoreSize(Window window, string configurationKey)
        {
            JObject layout = The.Settings.GetWindowLayout(configurationKey);
            if (layout != null)
            {
                // A missing or unparsable value leaves 0, which the checks below raise to the
                // minimum; for example, with no "w" entry and MinWidth 400 the width becomes 400.
                double.TryParse(Json.GetString(layout, "w", null), out double width);
                double.TryParse(Json.GetString(layout, "h", null), out double height);
                if (width < window.MinWidth)
                {
                    width = window.MinWidth;
                }
                if (height < window.MinHeight)
                {
                    height = window.MinHeight;
                }
                window.Width = width;
                window.Height = height;
            }
        }

        public void PreserveLocation(Window window, string configurationKey)
        {
            // Only the position is restored here; the size comes from the window's own measured
            // content.
            JObject layout = The.Settings.GetWindowLayout(configurationKey + WindowExtensions.GetMonitorsConfigHash());
            if (layout != null &&
                double.TryParse(Json.GetString(layout, "x", null), out double x) &&
                double.TryParse(Json.GetString(layout, "y", null), out double y))
            {
                // Forces measurement so DesiredSize is valid before it is used as the size of the
                // confined rectangle.
                window.UpdateLayout();
                Rect workArea = SystemParameters.WorkArea;
                // SystemParameters.WorkArea is the primary monitor minus the taskbar; the checks
                // below also clamp each edge, e.g. work area 0..1000 with x 900 and width 300
                // moves x to 700.
                Rect bounds = RectExtensions.ConfineTo(new Rect(new Point(x, y), window.DesiredSize), SystemParameters.WorkArea);
                if (bounds.Right > workArea.Right)
                {
                    bounds.X = workArea.Right - bounds.Width;
                }
                // Checked after the right edge, so a window wider than the work area ends up flush
                // with the left edge.
                if (bounds.X < workArea.X)
                {
                    bounds.X = workArea.X;
                }
                if (bounds.Bottom > workArea.Bottom)
                {
                    bounds.Y = workArea.Bottom - bounds.Height;
                }
                if (bounds.Y < workArea.Y)
                {
                    bounds.Y = workArea.Y;
                }
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = bounds.Left;
                window.Top = bounds.Top;
            }

            // The position is saved each time the window loses activation, so the last place
            // survives even without a close handler.
            window.Deactivated += (_, __) =>
            {
                The.Settings.SetWindowLayout(configurationKey + WindowExtensions.GetMonitorsConfigHash(), new JObject
                {
                    ["x"] = window.RestoreBounds.Location.X,
                    ["y"] = window.RestoreBounds.Location.Y
                });
            };
        }

        /// <summary>
        /// Logout runs only when an app lock exists and is unlocked, so repeated calls or calls
        /// before any account exists do nothing.
        /// </summary>
        public void Lock(string reason)
        {
            // AppLock can have "automatic" locks, to be checked with time. We're interested only in actively currently UNLOCKED app,
            // triggering LOCK is actively meaningful only in that state.
            if (The.AppLock.Exists() && !The.AppLock.IsLocked)
            {
                The.AppLock.Logout();
                The.Console.Info($"App locked ({reason}).");
            }
        }

        /// <summary>
        /// Reads a whole relative pack resource into memory, returning null when the resource
        /// stream is null, when one read returns fewer bytes than the stream length, or on an
        /// IOException.
        /// </summary>
        public static byte[] TryGetResourceBytes(string uri)
        {
            try
            {
                using (Stream stream = Application.GetResourceStream(new Uri(uri, UriKind.Relative))?.Stream)
                {
                    if (stream != null)
                    {
                        byte[] buffer = new byte[stream.Length];
                        if (stream.Read(buffer, 0, buffer.Length) == buffer.Length)
                        {
                            return buffer;
                        }
                    }
                }
            }
            catch (IOException)
            {
                return null;
            }

            return null;
        }

        internal static string GetCurrentRegion()
        {
            // Win32 locale information type for the ISO 3166 country name, i.e. a two-letter
            // region code.
            const int LOCALE_SISO3166CTRYNAME = 0x5A;

            StringBuilder buffer = new StringBuilder(32);

            // A null locale name asks GetLocaleInfoEx for the user's default locale; a return of 0
            // means failure and gives null.
            int charCount = Kernel32.GetLocaleInfoEx(null, LOCALE_SISO3166CTRYNAME, buffer, buffer.Capacity);
            if (charCount != 0)
            {
                return buffer.ToString();
            }

            return null;
        }

        internal void RevealButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button &&
                button.DataContext is IPassword viewModel)
            {
                // Toggles only when revealing is allowed; when CanReveal is false the password is
                // forced back to hidden.
                viewModel.IsRevealed = viewModel.CanReveal && !viewModel.IsRevealed;
            }
        }

        internal void LargeTypeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button &&
                button.DataContext is IPassword viewModel &&
                viewModel.CanReveal)
            {
                // An open window bound to the same view model is reused, so repeated clicks bring
                // one large-type window forward instead of opening more.
                Window existingWindow = Current.Windows.OfType<Window>().FirstOrDefault(x => x.DataContext == button.DataContext);
                if (existingWindow == null)
                {
                    Window window = new Window
                    {
                        DataContext = button.DataContext,
                        Content = new LargeTypeControl
                        {
                            Focusable = true,
                            Text = viewModel.Password
                        },
                        SizeToContent = SizeToContent.WidthAndHeight,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        WindowStyle = WindowStyle.ToolWindow,
                        Topmost = true,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    // Escape or a left click anywhere in the window closes it.
                    window.KeyDown += (_, keyEventArgs) =>
                    {
                        if (keyEventArgs.Key == Key.Escape)
                        {
                            keyEventArgs.Handled = true;
                            window.Close();
                        }
                    };
                    window.MouseLeftButtonUp += (_, mouseEventArgs) =>
                    {
                        mouseEventArgs.Handled = true;
                        window.Close();
                    };
                    existingWindow = window;
                }
                // Showing and then activating puts the window, new or reused, in front with focus.
                existingWindow.Show();
                existingWindow.Activate();
                e.Handled = true;
            }
        }

        internal void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button &&
                button.DataContext is IHaveValueForClipboard viewModel)
            {
                The.AppHost.CopyToClipboard(viewModel.ValueForClipboard);
                e.Handled = true;
            }
        }

        internal void LogCertificateDetails(X509Certificate2 x509)
        {
            if (x509 != null)
            {
                try
                {
                    // Builds the chain from the given certificate and logs each element from index
                    // 0 onward with its statuses; a chain that fails to build is logged once as a
                    // warning.
                    using (X509Chain chain = new X509Chain())
                    {
                        if (chain.Build(x509))
                        {
                            for (int i = 0; i < chain.ChainElements.Count; i++)
                            {
                                X509ChainElement element = chain.ChainElements[i];
                                string statuses = element.ChainElementStatus.Length == 0 ? "n/a" :
                                    string.Join(",", element.ChainElementStatus.Select(x => $"{x.Status} ({x.StatusInformation})"));
                                string information = string.IsNullOrEmpty(element.Information) ? "n/a" : element.Information;
                                string cert = element.Certificate.ToString(true);
                                The.Console.Info($"certificate chain element[{i}]; statuses {statuses}; information {information}; {cert}");
                            }
                        }
                        else
                        {
                            The.Console.Warning($"failed to build certificate chain for {x509.ToString(true)}");
                        }
                    }
                }
                catch(CryptographicException ex)
                {
                    The.Console.Error($"failed to analyze certificate {x509.ToString(true)}\n{ex}");
                }
            }
            else
            {
                The.Console.Warning("attempt to log null certificate");
            }
        }

        internal static async Task ShowChangeLogAsync()
        {
            // The beta setting only adds a fragment that points the same change log page at beta
            // releases.
            await The.AppHost.OpenUriAsync(The.Settings.IsBetaEnabled ? "https://app-updates.example/product_history/OPW6#beta" : "https://app-updates.example/product_history/OPW6");
        }

        private static void OverrideMenuDropAlignment()
        {
            // Listening for system parameter changes lets the override be applied again whenever
            // Windows changes the menu drop alignment at run time.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
            ForceMenuDropAlignment();
        }

        private static void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "MenuDropAlignment":
                    ForceMenuDropAlignment();
                    break;
            }
        }

        private static void ForceMenuDropAlignment()
        {
            if (SystemParameters.MenuDropAlignment)
            {
                // SystemParameters caches the setting in a private static field; writing false
                // there makes menus and popups drop left-aligned whatever the system setting says.
                FieldInfo fieldInfo = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
                if (fieldInfo != null)
                {
                    fieldInfo.SetValue(null, false);
                }
                else
                {
                    // Without that field the override is skipped and only a warning is logged.
                    The.Console.Warning($"SystemParameters.{"_menuDropAlignment"} private field is not found. Menus and popups may appear at the wrong side.");
                }
            }
        }

        /// <summary>
        /// Both a dispatcher crash and a normal exit stop the taskbar icon so it does not linger;
        /// the timers are only configured here and started later in MaxiWindow_ContentRendered.
        /// </summary>
        private void AfterInitializeComponent()
        {
            this.DispatcherUnhandledException += (_, __) => The.TaskbarNotificationIcon.Stop();
            this.Exit += (_, __) => The.TaskbarNotificationIcon.Stop();

            try
            {
                AppKeyData.SgxMasterKeyRequest = Sgx.DeriveMasterKeyAsync;
                The.ProxyManager.RegisterEvents();
                this.InitLanguage();

                LockTimer.Interval = TimeSpan.FromSeconds(5);
                LockTimer.Tick += LockTimerTick;

                SyncTimer.Interval = TimeSpan.FromMinutes(10);
                SyncTimer.Tick += SyncTimerTick;
            }
            catch (Exception ex)
            {
                The.Console.Error($"failed to init\n{ex}");
                throw;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Another instance in this session already received the arguments and Shutdown has
            // been called, so no window is created.
            if (OtherInstanceDetected(e.Args))
            {
                // The other instance takes control. This instance quit.
                return;
            }

            // Start console if requested
            if (e.Args.Any(x => "/console".Equals(x, StringComparison.OrdinalIgnoreCase)))
            {
                (The.Console as IConsoleWindow)?.ShowWindow();
            }

            // Register classes that require application initialization
            RegisterUIClassHandlers();

            // This instance gets CLR control.
            MaxiWindow window = new MaxiWindow();
            // Further startup runs in MaxiWindow_ContentRendered after the window first renders,
            // keeping the first frame from waiting on it.
            this.MainWindow = window;
            window.ContentRendered += MaxiWindow_ContentRendered;

            bool dbFileExists = File.Exists(Db.FilePath);
            if (!dbFileExists)
            {
                this.IsWelcomeStart = true;
                // A missing database file means a first run, so the secured content area shows the
                // team sign-in view.
                window.SecureContentControl.SetSecuredContentCreator(() => new TeamSignInView());
            }

            if (e.Args.Any(x => "/justupdated".Equals(x, StringComparison.OrdinalIgnoreCase)))
            {
                AddJustUpdatedBanner();
            }

            // Silent start is ignored on a first run, because the user needs the sign-in view.
            this.IsSilentStart = dbFileExists && e.Args.Any(x => "/silent".Equals(x, StringComparison.OrdinalIgnoreCase));

            if (this.IsSilentStart)
            {
                // The window is shown minimized without activation so its first render, and the
                // startup it triggers, still happens; it is then closed at Background priority,
                // after pending higher-priority dispatcher work.
                window.ShowActivated = false;
                window.WindowState = WindowState.Minimized;
                window.Show();
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    window.Close();
                }));
            }
            else
            {
                window.Show();
                window.Activate();
            }

            The.TaskbarNotificationIcon.Start();

            // Excludes this executable from Windows Error Reporting; a nonzero result is logged as
            // an 8-digit hex code and startup goes on.
            int res = Wer.WerAddExcludedApplication(Process.GetCurrentProcess().MainModule.FileName, false);
            if (res != 0)
            {
                The.Console.Error($"Failed to exclude application from Windows Error Reporting, code {res:x8}.");
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            The.TaskbarNotificationIcon.Stop();
            base.OnExit(e);
        }

        private void AddJustUpdatedBanner()
        {
            The.Banners.Post(
                $"1Password has just been updated to version {AssemblyVersionString}",
                BannerStyle.Warning,
                action: async () => await ShowChangeLogAsync());
        }

        /// <summary>
        /// Async void event handler: an exception thrown after an await goes to the dispatcher's
        /// unhandled exception handler and so through ShouldCrash.
        /// </summary>
        private async void MaxiWindow_ContentRendered(object sender, EventArgs e)
        {
            // This handler should only be called once.
            ((Window)sender).ContentRendered -= MaxiWindow_ContentRendered;

            // Initialize operation history. This object will be used to log different messages during application initialization process.
            OperationHistory operationHistory = new OperationHistory("app start");

            // Log startup information
            operationHistory.Add("app", $"{VersionString}, {(Environment.Is64BitProcess ? 64 : 32)} bit");
            operationHistory.Add(".NET", Environment.Version.ToString());
            operationHistory.Add("OS", $"{Environment.OSVersion}, {(Environment.Is64BitOperatingSystem ? 64 : 32)} bit, system uptime: {DiagnosticsWriter.GetSystemUpTime()}");
            // The session id is logged because instance detection and the pipe name both depend on
            // it.
            operationHistory.Add("user session id", (long)Process.GetCurrentProcess().SessionId);

            // Track user sessions
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

            // Starting other instances activate this instance by sending a command on a named pipe.
            StartCommandThread();

            // Start timer to lock programmatically by timeouts
            LockTimer.Start();

            // The session switch tracking, command reader and lock timer are already running here;
            // everything below waits for the workspace start task.
            await Workspace.StartTask;

            // Write to the app lock operation history whether account exists.
            The.AppLock.OnStarted();

            // Start network connectivity tracking
            StartNetwork(operationHistory);

            // Start native messaging service for browser extensions if enabled
            int maxNativeMessagingConnections = The.Settings.BrowserMaxNativeMessagingConnections;
            // Zero or a negative value turns the browser listener off.
            if (maxNativeMessagingConnections > 0)
            {
                // The listener starts on the thread pool and is not awaited, so its failures do
                // not block startup.
                Task noWait = Task.Run(() => NativeMessagingBrowserListener.Start(operationHistory, maxNativeMessagingConnections));
            }

            // Auto updates and Crashes button setup
            HockeyClient hockeyClient = (HockeyClient)HockeyClient.Current;
            // Configures the HockeyApp client and tags reports with the assembly version string
            // used elsewhere in this class.
            hockeyClient.Configure("YOUR_HOCKEYAPP_APP_ID");
            var wpfPlatformHelper = (HockeyPlatformHelperWPF)hockeyClient.PlatformHelper;
            wpfPlatformHelper.AppVersion = App.AssemblyVersionString;

            The.AppUpdater.StartAutoUpdateChecks(operationHistory);

            // If never locked, we should make user provisional key present in app key
            The.AppLock.SetupProvisionalKeyIfMust(alwaysSetup: false);

            // Load user data from database and populate UI
            Current.Workspace.ScheduleRefreshFromDatabase("app started");

            // Open UI
            if (!this.IsWelcomeStart &&
                !this.IsSilentStart)
            {
                // The main view opens only for a normal start, not for first runs or silent
                // starts.
                The.AppHost.OpenMaxi(new MaxiContext(focusToSearch: true));
            }

            // Begin ask to send crashes
            _ = AskToSendCrashesAsync();

            // Begin testing one's password against known leaks if online
            The.Watchtower.Start(operationHistory);

            // Begin monitoring global keys
            The.TaskbarNotificationIcon.StartKeys(operationHistory);

            // Writes the collected startup entries out, with a time mark.
            operationHistory.Flush(markTime: true);

            // In case this instance has been started to handle an onepassword:// link
            if (Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith("onepassword://", StringComparison.OrdinalIgnoreCase)) is string url)
            {
                AddTeamAccountFromUrl(url);
            }

            // Start periodic sync timer
            this.SyncTimer.Start();
        }

        /// <summary>
        /// Track network availability.
        /// </summary>
        private void StartNetwork(OperationHistory operationHistory)
        {
            try
            {
                // The current state is read before subscribing, so IsNetworkAvailable has a value
                // even if no change event ever fires.
                IsNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
                NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChangedAsync;

                // Proxy configuration runs on the thread pool only for a database created in this
                // run.
                if (IsFreshDB)
                {
                    Task.Run(async () => await The.ProxyManager.ConfigureProxyAsync());
                }
            }
            catch (SocketException ex)
            {
                // A socket error is only recorded; IsNetworkAvailable then keeps whatever value
                // was set before it.
                operationHistory.Add("failed network availability tracking", ex.ToString());
            }
        }

        private async void NetworkChange_NetworkAvailabilityChangedAsync(object sender, NetworkAvailabilityEventArgs e)
        {
            // On reconnect, every account is authorized before syncs start; 30000 is passed to
            // StartAllSyncs, whereas the periodic timer passes 0.
            IsNetworkAvailable = e.IsAvailable;
            if (IsNetworkAvailable)
            {
                The.Console.Info("Network is available again, checking for offline edits.");
                await Workspace.AuthorizeAllAsync();
                Workspace.StartAllSyncs(30000);
            }
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Every session switch reason locks when the setting is on, not only a workstation
            // lock; the reason is added to the lock message.
            if (The.Settings.LockWhenWindowsLocked)
            {
                The.AppHost.Lock($"windows locked ({e.Reason})");
            }
        }

        private void StartCommandThread()
        {
            // Serves one client at a time: each pass creates a pipe server, waits for a client,
            // reads its lines until it closes, then loops to create a new server.
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // The pipe name is per session, matching the name OtherInstanceDetected
                        // connects to.
                        using (NamedPipeServerStream namedPipeServer = new NamedPipeServerStream(App.GetNamedPipeName(), PipeDirection.In))
                        {
                            namedPipeServer.WaitForConnection();
                            using (StreamReader reader = new StreamReader(namedPipeServer))
                            {
                                while (true)
                                {
                                    // Null means the client closed its end, which ends this
                                    // connection and starts the next wait.
                                    string line = reader.ReadLine();
                                    if (line == null)
                                        break;

                                    // Each line is handled on the UI thread; line is declared
                                    // inside the loop, so every queued action sees its own value,
                                    // and unknown lines are ignored.
                                    The.AppHost.RunOnUIThread(() =>
                                    {
                                        // The "show window" command.
                                        if (line == "op://window/show")
                                        {
                                            The.AppHost.OpenMaxi(new MaxiContext(focusToSearch: true));
                                        }
                                        else if (line.StartsWith("onepassword-help://report", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Help report link handling
                                            ParsedUrl url = new ParsedUrl(line);
                                            _ = GetHelpCommand.OpenSupportAsync(url.GetValue("reference"));
                                        }
                                        else if (line.StartsWith("onepassword://team-account/add", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Pairing link handling
                                            AddTeamAccountFromUrl(line);
                                        }
                                    });
                                }
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        // An IO error ends the thread for good, after which later instances can no
                        // longer hand off commands.
                        The.Console.Error($"failed to process external communication\n{ex}");
                        return;
                    }
                }
            })
            {
                // A background thread does not keep the process alive once the UI exits.
                IsBackground = true,
                Name = "command reader",
                Priority = ThreadPriority.BelowNormal,
            };
            thread.Start();
        }

        private void AddTeamAccountFromUrl(string url)
        {
            ParsedUrl info = new ParsedUrl(url);
            // The link must have the onepassword scheme and its first two parts must be
            // "team-account" and "add"; otherwise sign-in opens with an error message instead of
            // prefilled values.
            if (info.Scheme != "onepassword" ||
                info.GetPart(0) != "team-account" ||
                info.GetPart(1) != "add")
            {
                The.AppHost.ShowTeamSignIn(error: "No account information found.");
            }
            else
            {
                // The server, email and key query values prefill the sign-in form; missing values
                // are passed as ParsedUrl returns them.
                The.AppHost.ShowTeamSignIn(
                    domain: info.GetValue("server"),
                    email: info.GetValue("email"),
                    secretKey: info.GetValue("key"));
            }
        }

        private bool OtherInstanceDetected(string[] args)
        {
            Process thisProcess = Process.GetCurrentProcess();
            // Only processes with the same name in the same user session count, so instances for
            // other users on the machine are ignored.
            Process otherProcess = Process.GetProcessesByName(thisProcess.ProcessName)
                .Where(p => p.Id != thisProcess.Id
                    && p.SessionId == thisProcess.SessionId)
                .FirstOrDefault();
            if (otherProcess != null)
            {
                using (NamedPipeClientStream namedPipe = new NamedPipeClientStream(".", App.GetNamedPipeName(), PipeDirection.Out))
                {
                    try
                    {
                        // Waits up to 500 ms; a failure to connect is swallowed, and this instance
                        // still shuts down below even though nothing was sent.
                        namedPipe.Connect(500);
                    }
                    catch (IOException) { }
                    catch (TimeoutException) { }
                    catch (UnauthorizedAccessException) { }

                    if (namedPipe.IsConnected)
                    {
                        try
                        {
                            using (StreamWriter writer = new StreamWriter(namedPipe))
                            {
                                // With no arguments the other instance is told to show its window;
                                // otherwise every argument is sent on its own line for the command
                                // reader.
                                if (args.Length == 0)
                                {
                                    writer.WriteLine("op://window/show");
                                }
                                else
                                {
                                    foreach (string arg in args)
                                    {
                                        writer.WriteLine(arg);
                                    }
                                }
                            }
                        }
                        catch (IOException)
                        {
                            // A write failure returns false so this instance starts normally
                            // instead of quitting.
                            return false;
                        }
                    }

                    // Shutdown is requested and true returned, which makes OnStartup return before
                    // creating any window.
                    Shutdown();
                    return true;
                }
            }

            return false;
        }

        private static string GetNamedPipeName()
        {
            // Including the session id keeps instances in different sessions from talking to each
            // other.
            return $"1Password-{Process.GetCurrentProcess().SessionId}";
        }

        private void PasswordBoxWithPlaceholder_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox source &&
                source.Template.FindName("Placeholder", source) is TextBlock textBlock)
            {
                // Sets placeholder visibility from the password at load time only.
                textBlock.Visibility = string.IsNullOrEmpty(source.Password) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private async Task AskToSendCrashesAsync()
        {
            if (this.IsCrashesChecked == false)
            {
                // The flag is set before the await, so a second call made while the first is
                // pending does nothing.
                this.IsCrashesChecked = true;
                HockeyClient hockeyClient = (HockeyClient)HockeyClient.Current;
                if (await hockeyClient.AnyCrashesAvailableAsync())
                {
                    // The action sends the stored crashes and the cancel deletes them; the
                    // thank-you banner is posted first, then posted again with null text under its
                    // own id, after a 3 s pause on success or right after an error banner.
                    The.Banners.Post(
                        "1Password quit unexpectedly.\nPlease click here to submit the report to our team.",
                        BannerStyle.Error,
                        action: async () =>
                        {
                            int thankYouBannerId = The.Banners.Post("Thank you", BannerStyle.Error);
                            bool isOk = await The.HockeyClientHelper.SendCrashesAndDeleteAfterwardsAsync();
                            if (isOk)
                            {
                                await Task.Delay(3000);
                            }
                            else
                            {
                                The.Banners.Post("Error sending crash reports", BannerStyle.Error);
                            }
                            The.Banners.Post(null, BannerStyle.Information, thankYouBannerId);
                        },
                        cancel: async () => await hockeyClient.DeleteAllCrashesAsync());
                }
            }
        }

        private void TextBox_PreviewUpDownKeyDown(object sender, KeyEventArgs e)
        {
            TextBox source = (TextBox)sender;
            switch (e.Key)
            {
                case Key.Up:
                    if (!source.AcceptsReturn ||
                        source.GetLineIndexFromCharacterIndex(source.CaretIndex) == 0)
                    {
                        e.Handled = true;
                        source.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
                    }
                    break;

                case Key.Down:
                    if (!source.AcceptsReturn ||
                        source.GetLineIndexFromCharacterIndex(source.CaretIndex) == source.LineCount - 1)
                    {
                        e.Handled = true;
                        source.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                    }
                    break;
            }
        }

        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is UserControl source &&
                source.Focusable)
            {
                // Marking the click handled keeps the focus from moving on to a child element.
                source.Focus();
                e.Handled = true;
            }
        }

        private void ToggleGroupButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button source &&
                source.DataContext is GroupPart group)
            {
                // Flips the group's visibility each click.
                group.IsVisible = !group.IsVisible;
            }
        }

        private void StartErrorLogging()
        {
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Dispatcher exceptions are marked handled and the app keeps running unless
            // ShouldCrash returns true.
            this.DispatcherUnhandledException += (object sender, DispatcherUnhandledExceptionEventArgs e) =>
            {
                if (!ShouldCrash("App", e.Exception))
                {
                    e.Handled = true;
                }
            };
            // Unobserved task exceptions are marked observed under the same ShouldCrash rule.
            TaskScheduler.UnobservedTaskException += (object sender, UnobservedTaskExceptionEventArgs e) =>
            {
                if (!ShouldCrash("Task", e.Exception))
                {
                    e.SetObserved();
                }
            };
        }

        private void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            // Workspace is still null for exceptions raised during construction, hence the
            // null-conditional operator.
            this.Workspace?.ExceptionsThrown.Increment(1L);
            if (this.LogErrorsThrown)
            {
                The.Console.Warning($"throw new {e.Exception.GetType()}({e.Exception.Message})\n{new StackTrace(1, true)}");
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            this.Workspace?.ExceptionsUnhandled.Increment(1L);
            // A terminating exception is logged as an error, others as a warning; the handler
            // cannot stop termination.
            if (e.IsTerminating)
            {
                The.Console.Error($"exception is not handled, terminating\n{e.ExceptionObject}");
            }
            else
            {
                The.Console.Warning($"exception is not handled\n{e.ExceptionObject}");
            }
        }

        private bool ShouldCrash(string source, Exception ex)
        {
            const int SQLITE_READONLY = 8;

            // Every exception tested here is written to the Windows Application event log as a
            // warning.
            System.Diagnostics.EventLog.WriteEntry("Application", $"ShouldCrash tests {ex}", System.Diagnostics.EventLogEntryType.Warning);

            // If the exception was a SQLite "attempt to write a readonly database" error then we
            // should display a read only message to the user.
            if (ex is DbUpdateException &&
                ex.InnerException is Microsoft.Data.Sqlite.SqliteException sqliteEx &&
                sqliteEx.SqliteErrorCode == SQLITE_READONLY)
            {
                ShowReadOnlyDatabaseWarning();
                return false;
            }

            // A file load failure still crashes, but first its file name and fusion log go to the
            // event log.
            if (ex is FileLoadException fileLoadException)
            {
                System.Diagnostics.EventLog.WriteEntry("Application", $"1Password faced evil file load error.\nFile:{fileLoadException.FileName}\nFusion log:{fileLoadException.FusionLog}", System.Diagnostics.EventLogEntryType.Error);
            }

            return true;
        }

        private void ShowReadOnlyDatabaseWarning()
        {
            this.ReadOnlyDatabaseWarningBannerId = The.Banners.Post(
                "Database file is in read only mode, no changes can be saved.",
                BannerStyle.Error,
                this.ReadOnlyDatabaseWarningBannerId);
        }

        private void ChooseDatabaseFileNames()
        {
            // Environment variables in the configured path are expanded, e.g.
            // %LOCALAPPDATA%\x\data.sqlite becomes a full path under the user's profile.
            Db.FilePath = Environment.ExpandEnvironmentVariables(The.Settings.DatabasePath);
            string dir = Path.GetDirectoryName(Db.FilePath);
            // A bare file name has an empty directory part, so no directory is created for it.
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        internal static void StartDatabase(OperationHistory operationHistory)
        {
            // Update database if necessary
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // A fast config read runs first; only an older or unknown schema leads to the slow
                // read and the migration steps, and every path that does not return early ends in
                // the EF migration below.
                using (Db db = new Db("starting database"))
                {
                    ConfigRow toUpgrade;
                    bool isMigrate = false;

                    // If the file does not exist, it is created below by the schema migration.
                    if (The.AppHost.IsDatabaseFileExists(Db.FilePath))
                    {
                        try
                        {
                            List<ConfigRow> configRowsFast = db.GetConfigRowsFast();
                            The.UserSecrets.Load(configRowsFast);

                            // Return early if the database schema is not older than the app and no schema nor data migrations are required.
                            if (configRowsFast.Any(x => x.Name == "schema_version" && x.Value == LatestSchema))
                            {
                                operationHistory.Add("schema", LatestSchema);
                                return;
                            }

                            // Otherwise run migrations one step at time.
                            List<ConfigRow> configRowsSlow = db.GetConfigRowsSlow();
                            toUpgrade = configRowsSlow.FirstOrDefault(x => x.Name == "schema_version");
                            // Old versions chain through goto: "10" or "10.1" runs the storage
                            // migration, then the settings upgrade to 10.3, then the 10.4 data
                            // migration, before falling through to the EF migration.
                            switch (toUpgrade?.Value)
                            {
                                case "10":
                                case "10.1":
                                {
                                    DataMigrations.MigrateDropboxOneDriveToLocal(db, toUpgrade);
                                    goto case "10.2";
                                }

                                case "10.2":
                                {
                                    The.Settings.UpgradeFromConfigTable(db, configRowsSlow);

                                    toUpgrade.Value = "10.3";
                                    db.SaveChanges();
                                    goto case "10.3";
                                }

                                case "10.3":
                                {
                                    DataMigrations.MigrateTo10_4(db);

                                    toUpgrade.Value = "10.4";
                                    // Changes are saved without being accepted, so the tracked
                                    // entities keep their pending state.
                                    db.SaveChanges(acceptAllChangesOnSuccess: false);
                                    break;
                                }

                                case "10.4":
                                {
                                    break;
                                }

                                case "11":
                                {
                                    // Schema "11" needs a data migration after the EF schema
                                    // migration, so it is only flagged here.
                                    isMigrate = true;
                                    break;
                                }

                                case "11.1":
                                case "11.2":
                                {
                                    break;
                                }

                                case LatestSchema:
                                {
                                    operationHistory.Add("schema", LatestSchema);
                                    return;
                                }

                                // A missing or unknown schema_version simply falls through to the
                                // EF migration.
                                default:
                                    break;
                            }
                        }
                        catch (Microsoft.Data.Sqlite.SqliteException ex)
                        {
                            The.Console.Error($"database schema validation fail\n{ex}");
                        }
                    }
                    else
                    {
                        // No file means a new database; StartNetwork reads this flag later to
                        // start proxy configuration.
                        IsFreshDB = true;
                    }

                    // Create the database if it does not exist, or migrate it to the newest schema.
                    db.Database.Migrate();

                    // The latest schema version is written after the EF migration, so the next
                    // start takes the fast early return.
                    db.SetSchema(LatestSchema);
                    operationHistory.Add("created schema", LatestSchema);

                    if (isMigrate)
                    {
                        // Runs after the EF migration, only when the stored schema was "11".
                        DataMigrations.MigrateTo6_8(operationHistory, db);
                    }
                }
            }
            finally
            {
                operationHistory.Add("data file", Db.FilePath);
                operationHistory.Add("time", watch);
            }
        }

        private void LockTimerTick(object sender, object e)
        {
            try
            {
                // Auto-lock applies only while unlocked and with a positive timeout;
                // GetLastInputInfo gives the tick count of the last input, so with 300 seconds the
                // app locks once idle time reaches 300000 ms.
                if (!The.AppLock.IsLocked && The.Settings.AutoLockSeconds > 0)
                {
                    User32.LASTINPUTINFO lii = new User32.LASTINPUTINFO();
                    lii.cbSize = Marshal.SizeOf(lii);
                    User32.GetLastInputInfo(out lii);
                    if (Environment.TickCount - lii.dwTime >= The.Settings.AutoLockSeconds * 1000)
                    {
                        The.AppHost.Lock("inactivity");
                        return;
                    }
                }

                // Otherwise the app lock decides whether a lock is needed, which the lock message
                // attributes to a changed master password.
                if (!The.AppLock.IsLockRequired())
                {
                    return;
                }

                The.AppHost.Lock("master password changed");
            }
            catch (Exception ex)
            {
                The.Console.Error($"failed to handle lock timer tick\n{ex}");
                // Rethrowing hands the exception to the dispatcher handler, where ShouldCrash
                // decides whether the app goes down.
                throw;
            }
        }

        private void SyncTimerTick(object sender, object e)
        {
            // Passes 0 to StartAllSyncs, unlike the reconnect handler, which passes 30000.
            this.Workspace.StartAllSyncs(0);
        }

        private void InitLanguage()
        {
            // The language setting counts only where switching is allowed; otherwise, or when it
            // is not set, the system's UI language is taken if there are strings for it, and else
            // the English default stays.
            string language = The.Settings.CanChangeLanguage ? The.Settings.Language : null;
            if (string.IsNullOrEmpty(language))
            {
                language = System.Globalization.CultureInfo.CurrentUICulture.Name;
            }
            // The code must match a locale code exactly, so "de-AT" does not fall back to a "de"
            // entry.
            if (The.Strings.AvailableLocales.Any(x => x.Code == language))
            {
                The.Strings.Locale = language;
            }
        }

        private void RegisterUIClassHandlers()
        {
            RegisterComboBoxClassHandlers();
        }

        private void RegisterComboBoxClassHandlers()
        {
            // A class handler applies to every ComboBox in the app: Space opens a closed dropdown,
            // and in an open one selects the focused item and closes it.
            EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.KeyDownEvent, new KeyEventHandler((object sender, KeyEventArgs e) =>
            {
                if (sender is ComboBox comboBox &&
                    e.Key == Key.Space)
                {
                    if (!comboBox.IsDropDownOpen)
                    {
                        comboBox.IsDropDownOpen = true;
                    }
                    else if (FocusManager.GetFocusedElement(FocusManager.GetFocusScope(comboBox)) is ComboBoxItem item)
                    {
                        // When the items are ComboBoxItem objects the item itself is selected;
                        // otherwise the data item is its content.
                        if (comboBox.ItemsSource is IEnumerable<ComboBoxItem>)
                        {
                            comboBox.SelectedItem = item;
                        }
                        else
                        {
                            comboBox.SelectedItem = item.Content;
                        }
                        comboBox.IsDropDownOpen = false;
                    }
                }
            }));
        }

        /// <summary>
        /// The Windows event log that the app writes its entries to.
        /// </summary>
        internal System.Diagnostics.EventLog EventLog { get; } = new System.Diagnostics.EventLog("Application");
    }
}
