using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Shows a text in large type, one character per cell with its position under it, so that it
    /// can be read from a distance or typed on another device.
    /// </summary>
    internal sealed class LargeTypeControl : UserControl
    {
        string _Text;

        public string Text
        {
            get => _Text;
            set
            {
                _Text = value;
                Render();
            }
        }

        void Render()
        {
            var panel = new WrapPanel
            {
                Margin = new Thickness(16),
                MaxWidth = SystemParameters.WorkArea.Width * 0.8
            };

            string text = _Text ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                var cell = new StackPanel { Margin = new Thickness(4), MinWidth = 48 };
                cell.Children.Add(new TextBlock
                {
                    Text = text[i].ToString(),
                    FontSize = 64,
                    FontFamily = new FontFamily("Consolas"),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                cell.Children.Add(new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 12,
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                panel.Children.Add(cell);
            }

            Content = panel;
        }
    }
}
