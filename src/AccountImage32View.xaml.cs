/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;


namespace TalroNix.OnePassword {
    public partial class AccountImage32View : UserControl {
        public AccountImage32View() {
            this.InitializeComponent();
        }
    }
}
