using System.Windows.Controls;

namespace TalroNix.OnePassword
{
  /// <summary>
  /// Interaction logic for VaultImage16View.xaml
  /// </summary>
  public partial class VaultImage16View : UserControl
  {
    /// <summary>
    /// Vault image view at 16 size; it has no code-behind logic.
    /// </summary>
    public VaultImage16View()
    {
      InitializeComponent();
    }
  }
}
