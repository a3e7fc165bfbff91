/*
 * Handles the buttons of a banner whose Banner model is the DataContext: both buttons dismiss it,
 * and only the action button then runs the banner's ActionAsync.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = @"It's banners on the top, can't help it.")]
	public partial class BannerControl : UserControl
	{
		public BannerControl()
		{
			InitializeComponent();
		}

		private async void BannerButton_ClickAsync(object sender, RoutedEventArgs e)
		{
			// Read before RemoveBanner so the action comes from the banner that was shown.
			var banner = DataContext as Banner;

			RemoveBanner(false);

			if (banner?.ActionAsync != null)
				await banner.ActionAsync();
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			RemoveBanner(true);
		}

		private void RemoveBanner(bool isCancelled)
		{
			// The banner is told first, with true for the close button and false for the action
			// button; then a null message carrying its Id is posted to the banners.
			if (DataContext is Banner banner)
			{
				banner.OnRemoving(isCancelled);

				The.Banners.Post(null, BannerStyle.Information, banner.Id);
			}
		}
	}
}
