/*
 * Converts many kinds of value into a WPF Visibility. Null, false, zero and empty text become
 * Collapsed, and everything else becomes Visible. An optional parameter inverts the result.
 */
using System.Windows;

namespace TalroNix.OnePassword
{
    internal sealed class VisibilityConverter : ValueConverter
    {
        protected override object Convert(object value, object parameter)
        {
            Visibility result;

            if (value is Visibility)
            {
                result = (Visibility)value;
            }
            else if (value == null)
            {
                result = Visibility.Collapsed;
            }
            else if (value is bool)
            {
                result = (bool)value ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (value is bool?)
            {
                result = (bool?)value == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (value is int?)
            {
                result = ((int?)value ?? 0) != 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                result = string.IsNullOrEmpty((value as string) ?? value?.ToString()) ? Visibility.Collapsed : Visibility.Visible;
            }

            // Only the exact, case-sensitive string "invert" flips the result; an input of
            // Visibility.Hidden then becomes Visible.
            if ("invert".Equals(parameter))
            {
                result = (result == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
            }

            return result;
        }
    }
}
