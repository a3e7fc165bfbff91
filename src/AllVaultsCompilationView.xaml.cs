/*
 * Code-behind user control whose only logic is loading its XAML-defined content in the
 * constructor.
 */
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Interaction logic for AllVaultsCompilationView.xaml
    /// </summary>
    public partial class AllVaultsCompilationView : UserControl
    {
        public AllVaultsCompilationView()
        {
            InitializeComponent();
        }
    }
}
