using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Interaction logic for AccountCompilationView.xaml
    /// </summary>
    public partial class AccountCompilationView : UserControl
    {
        /// <summary>
        /// Builds the view from its XAML.
        /// </summary>
        public AccountCompilationView()
        {
            InitializeComponent();
        }
    }
}
