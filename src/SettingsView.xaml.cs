using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The settings flyout. Each control shows the current setting and saves a change through
    /// Settings (user.json), the user secrets (proxy) or the registry (start and link handlers).
    /// </summary>
    internal partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();

            var settings = The.Settings;

            // General
            new RegistryExpectationCheckBoxBinding(AutoStartCheckBox, AutoStartRegistration.IsRegistered, () => AutoStartRegistration.Register(false), AutoStartRegistration.Unregister);
            HotkeyTextBox.Text = settings.ActivateAppHotkey;
            BindCheckBox(WindowsShiftLToLockCheckBox, settings.WindowsShiftLToLock, x => The.Settings.SetWindowsShiftLToLock(x));
            BindCheckBox(AnimateCheckBox, settings.Animate, x => The.Settings.SetAnimate(x));
            BindCheckBox(UseRichIconsCheckBox, settings.UseRichIcons, x => The.Settings.SetUseRichIcons(x));
            BindCheckBox(AutoSaveCheckBox, settings.AutoSave, x => The.Settings.SetAutoSave(x));
            VaultsView.Render();

            // Security
            BindComboBox(AutoLockComboBox, settings.AutoLockSeconds, new[] { 0, 60, 300, 600, 1800, 3600 }, x => The.Settings.SetAutoLockSeconds(x));
            BindCheckBox(LockWhenWindowsLockedCheckBox, settings.LockWhenWindowsLocked, x => The.Settings.SetLockWhenWindowsLocked(x));
            BindComboBox(ClearClipboardComboBox, settings.ClearClipboardAfterSeconds, new[] { 0, 30, 60, 90, 120, 300 }, x => The.Settings.SetClearClipboardAfterSeconds(x));
            BindCheckBox(ConcealPasswordsCheckBox, settings.ConcealPasswords, x => The.Settings.SetConcealPasswords(x));

            // Browser
            new RegistryExpectationCheckBoxBinding(ChromeCheckBox, ChromeNativeMessaging.IsRegistered, () => ChromeNativeMessaging.Register(false), ChromeNativeMessaging.Unregister);
            new RegistryExpectationCheckBoxBinding(FirefoxCheckBox, FirefoxNativeMessaging.IsRegistered, () => FirefoxNativeMessaging.Register(false), FirefoxNativeMessaging.Unregister);
            new RegistryExpectationCheckBoxBinding(HelperCheckBox, HelperRegistration.IsRegistered, () => HelperRegistration.Register(false), HelperRegistration.Unregister);
            BindCheckBox(AutoSubmitCheckBox, settings.AutoSubmit, x => The.Settings.SetAutoSubmit(x));
            BindCheckBox(CopyTotpAfterFillCheckBox, settings.CopyTotpAfterFill, x => The.Settings.SetCopyTotpAfterFill(x));
            RefusedConnectionsItemsList.ItemsSource = NativeMessagingBrowserListener.RefusedConnections;

            // Advanced
            var proxyConfig = ProxyConfig.CreateFromEncryptedBytes(The.UserSecrets.EncryptedProxyCredentials);
            ProxyAddress.Text = proxyConfig?.Address ?? "";
            ProxyUserName.Text = proxyConfig?.UserName ?? "";
            ProxyPassword.Password = proxyConfig?.Password ?? "";
            new RegistryExpectationCheckBoxBinding(HelpLinksCheckBox, GetHelpRegistration.IsRegistered, GetHelpRegistration.Register, GetHelpRegistration.Unregister);
            DiagnosticsButton.Command = new GenerateDiagnosticsReportCommand();

            // About
            UpdateControl.Init();
            GetHelpButton.Command = new GetHelpCommand();
        }

        static void BindCheckBox(CheckBox checkBox, bool value, Action<bool> set)
        {
            checkBox.IsChecked = value;
            // Click, not Checked, so setting IsChecked above saves nothing back. An indeterminate
            // null counts as false.
            checkBox.Click += (_, __) => set(checkBox.IsChecked == true);
        }

        /// <summary>
        /// Offers the values (0 reads "Never"); a current value not among them is offered too.
        /// </summary>
        static void BindComboBox(ComboBox comboBox, int value, int[] seconds, Action<int> set)
        {
            // Sorted ascending. For example, a stored 45 among 0, 30, 60 gives Never, 30 seconds,
            // 45 seconds, 1 minute.
            foreach (var choice in (seconds.Contains(value) ? seconds : seconds.Append(value)).OrderBy(s => s))
            {
                comboBox.Items.Add(new ComboBoxItem { Content = DescribeSeconds(choice), Tag = choice });
            }
            // First always finds a match, because a missing value was appended above.
            comboBox.SelectedItem = comboBox.Items.Cast<ComboBoxItem>().First(x => (int)x.Tag == value);
            // Attached after the first selection so that filling the box does not save the value
            // back.
            comboBox.SelectionChanged += (_, __) =>
            {
                // SelectedItem is null when the selection is cleared, and nothing is saved then.
                if (comboBox.SelectedItem is ComboBoxItem item)
                    set((int)item.Tag);
            };
        }

        /// <summary>
        /// For example, 300 gives "5 minutes", 7200 gives "2 hours", and 90 gives "90 seconds",
        /// since 90 is not a whole number of minutes.
        /// </summary>
        static string DescribeSeconds(int seconds)
        {
            if (seconds <= 0)
                return "Never";
            if (seconds % 3600 == 0)
                return seconds == 3600 ? "1 hour" : $"{seconds / 3600} hours";
            if (seconds % 60 == 0)
                return seconds == 60 ? "1 minute" : $"{seconds / 60} minutes";
            return $"{seconds} seconds";
        }

        /// <summary>
        /// Text of two or more characters is reverted as well.
        /// </summary>
        private void HotkeyTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The key is one character; an empty box keeps the current key.
            if (HotkeyTextBox.Text.Length == 1)
                The.Settings.SetActivateAppHotkey(HotkeyTextBox.Text);
            else
                HotkeyTextBox.Text = The.Settings.ActivateAppHotkey;
        }

        /// <summary>
        /// Saving a changed proxy makes ProxyManager configure the proxy again.
        /// </summary>
        private void SaveProxy_Click(object sender, RoutedEventArgs e)
        {
            // Address and user name are trimmed; the password keeps its spaces.
            var proxyConfig = new ProxyConfig
            {
                Address = ProxyAddress.Text.Trim(),
                UserName = ProxyUserName.Text.Trim(),
                Password = ProxyPassword.Password
            };
            proxyConfig.RemoveDefaults();
            // A config left empty after RemoveDefaults clears the stored credentials instead of
            // saving an empty record.
            The.UserSecrets.EncryptedProxyCredentials = proxyConfig.IsEmpty ? null : proxyConfig.ToEncryptedBytes();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The update control's settings are saved when the view unloads, not on each change.
            UpdateControl.SaveHockeyAppConfig();
        }
    }
}
