/*
 * Maps a value to a bool, treating anything other than a true boolean as false. It flips the
 * result when the parameter is "inverse" in any letter case. ConvertBack applies the same mapping,
 * so a round trip returns the original value.
 */
using System;

namespace TalroNix.OnePassword
{
    internal sealed class BoolConverter : ValueConverter
    {
        protected override object Convert(object value, object parameter)
        {
            bool result = (value as bool?) == true;

            if ("inverse".Equals(parameter as string, StringComparison.OrdinalIgnoreCase))
            {
                result = !result;
            }

            return result;
        }

        protected override object ConvertBack(object value, object parameter)
        {
            bool result = (value as bool?) == true;

            if ("inverse".Equals(parameter as string, StringComparison.OrdinalIgnoreCase))
            {
                result = !result;
            }

            return result;
        }
    }
}
