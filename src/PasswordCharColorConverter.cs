/*
 * Splits a password string into per-character display records, colouring digits, letters and other
 * characters with separate brushes and giving them alternating backgrounds. A fixed masked
 * placeholder is drawn entirely in the letter brush.
 */
using System.Windows.Media;

namespace TalroNix.OnePassword
{
    internal sealed class PasswordCharColorConverter : ValueConverter
    {
        public Brush DigitBrush { get; set; }

        public Brush LetterBrush { get; set; }

        public Brush DefaultBrush { get; set; }

        public Brush OddBackgroundBrush { get; set; }

        public Brush EvenBackgroundBrush { get; set; }

        protected override object Convert(object value, object parameter)
        {
            string text = (value as string);

            if (text == null)
            {
                // Null or non-string input yields null rather than an empty array.
                return null;
            }
            if (text == "••••••••••")
            {
                var charList = new PasswordChar[text.Length];

                for (int i = 0; i < text.Length; i++)
                {
                    // Index is 1-based for display, while background parity uses the 0-based i, so
                    // the first character gets EvenBackgroundBrush.
                    charList[i] = new PasswordChar(i + 1, text[i], LetterBrush, ((i % 2 == 0) ? EvenBackgroundBrush : OddBackgroundBrush));
                }

                return charList;
            }

            var passwordChars = new PasswordChar[text.Length];

            for (int i = 0; i < text.Length; i++)
            {
                // Digits are tested before letters; anything that is neither, such as punctuation
                // or a space, gets DefaultBrush.
                var fore = char.IsDigit(text[i]) ? DigitBrush : (char.IsLetter(text[i]) ? LetterBrush : DefaultBrush);

                passwordChars[i] = new PasswordChar(i + 1, text[i], fore, ((i % 2 == 0) ? EvenBackgroundBrush : OddBackgroundBrush));
            }

            return passwordChars;
        }
    }

    public class PasswordChar
    {
        public int Index { get; }

        public char Value { get; }

        public Brush Foreground { get; }

        public Brush Background { get; }

        public PasswordChar(int index, char value, Brush foreground, Brush background)
        {
            Index = index;
            Value = value;
            Foreground = foreground;
            Background = background;
        }
    }
}
