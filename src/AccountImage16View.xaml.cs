/*
 * Code-behind whose constructor only loads the control's XAML-defined content.
 */
using System.Windows.Controls;


namespace TalroNix.OnePassword {
    public partial class AccountImage16View : UserControl {
        public AccountImage16View() {
            this.InitializeComponent();
        }
    }
}
