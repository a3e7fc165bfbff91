/*
 * Opens a popup from a button and closes it on Escape or when a scope is chosen in the vault list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


namespace TalroNix.OnePassword {
    internal partial class VaultListButtonView : UserControl {
        public VaultListButtonView() {
            this.InitializeComponent();
        }

        public void ShowPopup() {
            this.Popup.IsOpen = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            this.ShowPopup();
        }

        private void Popup_Opened(object sender, EventArgs e) {
            // The negative offset moves the popup up by the button's height, and its height is
            // capped at 80% of the window's height, for example 500 px in a 625 px window.
            this.Popup.VerticalOffset = -this.Button.ActualHeight;
            this.Popup.MaxHeight = Window.GetWindow(this).ActualHeight * 0.8;
        }

        private void Popup_Closed(object sender, EventArgs e) {
        }

        private void Popup_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                e.Handled = true;
                this.Popup.IsOpen = false;
            }
        }

        private void VaultListView_ScopeSelected(ICompilation accountVaultScope) {
            this.Popup.IsOpen = false;
        }
    }
}
