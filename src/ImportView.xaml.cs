/*
 * Imports items into the vault chosen in one of two vault pickers. The source is either a single
 * .1pif file or a .agilekeychain or .opvault vault folder unlocked with a master password.
 * CheckFolderVaultInputs checks and normalizes the folder path and reports problems in
 * FolderErrorTextBlock; both the folder browser and the folder import button call it, and the
 * import button uses its result to pick the import class. A successful import opens the target
 * vault through the app host, while a folder import that brings in nothing shows a password error
 * instead.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace TalroNix.OnePassword
{
    public partial class ImportView
    {
        /// <summary>
        /// Unknown means the folder check failed and has already set an error message, so callers
        /// stop.
        /// </summary>
        private enum VaultFormat { Unknown, Opv, Akc }

        public ImportView()
        {
            this.InitializeComponent();
        }

        private void UserControl_Loaded(object sender, EventArgs e)
        {
            // Both vault pickers are rendered when the control loads.
            this.OnePifTargetVaultsComboBox.Render();
            this.FolderImportTargetVaultsComboBox.Render();
        }

        private async void Select1PifAndImportClickAsync(object sender, RoutedEventArgs e)
        {
            var dialog = this.OnePifTargetVaultsComboBox.GetSelectedVault();
            // Returns silently when no vault is selected or the selected vault does not allow
            // imports.
            if (dialog?.Permissions.CanImport != true) { return; }

            var openFileDialog = new OpenFileDialog {CheckFileExists = true, DefaultExt = ".1pif", Filter = "1Password Interchange Format|*.1pif|All files|*.*"};
            if (openFileDialog.ShowDialog() == true)
            {
                var onePifImport = new OnePifImport();
                // The target vault opens only after the import task completes; cancelling the file
                // dialog imports nothing.
                await onePifImport.RunAsync(dialog.GetWorkspace(), openFileDialog.FileName);
                The.AppHost.OpenMaxi(new MaxiContext(false, null, dialog.VaultId));
            }
        }

        private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowser = new FolderBrowserDialog {SelectedPath = this.SelectedFolderTextBox.Text, ShowNewFolderButton = false};
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.SelectedFolderTextBox.Text = folderBrowser.SelectedPath;
                // Checking right after selection lets the box show the normalized vault path and
                // moves focus to the password. On failure the error text is already shown and the
                // raw selection stays in the box.
                var (vaultFormat, expandedVaultPath) = this.CheckFolderVaultInputs();
                if (vaultFormat != VaultFormat.Unknown)
                {
                    this.SelectedFolderTextBox.Text = expandedVaultPath;
                    this.FolderVaultPasswordBox.Focus();
                }
            }
        }

        private async void ImportLearnMoreHyperlink_RequestNavigateAsync(object sender, RequestNavigateEventArgs e)
        {
            // Marking the event handled stops the hyperlink's own navigation, so the URI is opened
            // only through the app host.
            e.Handled = true;
            await The.AppHost.OpenUriAsync(e.Uri);
        }

        private async void ImportFolderVault_ClickAsync(object sender, RoutedEventArgs e)
        {
            var (vaultFormat, path) = this.CheckFolderVaultInputs();
            this.MasterPasswordErrorTextBlock.Text = "";
            // The whole control is disabled while the import runs, so the button cannot start a
            // second import; the finally block re-enables it on every return and on exceptions.
            this.IsEnabled = false;
            try
            {
                var importTargetVault = this.FolderImportTargetVaultsComboBox.GetSelectedVault();
                if (importTargetVault?.Permissions.CanImport != true) { return; }

                switch (vaultFormat)
                {
                    case VaultFormat.Akc:
                        var akcImport = new AkcVaultImport();
                        await akcImport.ImportAsync(path, this.FolderVaultPasswordBox.Password, importTargetVault.GetWorkspace());
                        // Any imported item counts as success; zero imported items falls through
                        // to the password message below.
                        if (akcImport.Imported > 0)
                        {
                            The.AppHost.OpenMaxi(new MaxiContext(false, null, importTargetVault.VaultId));
                            return;
                        }
                        break;
                    case VaultFormat.Opv:
                        var opvImport = new OpvVaultImport();
                        await opvImport.ImportAsync(path, this.FolderVaultPasswordBox.Password, importTargetVault.GetWorkspace());
                        if (opvImport.Imported > 0)
                        {
                            The.AppHost.OpenMaxi(new MaxiContext(false, null, importTargetVault.VaultId));
                            return;
                        }
                        break;
                    default:
                        // An Unknown format leaves after the control is re-enabled, with the
                        // folder error already displayed.
                        return;
                }
            }
            finally
            {
                this.IsEnabled = true;
            }

            // Reached only when an Akc or Opv import completed with nothing imported.
            this.MasterPasswordErrorTextBlock.Text = "Incorrect password, please try again.";
            this.FolderVaultPasswordBox.Focus();
            this.FolderVaultPasswordBox.SelectAll();
        }

        private (VaultFormat vaultFormat, string expandedVaultPath) CheckFolderVaultInputs()
        {
            var errorMessage = "";
            // The finally block writes the final message to FolderErrorTextBlock, so every return
            // path updates it and the success paths clear any earlier folder error.
            this.MasterPasswordErrorTextBlock.Text = errorMessage;

            try
            {
                var folderPath = this.SelectedFolderTextBox.Text;

                if (!Directory.Exists(folderPath))
                {
                    errorMessage = "Your selected folder cannot be found, please try again.";
                    this.SelectedFolderTextBox.Focus();
                    return (VaultFormat.Unknown, null);
                }

                // check whether the user navigated down one level by mistake.
                if ("default".Equals(Path.GetFileName(folderPath), StringComparison.OrdinalIgnoreCase)) { folderPath = Path.GetDirectoryName(folderPath);}
                // Walking up from default and then from data turns a selection like
                // C:\Vaults\Home.agilekeychain\data\default into C:\Vaults\Home.agilekeychain
                // before the suffix check.
                if ("data".Equals(Path.GetFileName(folderPath), StringComparison.OrdinalIgnoreCase)) { folderPath = Path.GetDirectoryName(folderPath);}

                // check whether the user selected the right type of folder
                if (folderPath.EndsWith(".agilekeychain", StringComparison.OrdinalIgnoreCase))
                {
                    // Suffix matching ignores case, so Home.AGILEKEYCHAIN is also accepted.
                    return (VaultFormat.Akc, folderPath);
                }

                if (folderPath.EndsWith(".opvault", StringComparison.OrdinalIgnoreCase))
                {
                    return (VaultFormat.Opv, folderPath);
                }

                else
                {
                    errorMessage = "Please select a folder with the .agilekeychain or .opvault suffix.";
                    this.SelectedFolderTextBox.Focus();
                    return (VaultFormat.Unknown, null);
                }
            }
            finally
            { this.FolderErrorTextBlock.Text = errorMessage; }
        }
    }
}
