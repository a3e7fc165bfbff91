/*
 * Code-behind for a vault's context actions. Each handler reads the ScreenVault from the clicked
 * element's DataContext and ignores the click if that is absent.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Interaction logic for VaultCompilationView.xaml
    /// </summary>
    public partial class VaultCompilationView : UserControl
    {
        public VaultCompilationView()
        {
            InitializeComponent();
        }

        private async void ManageVault_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Only non-local vaults have a server page to open.
            if (sender is FrameworkElement element &&
                element.DataContext is ScreenVault vault &&
                vault.IsLocal == false)
            {
                // The server string is joined with no separator, so it must already end with a
                // slash for the path to form correctly.
                await The.AppHost.OpenUriAsync($"{vault.Account.Server}vaults/details/{vault.VaultUuid}");
            }
        }

        private void RemoveVault_Click(object sender, RoutedEventArgs e)
        {
            // Short-circuit order means the confirmation dialog appears only for removable vaults.
            // It defaults to No, and Close runs only on Yes.
            if (sender is FrameworkElement element &&
                element.DataContext is ScreenVault vault &&
                vault.CanRemove &&
                MessageBox.Show($"Remove vault {vault.TitleWithAccount} (this will also remove any offline edits)?",
                    "Confirmation - 1Password", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                vault.Close();
            }
        }

        private void ShowInAllVaults_Click(object sender, RoutedEventArgs e)
        {
            // Only a MenuItem sender is handled here.
            if (sender is MenuItem menuItem &&
                menuItem.DataContext is ScreenVault vault)
            {
                // Flips the flag that the AllVaults compilation filter reads.
                vault.SetShowInAllVaults(!vault.ShowInAllVaults);
            }
        }
    }
}
