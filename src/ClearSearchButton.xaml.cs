/*
 * A clear button tied to a TextBox given through a dependency property: a click empties that box
 * and focuses it.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
	public partial class ClearSearchButton : UserControl
	{
		public static readonly DependencyProperty TextBoxProperty = DependencyProperty.Register(nameof(TextBox), typeof(TextBox), typeof(ClearSearchButton));

		public TextBox TextBox
		{
			get => (TextBox)GetValue(TextBoxProperty);
			set => SetValue(TextBoxProperty, value);
		}

		public ClearSearchButton()
		{
			InitializeComponent();
		}

		private void ClearSearch_Click(object sender, RoutedEventArgs e)
		{
			var textBox = TextBox;
			if (textBox != null)
			{
				textBox.Text = "";
				textBox.Focus();
			}

			// Marked handled even when no box is set, so the click stops here.
			e.Handled = true;
		}
	}
}
