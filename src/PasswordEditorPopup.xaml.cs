/*
 * A WPF user control that generates a password either from characters or from words, exposes it
 * through the Text dependency property and rates it through PasswordQuality. The constructor seeds
 * the sliders and checkboxes from The.Settings. On load it restores the stored mode, waits for
 * The.CommonPasswords to load, estimates strength and generates a first password. The mode, option
 * and separator handlers each call GeneratePasswordAsync, which writes the current UI values back
 * to The.Settings, generates from those stored values, sets Text (which re-estimates strength) and
 * raises PasswordGenerated.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Interaction logic for PasswordEditorPopup.xaml
    /// </summary>
    public sealed partial class PasswordEditorPopup : UserControl
    {
        /// <summary>
        /// Any change to Text, whether from generation or from a binding, recomputes
        /// PasswordQuality through OnTextChanged; the default value is null.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(Text),
                typeof(string),
                typeof(PasswordEditorPopup),
                new PropertyMetadata(null, (d, e) => ((PasswordEditorPopup)d).OnTextChanged()));

        /// <summary>
        /// Has no change callback, and its setter is private, so only OnTextChanged updates it.
        /// </summary>
        public static readonly DependencyProperty PasswordQualityProperty =
            DependencyProperty.Register(
                nameof(PasswordQuality),
                typeof(PasswordStrength),
                typeof(PasswordEditorPopup),
                new PropertyMetadata((PropertyChangedCallback)null));

        private PasswordStrengthProvider PasswordStrengthProvider = new PasswordStrengthProvider();

        /// <summary>
        /// Starts from the stored separator and follows the checked separator radio button; it
        /// reaches The.Settings only when a word password is generated.
        /// </summary>
        private string SelectedWordSeparator = The.Settings.PasswordGeneratorWordSeparator;

        /// <summary>
        /// Raised with the new text after each generation, but not when Text is set from elsewhere.
        /// </summary>
        public event Action<string> PasswordGenerated;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public PasswordStrength PasswordQuality
        {
            get => (PasswordStrength)GetValue(PasswordQualityProperty);
            private set => SetValue(PasswordQualityProperty, value);
        }

        public PasswordEditorPopup()
        {
            InitializeComponent();

            this.CharactersButton.IsChecked = true;

            this.CharsLength.Minimum = The.Settings.PasswordGeneratorCharMin;
            this.CharsLength.Maximum = The.Settings.PasswordGeneratorCharMax;
            this.CharsLength.Value = The.Settings.PasswordGeneratorCharLength;
            this.UseDigits.IsChecked = The.Settings.PasswordGeneratorCharUseDigits;
            this.UseSymbols.IsChecked = The.Settings.PasswordGeneratorCharUseSymbols;
            this.UseAmbiguous.IsChecked = The.Settings.PasswordGeneratorCharUseAmbiguous;

            this.WordsLength.Minimum = The.Settings.PasswordGeneratorWordMin;
            this.WordsLength.Maximum = The.Settings.PasswordGeneratorWordMax;
            this.WordsLength.Value = The.Settings.PasswordGeneratorWordLength;

            this.WordSeparatorItemsControl.ItemsSource = The.Settings.PasswordGeneratorWordSeparators;
        }

        async public Task GeneratePasswordAsync()
        {
            // A null Text skips generation entirely, while an empty string still goes ahead.
            if (Text == null)
                return;

            if (this.CharactersButton.IsChecked == true)
            {
                // The current control values are saved first, and the password is then built from
                // the settings just stored; the slider value is truncated, so 16.7 becomes 16.
                The.Settings.SetCharPasswordGeneratorSettings(
                    (int)CharsLength.Value,
                    UseDigits.IsChecked == true,
                    UseSymbols.IsChecked == true,
                    UseAmbiguous.IsChecked == true);
                Text = PasswordGenerator.GenerateCharPassword(
                    The.Settings.PasswordGeneratorCharUseDigits,
                    The.Settings.PasswordGeneratorCharUseSymbols,
                    The.Settings.PasswordGeneratorCharUseAmbiguous,
                    The.Settings.PasswordGeneratorCharLength);
                PasswordGenerated?.Invoke(Text);
            }
            else if (this.WordsButton.IsChecked == true)
            {
                // Uses the same save-then-read order as character mode, and also stores the chosen
                // separator.
                The.Settings.SetWordPasswordGeneratorSettings((int)WordsLength.Value, SelectedWordSeparator);
                // Text is set and the event raised only after the await; if a second option change
                // starts another generation meanwhile, the one that finishes last decides the
                // final Text.
                Text = await PasswordGenerator.GenerateWordPasswordAsync(
                    The.Settings.PasswordGeneratorWordLength,
                    The.Settings.PasswordGeneratorWordSeparator);
                PasswordGenerated?.Invoke(Text);
            }
        }

        private void OnTextChanged()
        {
            PasswordQuality = this.PasswordStrengthProvider.Estimate(Text);
        }

        async private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Any stored mode other than "word" falls back to character mode.
            switch (The.Settings.PasswordGeneratorMode)
            {
                case "word":
                    this.CharactersButton.IsChecked = false;
                    this.WordsButton.IsChecked = true;
                    this.CharactersPanel.Visibility = Visibility.Collapsed;
                    this.WordsPanel.Visibility = Visibility.Visible;
                    break;
                default:
                    this.CharactersButton.IsChecked = true;
                    this.WordsButton.IsChecked = false;
                    this.CharactersPanel.Visibility = Visibility.Visible;
                    this.WordsPanel.Visibility = Visibility.Collapsed;
                    break;
            }

            // The first estimate and the first generation both wait until the common passwords
            // have loaded.
            await The.CommonPasswords.LoadAsync();

            // Re-estimates the Text already present, since the change callback may have run before
            // loading finished.
            OnTextChanged();

            await GeneratePasswordAsync();
        }

        async private void UpdatePasswordSettings(object sender, RoutedEventArgs e)
        {
            await GeneratePasswordAsync();
        }

        async private void PasswordOption_Changed(object sender, RoutedEventArgs e)
        {
            await GeneratePasswordAsync();
        }

        async private void CharactersButton_Checked(object sender, RoutedEventArgs e)
        {
            // The two mode buttons are kept exclusive by hand: each Checked handler unchecks the
            // other button and swaps the visible panel.
            this.WordsButton.IsChecked = false;
            this.CharactersPanel.Visibility = Visibility.Visible;
            this.WordsPanel.Visibility = Visibility.Collapsed;

            await GeneratePasswordAsync();
        }

        async private void WordsButton_Checked(object sender, RoutedEventArgs e)
        {
            this.CharactersButton.IsChecked = false;
            this.CharactersPanel.Visibility = Visibility.Collapsed;
            this.WordsPanel.Visibility = Visibility.Visible;

            await GeneratePasswordAsync();
        }

        private void RadioButton_Loaded(object sender, RoutedEventArgs e)
        {
            var radioButton = (RadioButton)sender;
            // Checks only the button whose Tag equals the current separator; a Tag that is not a
            // string never matches.
            radioButton.IsChecked = radioButton.Tag as string == SelectedWordSeparator;
        }

        async private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var radioButton = (RadioButton)sender;
            // A null sender or a button without a Tag leaves the separator unchanged.
            if (radioButton?.Tag == null)
                return;

            // Tag is converted with ToString here, while RadioButton_Loaded compares it as a
            // string.
            SelectedWordSeparator = radioButton.Tag.ToString();
            await GeneratePasswordAsync();
        }
    }
}
