/*
 * Shows the current one-time code from a Totp and animates a countdown ring and a seconds-left
 * counter for the rest of its interval. Setting Totp, directly or through a DataContext holding a
 * revealable password, calls Refresh. Refresh builds a storyboard for one interval, seeks it to
 * the offset GetValue reports, and calls itself again when the storyboard completes, so codes roll
 * over continuously.
 */
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalroNix.OnePassword.UI {
    /// <summary>
    /// Interaction logic for TotpView.xaml
    /// </summary>
    public sealed partial class TotpView : UserControl {
        /// <summary>
        /// Any change to Totp, including to null, rebuilds the display through Refresh.
        /// </summary>
        public static readonly DependencyProperty TotpProperty =
            DependencyProperty.Register(nameof(Totp),
                                        typeof(Totp),
                                        typeof(TotpView),
                                        new PropertyMetadata(null, (d, e) => ((TotpView)d).Refresh()));

        public string CurrentValue { get; private set; }

        private Storyboard currentStoryboard;

        public Totp Totp {
            get => (Totp)GetValue(TotpProperty);
            set => SetValue(TotpProperty, value);
        }

        public TotpView() => InitializeComponent();

        private void Refresh() {
            // The previous storyboard is stopped first so only one countdown drives the ring at a
            // time.
            currentStoryboard?.Stop();
            currentStoryboard = null;
            var totp = Totp;
            var initialAnimationTime = TimeSpan.Zero;
            // A null Totp yields an empty code and leaves the seek offset at zero.
            var value = totp?.GetValue(DateTimeOffset.Now, out initialAnimationTime) ?? string.Empty;
            CurrentValue = value;

            var builder = new StringBuilder();
            // Inserts a space before every third digit, so "123456" shows as "123 456".
            for (int i = 0; i < value.Length; i++) {
                if ((i % 3 == 0) && (i > 0)) builder.Append(' ');
                builder.Append(value[i]);
            }

            ValueRichTextBlock.Text = builder.ToString();

            // With no Totp the text is cleared and no animation is started.
            if (totp == null) return;

            var duration = TimeSpan.FromSeconds(totp.IntervalSeconds);
            // One ring segment and counter step per second, so a 30-second interval gives 30
            // steps.
            var markerSteps = (int)Math.Round(duration.TotalSeconds);

            var background = new ObjectAnimationUsingKeyFrames();

            Storyboard.SetTarget(background, TimeProgress);
            Storyboard.SetTargetProperty(background, new PropertyPath("Stroke"));
            background.Duration = duration;
            background.KeyFrames.Add(new DiscreteObjectKeyFrame() { KeyTime = TimeSpan.Zero, Value = Resources["HaveTimeBrush"] });
            // The stroke switches to the warning brush seven seconds before the interval ends, or
            // at once for an interval under seven seconds.
            background.KeyFrames.Add(new DiscreteObjectKeyFrame() { KeyTime = TimeSpan.FromSeconds(Math.Max(0, duration.TotalSeconds - 7)), Value = Resources["NoTimeBrush"] });

            var animation = new ObjectAnimationUsingKeyFrames();

            Storyboard.SetTarget(animation, TimeProgress);
            Storyboard.SetTargetProperty(animation, new PropertyPath("Data"));
            animation.Duration = duration;

            var textAnimation = new ObjectAnimationUsingKeyFrames();

            Storyboard.SetTarget(textAnimation, SecondsLeft);
            Storyboard.SetTargetProperty(textAnimation, new PropertyPath("Text"));
            textAnimation.Duration = duration;

            var radius = TimeProgress.Width / 2;
            double angle = -90;
            double radians = angle * Math.PI / 180;
            // The path starts at the top of a circle of radius 9 centred at (radius, radius),
            // because an angle of -90 degrees gives (radius, radius - 9).
            var path = new StringBuilder(FormattableString.Invariant($"M {radius + 9 * Math.Round(Math.Cos(radians), 4)},{radius + 9 * Math.Round(Math.Sin(radians), 4)} L "));

            // Counting i down makes each earlier key frame hold a longer path. With 30 steps, the
            // frame at 29 s has one segment and shows "1", and the frame at 0 s has the full ring
            // and shows "30".
            for (int i = markerSteps - 1; i >= 0; i--) {
                angle = -i * 360 / (double)markerSteps - 90;
                radians = angle * Math.PI / 180;

                path.Append(FormattableString.Invariant($" {radius + 9 * Math.Round(Math.Cos(radians), 4)},{radius + 9 * Math.Round(Math.Sin(radians), 4)}"));

                var keyTime = TimeSpan.FromSeconds(i * duration.TotalSeconds / markerSteps);

                animation.KeyFrames.Add(new DiscreteObjectKeyFrame() { KeyTime = keyTime, Value = Geometry.Parse(path.ToString()) });
                textAnimation.KeyFrames.Add(new DiscreteObjectKeyFrame() { KeyTime = keyTime, Value = (markerSteps - i).ToString() });
            }

            var combinedStoryboard = new Storyboard();
            // When the interval ends, Refresh fetches the next code and builds a fresh storyboard.
            combinedStoryboard.Completed += (s, e) => Refresh();
            combinedStoryboard.Children.Add(background);
            combinedStoryboard.Children.Add(animation);
            combinedStoryboard.Children.Add(textAnimation);

            currentStoryboard = combinedStoryboard;
            combinedStoryboard.Begin();
            // Seeking to the offset from GetValue puts the ring and counter at the current time
            // within the interval, not at its start.
            combinedStoryboard.Seek(initialAnimationTime);
        }

        private void ValueAnimationOnCompleted(object sender, object e) => Refresh();

        private void This_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Only a password that can be revealed produces a Totp, and any other DataContext
            // clears it.
            var password = DataContext as IPassword;
            if ((password != null) && password.CanReveal) {
                Totp = Totp.Create(password.Password);
            }
            else {
                Totp = null;
            }
        }
    }
}
