using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The icon in the notification area with its menu, its notices about browser connections,
    /// and the global hotkeys: Ctrl+Alt+key shows the app, Ctrl+key fills in the foreground
    /// browser, Windows+Shift+L locks (when the setting asks for it).
    /// </summary>
    internal sealed class TaskbarNotificationIcon
    {
        NotifyIcon Icon;
        Action BalloonTipAction;
        readonly List<SystemHotkey> Hotkeys = new List<SystemHotkey>();
        string RegisteredHotkey;
        bool RegisteredWindowsShiftLToLock;
        readonly HashSet<int> NotifiedRejectedProcessIds = new HashSet<int>();
        readonly HashSet<string> NotifiedBrowsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Shows the icon; runs on the UI thread.
        /// </summary>
        public void Start()
        {
            if (Icon != null)
                return;

            var menu = new ContextMenuStrip();
            menu.Items.Add("Open", null, (_, __) => OpenApp());
            menu.Items.Add("Lock", null, (_, __) => The.AppHost.Lock("notification area menu"));
            menu.Items.Add("Settings", null, (_, __) => The.AppHost.ShowSettings());
            menu.Items.Add("Import...", null, (_, __) =>
            {
                System.Windows.Input.ICommand import = new ImportCommand();
                if (import.CanExecute(null))
                    import.Execute(null);
            });
            menu.Items.Add("Get help", null, (_, __) => new GetHelpCommand().Execute(null));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (_, __) => App.Current.Shutdown());

            var mainModule = Process.GetCurrentProcess().MainModule;
            Icon = new NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(mainModule.FileName),
                Text = mainModule.FileVersionInfo.ProductName ?? "",
                ContextMenuStrip = menu,
                Visible = true
            };
            Icon.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    OpenApp();
            };
            Icon.BalloonTipClicked += (_, __) => BalloonTipAction?.Invoke();
        }

        /// <summary>
        /// Removes the icon and the hotkeys; a second call does nothing.
        /// </summary>
        public void Stop()
        {
            The.SettingsChanged -= Settings_Changed;
            UnregisterKeys();

            if (Icon != null)
            {
                Icon.Visible = false;
                Icon.Dispose();
                Icon = null;
            }
        }

        /// <summary>
        /// Registers the hotkeys, and again whenever their settings change; runs on the UI thread.
        /// </summary>
        public void StartKeys(OperationHistory operationHistory)
        {
            RegisterKeys(operationHistory);
            The.SettingsChanged -= Settings_Changed;
            The.SettingsChanged += Settings_Changed;
        }

        /// <summary>
        /// Tells the user once per browser program in a session that it is connected.
        /// </summary>
        public void NotifyBrowserConnected(ProcessInformation processInformation)
        {
            lock (NotifiedBrowsers)
            {
                if (!NotifiedBrowsers.Add(processInformation.FileName ?? ""))
                    return;
            }

            The.AppHost.RunOnUIThread(() => ShowBalloonTip("Browser connected", $"Connected to {processInformation.ProcessName}.", ToolTipIcon.Info, null));
        }

        /// <summary>
        /// Returns true the first time a process is refused, and then (when asked to) tells the
        /// user, who can open the list of refused connections from the notice.
        /// </summary>
        public bool NotifyRejectedConnection(int processId, bool showNotification)
        {
            lock (NotifiedRejectedProcessIds)
            {
                if (!NotifiedRejectedProcessIds.Add(processId))
                    return false;
            }

            if (showNotification)
            {
                The.AppHost.RunOnUIThread(() => ShowBalloonTip("Browser connection refused", "A program that could not be verified tried to connect. Click to see the refused connections.", ToolTipIcon.Warning,
                    () => The.AppHost.ShowSettings(SettingsTabs.Browser)));
            }

            return true;
        }

        void ShowBalloonTip(string title, string text, ToolTipIcon toolTipIcon, Action onClick)
        {
            if (Icon == null)
                return;

            BalloonTipAction = onClick;
            Icon.ShowBalloonTip(5000, title, text, toolTipIcon);
        }

        static void OpenApp() => The.AppHost.OpenMaxi(new MaxiContext(focusToSearch: true));

        void Settings_Changed()
        {
            var settings = The.Settings;
            if (settings.ActivateAppHotkey == RegisteredHotkey && settings.WindowsShiftLToLock == RegisteredWindowsShiftLToLock)
                return;

            The.AppHost.RunOnUIThread(() =>
            {
                var operationHistory = new OperationHistory("hotkeys changed");
                RegisterKeys(operationHistory);
                operationHistory.Flush();
            });
        }

        void RegisterKeys(OperationHistory operationHistory)
        {
            UnregisterKeys();

            RegisteredHotkey = The.Settings.ActivateAppHotkey;
            RegisteredWindowsShiftLToLock = The.Settings.WindowsShiftLToLock;

            if (!string.IsNullOrEmpty(RegisteredHotkey))
            {
                char key = RegisteredHotkey[0];
                Hotkeys.Add(new SystemHotkey(operationHistory, SystemHotkey.Control | SystemHotkey.Alt, key, () =>
                {
                    OpenApp();
                    return true;
                }));
                Hotkeys.Add(new SystemHotkey(operationHistory, SystemHotkey.Control, key, FillInForegroundBrowser));
            }

            if (RegisteredWindowsShiftLToLock)
            {
                Hotkeys.Add(new SystemHotkey(operationHistory, SystemHotkey.Windows | SystemHotkey.Shift, 'l', () =>
                {
                    The.AppHost.Lock("Windows+Shift+L");
                    return true;
                }));
            }
        }

        void UnregisterKeys()
        {
            foreach (var hotkey in Hotkeys)
                hotkey.Dispose();
            Hotkeys.Clear();
        }

        /// <summary>
        /// Asks the extension in the foreground browser for its page, which leads to filling (the
        /// session's AutoFill lets the popup that answers fill a single match); false (the key goes
        /// back to the window) when no connected browser is in front.
        /// </summary>
        static bool FillInForegroundBrowser()
        {
            User32.GetWindowThreadProcessId(User32.GetForegroundWindow(), out int processId);
            var sessions = The.BrowserManager.GetSessionsByProcessId(processId).ToList();
            foreach (var session in sessions)
            {
                session.AutoFill = true;
                session.SendGetActiveUrl();
            }

            return sessions.Count > 0;
        }
    }
}
