using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace TalroNix.OnePassword.Console
{
	/// <summary>
	/// The console's font window: the fonts installed on the machine, each name written in its font.
	/// </summary>
	internal sealed class FontWindow : Window
	{
		public FontWindow()
		{
			Title = "Fonts";
			Width = 400;
			Height = 600;
			var template = new DataTemplate();
			var text = new FrameworkElementFactory(typeof(TextBlock));
			text.SetBinding(TextBlock.TextProperty, new Binding(nameof(FontFamily.Source)));
			text.SetBinding(TextBlock.FontFamilyProperty, new Binding());
			template.VisualTree = text;
			Content = new ListBox
			{
				ItemsSource = Fonts.SystemFontFamilies.OrderBy(x => x.Source).ToList(),
				ItemTemplate = template,
				FontSize = 16,
			};
		}
	}
}
