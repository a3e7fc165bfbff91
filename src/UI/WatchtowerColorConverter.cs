/*
 * Maps a Watchtower flag to the brush configured for it in XAML.
 */
using TalroNix.OnePassword.ObjectModel;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TalroNix.OnePassword.UI
{
	internal sealed class WatchtowerColorConverter : IValueConverter
	{
		public Brush AvoidBrush { get; set; }

		public Brush ChangePasswordBrush { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only the exact Avoid and ChangePassword values get a brush; any other flag value, or
			// input that is not a flag, returns UnsetValue, so the binding uses its fallback or
			// the property's default.
			if ((value as WatchtowerFlags?) is WatchtowerFlags flags)
			{
				switch (flags)
				{
				case WatchtowerFlags.Avoid:
					return AvoidBrush;

				case WatchtowerFlags.ChangePassword:
					return ChangePasswordBrush;
				}
			}

			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
	}
}
