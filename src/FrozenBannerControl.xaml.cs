using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
	public partial class FrozenBannerControl : UserControl
	{
		public FrozenBannerControl()
		{
			InitializeComponent();
		}

		private async void FrozenAccountHyperlink_ClickAsync(object sender, RoutedEventArgs e)
		{
			e.Handled = true;

			// The server value is joined directly to the path, so it is expected to end with a
			// slash.
			if (DataContext is ItemModel itemModel)
				await The.AppHost.OpenUriAsync(itemModel.Item.Vault.Account.Server + "admin/billing");
		}
	}
}
