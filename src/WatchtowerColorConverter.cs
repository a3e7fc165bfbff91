/*
 * Maps a WatchtowerFlags value to one of two brushes; null, other values or combined flags yield
 * DependencyProperty.UnsetValue.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace TalroNix.OnePassword
{
	sealed class WatchtowerColorConverter : ValueConverter
	{
		public Brush AvoidBrush { get; set; }
		public Brush ChangePasswordBrush { get; set; }
		
		protected override object Convert(object value, object parameter)
		{
			switch (value as WatchtowerFlags?)
			{
				case WatchtowerFlags.Avoid:          return AvoidBrush;
				case WatchtowerFlags.ChangePassword: return ChangePasswordBrush;
			}

			return DependencyProperty.UnsetValue;
		}
	}
}
