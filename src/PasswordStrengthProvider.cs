/*
 * Scores a password from length-based entropy plus a bonus for each kind of character it uses,
 * then maps that score to a label and a red-to-green colour. Estimate computes the score once and
 * passes the same number to both mappers, bundling all three into a PasswordStrength.
 */
using System;
using System.Linq;
using System.Windows.Media;

namespace TalroNix.OnePassword
{
    public class PasswordStrengthProvider
    {
        public PasswordStrength Estimate(string password)
        {
            var strengthDouble = MeasurePasswordStrength(password);

            return new PasswordStrength(strengthDouble, PasswordStrengthDescription(strengthDouble), CalculatePasswordStrengthColor(strengthDouble));
        }

        private double MeasurePasswordStrength(string password)
        {
            // Empty and whitespace-only passwords score 0, and a password the common list flags
            // scores 1, before any length rule applies.
            if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(password))
            {
                return 0;
            }
            else if (The.CommonPasswords.IsCommon(password))
            {
                return 1;
            }

            // For example, a non-common "Abc12345" has length 8, giving 18 * 2 = 36; it uses
            // lowercase, uppercase and digits, which adds (3 - 1) * 6 = 12, so it scores 48 and is
            // labelled Good.
            double strength = EntropyForPasswordLength(password.Length) * 2;

            string[] characterSets = new string[]
            {
                "abcdefghijklmnopqrstuvwxyz",
                "ABCDEFGHIJKLMNOPQRSTUVWXYZ",
                "0123456789",
                " ",
                ".?!,;:-\"'()",
                "`~@#$%^&*[]{}+=_|\\/<>"
            };

            // A password with characters from none of these sets, such as only non-ASCII letters,
            // gets setBonus 0 and so loses 6.
            int setBonus = 0;

            foreach (var set in characterSets)
            {
                if (ContainsCharacterFromSet(password, set.ToCharArray()))
                    setBonus++;
            }

            // Bonus: +'6' for each additional type of character used beyond the first type
            strength += (setBonus - 1) * 6;

            // Clamp the range, only integers
            return Math.Min(100, Math.Round(strength));
        }

        private string PasswordStrengthDescription(double passwordStrength)
        {
            // Each band includes its upper bound: 20 is Terrible, 21 is Weak, and anything above
            // 90 is Fantastic.
            if (passwordStrength <= 20)
                return "Terrible";
            else if (passwordStrength <= 35)
                return "Weak";
            else if (passwordStrength <= 60)
                return "Good";
            else if (passwordStrength <= 90)
                return "Excellent";
            return "Fantastic";
        }

        private Color CalculatePasswordStrengthColor(double passwordStrength)
        {
            // Setup
            passwordStrength = Math.Max(0, Math.Min(100, passwordStrength));
            var red = new[] { 218, 82, 90 }; // 0-50: From red to yellow
            var green = new[] { 82, 218, 126 }; // 50-100: From yellow to green

            // Red stays at 218 up to 50 and then falls toward 82, green rises up to 50 and then
            // holds, and blue moves across the whole range; a score of 48 gives 218, 213, 108.
            int[] colors = new int[]
            {
                (int)((red[0] + Math.Ceiling(Math.Max(0, passwordStrength - 50) / 50 * (green[0] - red[0])))), // red
                (int)((red[1] + Math.Ceiling(Math.Min(50, passwordStrength) / 50 * (green[1] - red[1])))), // green
                (int)((red[2] + Math.Ceiling(passwordStrength / 100 * (green[2] - red[2])))) // blue
            };

            return Color.FromArgb(255, (byte)colors[0], (byte)colors[1], (byte)colors[2]);
        }

        private double EntropyForPasswordLength(int length)
        {
            // After the trims, length is between 0 and 10, which always indexes the eleven-entry
            // table.
            int[] charEntroy = new int[] { 0, 4, 6, 8, 10, 12, 14, 16, 18, 20, 21 };
            double entropy = 0;

            // Bonus: +1 bit of entropy for each character after the first 20
            if (length > 20)
            {
                // The bonuses stack: length 25 adds 5 and trims to 20, then adds 15 and trims to
                // 10, then adds 20 from the table, for 40.
                entropy += (length - 20);
                length = 20; // Trim trailing chars
            }

            // Bonus: +1.5 bits of entropy for each character after the first 10
            if (length > 10)
            {
                entropy += (length - 10) * 1.5;
                length = 10; // Trim trailing chars
            }

            // Base entropy on the length of a password
            entropy += charEntroy[length];

            return entropy;
        }

        private bool ContainsCharacterFromSet(string text, char[] set) => text?.IndexOfAny(set) >= 0;
    }

    public sealed class PasswordStrength
    {
        public double Quality { get; }
        public string Text { get; }
        public Color Color { get; }

        public PasswordStrength(double quality, string text, Color color)
        {
            Quality = quality;
            Text = text;
            Color = color;
        }
    }
}
