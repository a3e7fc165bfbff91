/*
 * Shows every account followed by its vaults as one flat list, with a check box per vault that
 * sets that vault's show-in-all-vaults flag. The list is rebuilt on load and whenever the screen's
 * Accounts property changes. The change subscription is made on load and removed on unload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace TalroNix.OnePassword {
    public partial class SettingsVaultsView : UserControl {
        public SettingsVaultsView() {
            this.InitializeComponent();
        }

        public void Render() {
            this.VaultForSavingComboBox.Render();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            App.Current.Workspace.Screen.PropertyChanged += Screen_PropertyChanged;
            this.Refresh();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            App.Current.Workspace.Screen.PropertyChanged -= Screen_PropertyChanged;
        }

        private void Screen_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(App.Current.Workspace.Screen.Accounts)) {
                this.Refresh();
            }
        }

        private void Refresh() {
            // Flat order example: account A with vaults V1 and V2, then account B with V3, gives
            // A, V1, V2, B, V3.
            var list = new List<Object>();
            foreach (var account in App.Current.Workspace.Screen.Accounts) {
                list.Add(account);
                foreach (var vault in account.Vaults) {
                    list.Add(vault);
                }
            }
            // Reassignment is skipped when the same items appear in the same order, so the items
            // control does not rebuild its rows for a change that leaves them equal.
            if (this.VaultsItemsControl.DataContext is List<Object> d && d.SequenceEqual(list)) {
                return;
            }
            this.VaultsItemsControl.DataContext = list;
        }

        private void ShowInAllVaultsCheckBox_Click(object sender, RoutedEventArgs e) {
            if (sender is CheckBox checkBox && checkBox.DataContext is ScreenVault screenVault) {
                screenVault.SetShowInAllVaults(checkBox.IsChecked == true);
            }
        }
    }
}
