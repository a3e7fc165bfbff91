/*
 * Widens a base padding's right side by a bound finite number, e.g. right 4 plus 20 gives 24.
 */
using System;
using System.Windows;

namespace TalroNix.OnePassword
{
	internal sealed class TextBoxPaddingConverter : ValueConverter
	{
		public Thickness BaseThickness { get; set; }

		protected override object Convert(object value, object parameter)
		{
			var thick = BaseThickness;
			if (value is double d && !double.IsNaN(d) && !double.IsInfinity(d))
				thick.Right += d;

			return thick;
		}
	}
}
