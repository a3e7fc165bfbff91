/*
 * Runs the application-update settings panel: it shows the running version, an email stored in
 * encrypted user secrets, a beta opt-in and an auto-update option, and drives the shared updater's
 * check-then-install flow. The constructor renders saved settings, and Init then fills in the rest
 * and labels the update button through LoadVersionDetails. One button serves both steps: it
 * installs when a new version was found by a recent check, and checks again otherwise. A looping
 * storyboard also moves a bug image around its canvas.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Animation;

namespace TalroNix.OnePassword {
    /// <summary>
    /// Interaction logic for UpdateControl.xaml
    /// </summary>
    public partial class UpdateControl : UserControl {
        public UpdateControl() {
            InitializeComponent();
            // Render must follow InitializeComponent because it assigns the named checkboxes.
            Render();
        }

        public void Init() {
            CurrentVersionRun.Text = "6.8.496";

            // When this yields null, the email box keeps whatever text it already had.
            var hockeyAppConfig = HockeyAppConfig.CreateFromEncryptedBytes(The.UserSecrets.EncryptedHockeyAppConfig);
            if(hockeyAppConfig != null) {
                HockeyAppEmail.Text = hockeyAppConfig.Email ?? "";
            }

            // When beta is hidden the checkbox is only collapsed; Render has already set its
            // value.
            if(The.Settings.IsBetaVisible) {
                UseBetaCheckBox.IsChecked = The.Settings.IsBetaEnabled;
            } else {
                UseBetaCheckBox.Visibility = Visibility.Collapsed;
            }

            LoadVersionDetails();
        }

        public void SaveHockeyAppConfig() {
            var hockeyAppConfig = new HockeyAppConfig {
                Email = HockeyAppEmail.Text
            };

            The.UserSecrets.EncryptedHockeyAppConfig = hockeyAppConfig.ToEncryptedBytes();
        }

        /// <summary>
        /// True only while Render copies settings into the checkboxes, so their Checked handlers
        /// can return early and not write those same values back to settings.
        /// </summary>
        private bool IsRendering;
        private void Render() {
            IsRendering = true;
            try {
                AutoUpdateLockedAppCheckBox.IsChecked = The.Settings.AutoUpdateLockedApp;
                UseBetaCheckBox.IsChecked = The.Settings.IsBetaEnabled;
            }
            finally {
                IsRendering = false;
            }
        }

        private async void UpdateButton_ClickAsync(object sender, RoutedEventArgs e) {
            // A found version is installed only if the check was recent; otherwise the check runs
            // again first.
            if(The.AppUpdater.NewVersion != null && The.AppUpdater.IsCheckedRecently) await Install_ClickAsync(sender, e);
            else await DoCheckForUpdatesAsync();
        }

        private async Task DoCheckForUpdatesAsync() {
            DownloadProgressBar.IsIndeterminate = true;
            DownloadProgressBar.Visibility = Visibility.Visible;
            UpdateButton.IsEnabled = false;
            UpdateButton.Content = "Checking for updates...";

            try {
                // Saves the typed email before checking, so the check uses what is currently in
                // the box.
                SaveHockeyAppConfig();
                await The.AppUpdater.CheckForUpdatesAsync();
                LoadVersionDetails();
            } finally {
                // Runs even if the check throws; in that case the button keeps the "Checking for
                // updates..." label.
                UpdateButton.IsEnabled = true;
                DownloadProgressBar.Visibility = Visibility.Hidden;
            }
        }

        private void LoadVersionDetails() {
            var appVersion = The.AppUpdater.NewVersion;

            if(appVersion == null) {
                // A null Content marks that no check has run since UseBetaCheckBox_Checked cleared
                // it, so the label invites a check instead of claiming the app is up to date.
                if(UpdateButton.Content == null) {
                    UpdateButton.Content = "Check for updates";
                    UpdateButton.ToolTip = null;
                } else {
                    UpdateButton.Content = "App is up to date";
                    UpdateButton.ToolTip = "Check for updates.";
                }
            }
            else {
                UpdateButton.Content = "Update to " + appVersion.Version;
                var toolTipBuilder = new StringBuilder();
                if(appVersion.Timestamp != null) {
                    // The timestamp is read as Unix seconds at offset zero and shown in the
                    // current culture's short date and time pattern ("g").
                    toolTipBuilder.AppendLine(
                        $"Released: {DateTimeOffset.FromUnixTimeSeconds(appVersion.Timestamp.Value):g}");
                }
                // An empty string when there is no timestamp.
                UpdateButton.ToolTip = toolTipBuilder.ToString();
                UpdateButton.Focus();
            }
        }

        private async Task Install_ClickAsync(object sender, RoutedEventArgs e) {
            var newVersion = The.AppUpdater.NewVersion;

            // Reached from the button only when a version was found, but the updater's value is
            // read again here.
            if(newVersion == null) {
                The.Console.Info("You are using the latest version of 1Password!");
                return;
            }

            UpdateButton.IsEnabled = false;
            UpdateButton.Content = "downloading...";
            DownloadProgressBar.IsIndeterminate = false;
            DownloadProgressBar.Visibility = Visibility.Visible;

            await The.AppUpdater.UpdateAsync(
                false,
                progress => {
                    // Progress is posted to the dispatcher so the progress bar is set on the UI
                    // thread.
                    Dispatcher.BeginInvoke(new Action(() => {
                        DownloadProgressBar.Value = progress;
                    }));
                    return false;
                },
                () => false,
                () => {
                    DownloadProgressBar.Visibility = Visibility.Hidden;
                    UpdateButton.Content = "updating...";
                }
            );
        }

        private void UseBetaCheckBox_Checked(object sender, RoutedEventArgs e) {
            // Besides the Render guard, events raised before the control is loaded are ignored.
            if(IsRendering || !IsLoaded) return;

            The.AppUpdater.ResetLastCheckStatus();
            // Clearing Content makes the LoadVersionDetails call below show "Check for updates".
            // The setting is saved last, after the updater is reset and signalled.
            UpdateButton.Content = null;
            LoadVersionDetails();
            The.AppUpdater.SignalBetaStatusChanged();
            The.Settings.SetIsBetaEnabled(UseBetaCheckBox.IsChecked == true);
        }

        private void BugImage_Loaded(object sender, RoutedEventArgs e) {
            var image = (Image) sender;

            var storyboard = new Storyboard();
            storyboard.RepeatBehavior = RepeatBehavior.Forever;

            // Ten keyframes per property fall at 0, 5, … 45 seconds. With RepeatBehavior.Forever
            // the storyboard restarts after the last frame, so the image jumps back to the first
            // one.
            var random = new Random();

            DoubleAnimationUsingKeyFrames animationX = new DoubleAnimationUsingKeyFrames();
            DoubleAnimationUsingKeyFrames animationY = new DoubleAnimationUsingKeyFrames();
            DoubleAnimationUsingKeyFrames animationRotation = new DoubleAnimationUsingKeyFrames();

            Storyboard.SetTarget(animationX, image);
            Storyboard.SetTargetProperty(animationX, new PropertyPath("(Canvas.Left)"));

            Storyboard.SetTarget(animationY, image);
            Storyboard.SetTargetProperty(animationY, new PropertyPath("(Canvas.Top)"));

            Storyboard.SetTarget(animationRotation, image);
            // Needs a RenderTransform on the image that has an Angle property, such as a
            // RotateTransform.
            Storyboard.SetTargetProperty(animationRotation, new PropertyPath("RenderTransform.Angle"));

            for(var i = 0; i < 10; i++) {
                // X ranges over 100 units beyond each canvas edge. For example, a width of 300
                // gives values from -100 up to 400. The canvas size is read only once, at load.
                animationX.KeyFrames.Add(
                    new SplineDoubleKeyFrame(
                        random.NextDouble() * (BugCanvas.ActualWidth + 200) - 100,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(5 * i)),
                        new KeySpline(
                            random.NextDouble(), random.NextDouble(),
                            random.NextDouble(), random.NextDouble())));

                animationY.KeyFrames.Add(
                    new SplineDoubleKeyFrame(
                        random.NextDouble() * (BugCanvas.ActualHeight + 200) - 100,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(5 * i)),
                        new KeySpline(
                            random.NextDouble(), random.NextDouble(),
                            random.NextDouble(), random.NextDouble())));

                animationRotation.KeyFrames.Add(
                    new EasingDoubleKeyFrame(
                        random.NextDouble() * 360,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(5 * i)),
                        new BounceEase()));
            }

            storyboard.Children.Add(animationX);
            storyboard.Children.Add(animationY);
            storyboard.Children.Add(animationRotation);
            storyboard.Begin(image);
        }

        private async void BetaRegistrationHyperlink_RequestNavigateAsync(object sender, RequestNavigateEventArgs e) {
            // Marked handled before the await, so the hyperlink does not navigate by itself.
            e.Handled = true;
            await The.AppHost.OpenUriAsync(e.Uri);
        }

        private async void ShowReleaseNotes_ClickAsync(object sender, RoutedEventArgs e) {
            await App.ShowChangeLogAsync();
        }

        private void AutoUpdateLockedAppCheckBox_Checked(object sender, RoutedEventArgs e) {
            // Unlike the beta handler, this one does not also check IsLoaded.
            if(IsRendering) return;

            The.Settings.SetAutoUpdateLockedApp(AutoUpdateLockedAppCheckBox.IsChecked == true);
        }
    }
}
