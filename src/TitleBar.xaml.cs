/*
 * A title bar control that raises BackClick when its back button is clicked, and can collapse that
 * button, which it finds by name in its applied control template.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
	public partial class TitleBar
	{
		public event EventHandler BackClick;

		public TitleBar()
		{
			InitializeComponent();
		}

		public void HideBackButton() => Hide("BackButton");
		private void Hide(string name)
		{
			if (this.Template.FindName(name, this) is UIElement button) { button.Visibility = Visibility.Collapsed; }
		}

		private void BackButton_Click(object sender, RoutedEventArgs e)
		{
			this.BackClick?.Invoke(this, EventArgs.Empty);
		}
	}
}
