/*
 * A button carrying Glyph and Label string dependency properties, so markup can set, bind or style
 * both; beyond loading its XAML it adds no behavior.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
	public partial class ButtonWithGlyph : Button
	{
		public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(ButtonWithGlyph));
		public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label),typeof(string), typeof(ButtonWithGlyph));

		public string Glyph
		{
			get => (string)GetValue(GlyphProperty);
			set => SetValue(GlyphProperty, value);
		}

		public string Label
		{
			get => (string)GetValue(LabelProperty);
			set => SetValue(LabelProperty, value);
		}

		public ButtonWithGlyph()
		{
			InitializeComponent();
		}
	}
}
