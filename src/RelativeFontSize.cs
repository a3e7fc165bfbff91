/*
 * One-way value converter that shifts a bound font size by a fixed step, chosen by the converter
 * parameter.
 */
using System;
using System.Windows.Data;

namespace TalroNix.OnePassword
{
    sealed class RelativeFontSize : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // For a size of 12, the parameters "-", "+" and "++" give 10, 14 and 18; any other
            // value or parameter passes through unchanged.
            if (value is double fontSize)
            {
                switch (parameter as string)
                {
                    case "-":
                        return fontSize - 2;
                    case "+":
                        return fontSize + 2;
                    case "++":
                        return fontSize + 6;
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
