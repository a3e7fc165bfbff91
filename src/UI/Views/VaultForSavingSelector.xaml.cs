using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.ViewModels;


namespace TalroNix.OnePassword.UI.Views
{
    public partial class VaultForSavingSelector: UserControl
    {
        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        public long? SelectedValue => this.ComboBox.SelectedValue as long?;

        public VaultForSavingSelector()
        {
            this.InitializeComponent();
        }

        public void Render()
        {
            // Note that we need to render the ComboBox.ItemsSource before its
            // SelectedValue because setting SelectedValue before ItemsSource will
            // set SelectedValue to null.
            var vaults = GetVaultsWhereCanSave();
            this.ComboBox.ItemsSource = vaults;
            // A stored vault id wins. Without one, the default comes from SelectVaultToAddItem.
            this.ComboBox.SelectedValue = The.Options.VaultIdForSaving ??
                MaxiViewModel.SelectVaultToAddItem(vaults, true)?.Id;
        }

        private static List<VaultData> GetVaultsWhereCanSave()
        {
            var vaults = The.VaultManager.GetVaultDataSnapshot();
            // Only vaults where items can be created or imported. They are grouped by account id,
            // then sorted by rank, then by title.
            return vaults.
                    Where(vaultData => vaultData.Permissions.CanCreateItem ||
                        vaultData.Permissions.CanImport).
                    OrderBy(vaultData => vaultData.Account.Id).
                    ThenBy(vaultData => vaultData.SortRank).
                    ThenBy(vaultData => vaultData.Title).
                    ToList();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((sender is ComboBox comboBox) &&
                (comboBox.SelectedItem is VaultData vaultData))
            {
                // The MaxiViewModel doesn't have an SelectedValue -> ViewModel binding.
                // Because of that, we manually set the ViewModel's VaultIdForSaving when
                // the user selects a new vault.
                var vaults = GetVaultsWhereCanSave();
                // Picking the vault that SelectVaultToAddItem(vaults, false) returns stores null
                // rather than its id. Later renders then fall back to SelectVaultToAddItem instead
                // of a saved id.
                var defaultVaultId = MaxiViewModel.SelectVaultToAddItem(vaults, false)?.Id;
                The.Options.SetVaultIdForSaving(
                    vaultData.Id == defaultVaultId ? null : (long?)vaultData.Id);
            }
        }
    }
}
