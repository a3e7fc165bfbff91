/*
 * Opens a control's context menu as a drop-down below that control: on a menu button click, when
 * the menu opens through its own gesture, or when Down is pressed on a button. The handlers are
 * wired from this resource dictionary's XAML, and each one sets Bottom placement with the control
 * as target.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroNix.OnePassword
{
    public partial class Buttons : ResourceDictionary
    {
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            // Walks up the visual tree from the sender, so a click on a part inside a templated
            // control still finds the nearest ancestor that owns a context menu. Only that first
            // control's menu is opened.
            for (DependencyObject elem = sender as DependencyObject; elem != null; elem = VisualTreeHelper.GetParent(elem))
            {
                if (elem is Control control && control.ContextMenu != null)
                {
                    control.ContextMenu.Placement = PlacementMode.Bottom;
                    control.ContextMenu.PlacementTarget = control;
                    control.ContextMenu.IsOpen = true;
                    return;
                }
            }
        }

        private void Button_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.PlacementTarget = button;
            }
        }

        private void Button_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key;

            // Only Down opens the menu; any other key passes through unhandled.
            if (key != Key.Down)
            {
                return;
            }

            if (sender is Button button && button.ContextMenu != null)
            {
                // Marking the key handled keeps later handlers from also acting on Down.
                e.Handled = true;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }
    }
}
