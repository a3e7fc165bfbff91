/*
 * Shows the current one-time code and runs a countdown ring and a seconds counter across the
 * current interval. Refresh computes the code and rebuilds the grouped text. It then builds a
 * storyboard of three keyframe animations on TimeProgress and SecondsLeft, starts it and seeks to
 * the elapsed offset. The storyboard's Completed handler calls Refresh again, so each interval's
 * end produces the next code and a fresh storyboard. Only one storyboard is held in
 * countdownStoryboard, and it is stopped before being replaced.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalroNix.OnePassword
{
    internal partial class TotpView
    {
        private Storyboard countdownStoryboard;

        private void Refresh()
        {
            // Stopping the previous storyboard first keeps two countdowns from driving the same
            // elements at once.
            this.countdownStoryboard?.Stop();
            this.countdownStoryboard = null;
            var totp = this.Totp;
            var spent = TimeSpan.Zero;
            // With no Totp the code is empty, so Split yields no chunks and the method returns
            // below before building any animation.
            var code = totp?.GetValue(DateTimeOffset.Now, out spent) ?? "";

            this.CurrentValue = code;
            var separatorRunStyle = (Style)this.Resources["SeparatorRunStyle"];
            this.ValueRichTextBlock.Inlines.Clear();
            foreach (var chunk in Split(code))
            {
                // A separator run goes between chunks, never before the first one.
                if (ValueRichTextBlock.Inlines.Count > 0)
                    ValueRichTextBlock.Inlines.Add(new Run { Style = separatorRunStyle });
                ValueRichTextBlock.Inlines.Add(new Run { Text = chunk });
            }

            if (totp == null)
                return;

            var frameLength = TimeSpan.FromSeconds(totp.IntervalSeconds);
            var fadeAnimation = new ObjectAnimationUsingKeyFrames();
            Storyboard.SetTarget(fadeAnimation, this.TimeProgress);
            Storyboard.SetTargetProperty(fadeAnimation, new PropertyPath("Stroke"));

            fadeAnimation.Duration = frameLength;
            fadeAnimation.KeyFrames.Add(new DiscreteObjectKeyFrame { KeyTime = TimeSpan.Zero, Value = Resources["HaveTimeBrush"] });
            // The ring turns to the warning brush for the last 7 seconds; with an interval under 7
            // seconds it shows the warning brush from the start.
            fadeAnimation.KeyFrames.Add(new DiscreteObjectKeyFrame { KeyTime = TimeSpan.FromSeconds(Math.Max(0, frameLength.TotalSeconds - 7)), Value = Resources["NoTimeBrush"] });

            var pathAnimation = new ObjectAnimationUsingKeyFrames();
            Storyboard.SetTarget(pathAnimation, TimeProgress);
            Storyboard.SetTargetProperty(pathAnimation, new PropertyPath("Data"));
            pathAnimation.Duration = frameLength;

            var countAnimation = new ObjectAnimationUsingKeyFrames();
            Storyboard.SetTarget(countAnimation, SecondsLeft);
            Storyboard.SetTargetProperty(countAnimation, new PropertyPath("Text"));
            countAnimation.Duration = frameLength;

            // There is one key frame per second of the rounded interval, so a 30-second interval
            // gives 30 steps.
            var steps = (int)Math.Round(frameLength.TotalSeconds);
            var radius = TimeProgress.Width / 2;

            var angle = -90.0;
            var radians = angle * Math.PI / 180;
            // The path starts at the top of a circle of radius 9 centred on (radius, radius).
            // Invariant formatting keeps '.' as the decimal mark, so Geometry.Parse reads the
            // commas as coordinate separators.
            var figure = new StringBuilder(FormattableString.Invariant($"M {radius + 9 * Math.Round(Math.Cos(radians), 4)},{radius + 9 * Math.Round(Math.Sin(radians), 4)} L "));
            // Walking i downward grows the polyline by one point per step, and each frame stores a
            // snapshot of it. So the frame at time 0 (i = 0) holds every point and later frames
            // hold fewer. For 30 steps, i = 29 lands at 29 s with angle -29 * 12 - 90 and count
            // "1", while i = 0 lands at 0 s with count "30".
            for (var i = steps - 1; i >= 0; i--)
            {
                angle = -i * 360.0 / steps - 90;
                radians = angle * Math.PI / 180;
                figure.Append(FormattableString.Invariant($" { radius + 9 * Math.Round(Math.Cos(radians), 4)},{radius + 9 * Math.Round(Math.Sin(radians), 4)}"));

                var keyTime = TimeSpan.FromSeconds(i * frameLength.TotalSeconds / steps);
                pathAnimation.KeyFrames.Add(new DiscreteObjectKeyFrame { KeyTime = keyTime, Value = Geometry.Parse(figure.ToString()) });

                countAnimation.KeyFrames.Add(new DiscreteObjectKeyFrame { KeyTime = keyTime, Value = (steps - i).ToString() });
            }

            var storyboard = new Storyboard();
            this.countdownStoryboard = storyboard;
            storyboard.Completed += (s, e) => this.Refresh();
            storyboard.Children.Add(fadeAnimation);
            storyboard.Children.Add(pathAnimation);
            storyboard.Children.Add(countAnimation);
            storyboard.Begin();
            // Seek after Begin moves all three animations to the offset spent, so the ring and the
            // count match the time already elapsed in the interval.
            storyboard.Seek(spent);
        }

        private void ValueAnimationOnCompleted(object sender, object e)
        {
            this.Refresh();
        }

        /// <summary>
        /// Setting Totp runs Refresh through the property's change callback. A password that cannot
        /// be revealed clears Totp instead.
        /// </summary>
        private void This_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is IPassword password && password.CanReveal)
                this.Totp = Totp.Create(password.Password);
            else
                this.Totp = null;
        }
    }
}
