/*
 * Renders the sidebar from a MaxiViewModel by forwarding it to child views, and shows either the
 * vault list or the expanded links panel depending on the model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalroNix.OnePassword.UI.ViewModels;

namespace TalroNix.OnePassword.UI.Views
{
	internal sealed partial class SidebarView
	{
		private MaxiViewModel Data;

		public SidebarView()
		{
			InitializeComponent();
		}

		public void Render(MaxiViewModel data)
		{
			if (Data != data)
			{
				Data = data ?? throw new ArgumentNullException(nameof(data));

				VaultListButton.Render(Data);

				// Only the visible panel of the two is rendered. The vault list button and the
				// commands view are rendered in both cases.
				if (Data.IsVaultListVisible)
				{
					ExpandedSidebarLinksView.Visibility = Visibility.Collapsed;
					VaultListView.Visibility = Visibility.Visible;

					VaultListView.Render(Data);
				}
				else
				{
					VaultListView.Visibility = Visibility.Collapsed;
					ExpandedSidebarLinksView.Visibility = Visibility.Visible;

					ExpandedSidebarLinksView.Render(Data);
				}

				ExpandedSidebarCommandsView.Render(Data);
			}
		}

		private static Visibility Convert(bool isVisible)
		{
			return isVisible ? Visibility.Visible : Visibility.Collapsed;
		}
	}
}
