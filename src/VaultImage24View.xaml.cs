using System.Windows.Controls;

namespace TalroNix.OnePassword
{
  /// <summary>
  /// Interaction logic for VaultImage24View.xaml
  /// </summary>
  public partial class VaultImage24View : UserControl
  {
    /// <summary>
    /// Vault image view at 24 size; it has no code-behind logic.
    /// </summary>
    public VaultImage24View()
    {
      InitializeComponent();
    }
  }
}
