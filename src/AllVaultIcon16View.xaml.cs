using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Interaction logic for AllVaultIcon16View.xaml
    /// </summary>
    internal partial class AllVaultIcon16View : UserControl
    {
        /// <summary>
        /// Builds the icon from its XAML.
        /// </summary>
        public AllVaultIcon16View()
        {
            InitializeComponent();
        }
    }
}
