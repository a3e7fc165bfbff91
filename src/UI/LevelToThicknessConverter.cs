/*
 * Indents an item by its nesting level, adding 20 to the left side of DefaultImageThickness for
 * each level.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TalroNix.OnePassword.UI
{
	internal sealed class LevelToThicknessConverter : IValueConverter
	{
		public Thickness DefaultImageThickness { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A value that is not an int, or is zero or negative, gets the default; level 2 with a
			// left of 4 yields 44.
			if ((value as int?) is int level && level > 0)
			{
				Thickness imageThickness = DefaultImageThickness;
				imageThickness.Left += level * 20;
				return imageThickness;
			}

			return DefaultImageThickness;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
	}
}
