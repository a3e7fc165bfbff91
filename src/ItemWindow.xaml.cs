/*
 * Shows a window for one item, titled with the item's title and placed 20 units in from the top
 * and right of the screen's work area.
 */
using System.Windows;

namespace TalroNix.OnePassword
{
  /// <summary>
  /// Interaction logic for ItemWindow.xaml
  /// </summary>
  internal partial class ItemWindow : Window
  {
    public ItemWindow()
    {
      InitializeComponent();
    }

    public void Render(ScreenItem item)
    {
      this.Title = $"{item.Title} - 1Password";
      this.TitleTextBlock.Text = item.Title;
    }

    public static void Show(ScreenItem item)
    {
      var visibleBounds = System.Windows.SystemParameters.WorkArea;

      var win = new ItemWindow { WindowStartupLocation = WindowStartupLocation.Manual, Top = visibleBounds.Top + 20 };
      // The width used here is the one set by InitializeComponent. For example, a right edge of
      // 1920 and a width of 300 give Left = 1600.
      win.Left = visibleBounds.Right - win.Width - 20;

      win.Render(item);
      win.Show();
    }
  }
}
