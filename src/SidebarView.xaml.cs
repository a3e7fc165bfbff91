/*
 * Code-behind with no logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    sealed partial class SidebarView : UserControl
    {
        public SidebarView()
        {
            InitializeComponent();
        }
    }
}
