/*
 * Value converter that shifts a double font size by a step chosen from the converter parameter,
 * for one-way use only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TalroNix.OnePassword.UI
{
	internal sealed class RelativeFontSize : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// For example, 12 with "++" gives 18 and with "-" gives 10; other values or parameters
			// return unchanged.
			if (value is double dval)
				switch (parameter as string)
				{
					case "-": return dval - 2;
					case "+": return dval + 2;
					case "++": return dval + 6;
				}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
