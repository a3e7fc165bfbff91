/*
 * WPF window code-behind whose constructor only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    public partial class WindowWithLock : Window
    {
        public WindowWithLock()
        {
            InitializeComponent();
        }
    }
}
