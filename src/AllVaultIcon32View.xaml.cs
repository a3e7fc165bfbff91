using System.Windows.Controls;

namespace TalroNix.OnePassword
{
  /// <summary>
  /// Interaction logic for AllVaultIcon32View.xaml
  /// </summary>
  internal partial class AllVaultIcon32View : UserControl
  {
    /// <summary>
    /// All-vaults icon view at 32 size; it has no code-behind logic.
    /// </summary>
    public AllVaultIcon32View()
    {
      InitializeComponent();
    }
  }
}
