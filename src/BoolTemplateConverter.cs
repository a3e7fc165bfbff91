/*
 * Picks one of two data templates from a bound value: only a boxed true selects True, while false,
 * null or any other value selects False. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TalroNix.OnePassword
{
	internal sealed class BoolTemplateConverter : IValueConverter
	{
		public DataTemplate True { get; set; }

		public DataTemplate False { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => true.Equals(value) ? True : False;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
	}
}
