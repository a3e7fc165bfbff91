/*
 * Code-behind for a XAML user control whose constructor only loads its markup through
 * InitializeComponent.
 */
using System.Windows.Controls;
using System.Windows.Markup;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Interaction logic for AllVaultIcon24View.xaml
    /// </summary>
    internal partial class AllVaultIcon24View : UserControl
    {
        public AllVaultIcon24View()
        {
            InitializeComponent();
        }
    }
}
