using System.Windows.Controls;

namespace TalroNix.OnePassword
{
  /// <summary>
  /// Interaction logic for VaultImage32View.xaml
  /// </summary>
  public partial class VaultImage32View : UserControl
  {
    /// <summary>
    /// Vault image view at 32 size; it has no code-behind logic.
    /// </summary>
    public VaultImage32View()
    {
      InitializeComponent();
    }
  }
}
