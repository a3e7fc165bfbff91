/*
 * Base class for WPF value converters. Subclasses implement a two-argument Convert, and the
 * IValueConverter entry points drop the target type and culture. ConvertBack throws
 * NotSupportedException unless a subclass overrides it.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TalroNix.OnePassword
{
    internal abstract class ValueConverter : IValueConverter
    {
        protected abstract object Convert(object value, object parameter);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertBack(value, parameter);
        }

        protected virtual object ConvertBack(object value, object parameter)
        {
            throw new NotSupportedException();
        }
    }
}
