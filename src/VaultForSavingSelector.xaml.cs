/*
 * Fills a combo box with the vaults where items can be created or imported, placing a header entry
 * before the vaults of each non-frozen account, and records the chosen vault for saving. The
 * stored setting is null when the choice equals the vault that ScreenData.SelectVaultToAddItem
 * picks, so only a choice that differs from that pick is kept. Render runs on demand and again on
 * each data context change once the control is initialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;


namespace TalroNix.OnePassword {
    internal partial class VaultForSavingSelector : UserControl {
        public VaultForSavingSelector() {
            this.InitializeComponent();
        }

        public void Render() {
            var vaultsWhereCanSave = GetVaultsWhereCanSave();
            var itemsList = new List<ComboBoxItem>();
            var accountComboBoxItemStyle = (Style)this.Resources["AccountComboBoxItemStyle"];
            var vaultComboBoxItemStyle = (Style)this.Resources["VaultComboBoxItemStyle"];
            // Without a stored vault id, that default pick among eligible vaults decides which
            // entry starts selected; if no vault matches, nothing is selected.
            var selectedVaultId = The.Settings.VaultIdForSaving ?? ScreenData.SelectVaultToAddItem(vaultsWhereCanSave, true)?.VaultId;
            ComboBoxItem selectedItem = null;
            foreach (var account in App.Current.Workspace.Screen.Accounts.Where(a => !a.IsFrozen)) {
                // An account's header is added just before its first eligible vault, so an account
                // with no such vault gets no header.
                var accountItem = false;
                foreach (var vault in account.Vaults.Where((v) => v.Permissions.CanCreateItem || v.Permissions.CanImport).OrderBy((v) => v.SortRank).ThenBy((v) => v.Title)) {
                    if (!accountItem) {
                        var accountComboBoxItem = new ComboBoxItem { Content = account, Style = accountComboBoxItemStyle };
                        itemsList.Add(accountComboBoxItem);
                        AutomationProperties.SetName(accountComboBoxItem, $"{account.Title} account");
                        accountItem = true;
                    }
                    var vaultComboBoxItem = new ComboBoxItem { Content = vault, Style = vaultComboBoxItemStyle };
                    AutomationProperties.SetName(vaultComboBoxItem, vault.TitleWithAccount);
                    itemsList.Add(vaultComboBoxItem);
                    if (vault.VaultId == selectedVaultId) {
                        selectedItem = vaultComboBoxItem;
                    }
                }
            }
            this.ComboBox.ItemsSource = itemsList;
            this.ComboBox.SelectedItem = selectedItem;
        }

        public ScreenVault GetSelectedVault() {
            return (this.ComboBox.SelectedItem as ComboBoxItem)?.Content as ScreenVault;
        }

        private static List<ScreenVault> GetVaultsWhereCanSave() {
            // Uses the same filter as Render, orders by account id, then sort rank, then title,
            // and flattens the result to the vaults alone.
            return App.Current.Workspace.Screen.Accounts.Where(account => !account.IsFrozen).SelectMany(account => account.Vaults, (account, vault) => new { account, vault }).Where(a => a.vault.Permissions.CanCreateItem || a.vault.Permissions.CanImport).OrderBy(a => a.vault.Account.AccountId).ThenBy(a => a.vault.SortRank).ThenBy(a => a.vault.Title).Select(a => a.vault).ToList();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (this.GetSelectedVault() is ScreenVault screenVault) {
                var calculatedVaultForSaving = ScreenData.SelectVaultToAddItem(GetVaultsWhereCanSave(), false)?.VaultId;
                // Example: if the default pick is vault 7 and the user chooses 7, null is stored;
                // choosing vault 9 stores 9.
                The.Settings.SetVaultIdForSaving((screenVault.VaultId == calculatedVaultForSaving) ? null : (long?)screenVault.VaultId);
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Rendering waits until the control is initialized, so a data context set earlier does
            // not reach the combo box before the XAML has loaded.
            if (this.IsInitialized) {
                this.Render();
            }
        }
    }
}
