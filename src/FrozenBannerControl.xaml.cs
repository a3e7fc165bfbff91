/*
 * Works with an ItemModel DataContext: its hyperlink opens billing management for the account that
 * owns the item's vault.
 */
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

			if (DataContext is ItemModel itemModel)
				await itemModel.Item.Vault.Account.ManageBillingAsync();
		}
	}
}
