/*
 * Shows the active scope of a MaxiViewModel on a button: its icon, its title, the owning account's
 * title for vaults, and an arrow that depends on whether the vault list is visible. Clicking the
 * button toggles that list. Render redraws only when it is handed a different model instance.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using TalroNix.OnePassword.UI.ViewModels;


namespace TalroNix.OnePassword.UI.Views
{
    internal partial class VaultListButtonView: UserControl
    {
        private MaxiViewModel Data;

        public VaultListButtonView()
        {
            this.InitializeComponent();
        }

        public void Render(MaxiViewModel data)
        {
            if (this.Data != data)
            {
                // A null argument throws only if a model is already shown. With none shown, null
                // equals the field and nothing happens.
                this.Data = data ?? throw new ArgumentNullException(nameof(data));

                var scope = this.Data.Scope.Active;
                this.ScopeImageBrush.ImageSource = this.GetScopeImage(scope);
                this.TitleRun.Text = scope.Title;
                // The subtitle is null when the vault's or the account's data is absent, and empty
                // for scopes that are not vaults.
                this.SubtitleRun.Text = scope.IsVault ? scope.Vault.Data?.Account.Data?.Title : "";
                this.UpDownArrowTextBlock.Text = this.Data.IsVaultListVisible ? "\uE010" : "\uE011";
            }
        }

        private ImageSource GetScopeImage(AccountVaultScope scope)
        {
            // A non-empty scope Icon, converted by ImageSourceConverter, takes precedence over the
            // kind-based resource icons. A null or empty Icon falls through to them.
            if (scope.Icon?.Length > 0)
            {
                return (ImageSource)new ImageSourceConverter().ConvertFrom(scope.Icon);
            }
            else if (scope.IsAllVaults)
            {
                return (ImageSource)this.FindResource("AllVaultsIcon");
            }
            else if (scope.IsAccount)
            {
                return (ImageSource)this.FindResource("DefaultAccountIcon");
            }
            else if (scope.IsVault)
            {
                return (ImageSource)this.FindResource("DefaultVaultIcon");
            }
            else
            {
                // A scope of none of these kinds leaves the brush without an image.
                return null;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            this.Data.ToggleVaultList();
        }
    }
}
