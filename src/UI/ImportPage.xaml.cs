/*
 * Imports into team vaults that allow it, by two routes: a 1PIF file picked in a file dialog and
 * run through OnePifImport, or a vault folder in .opvault or .agilekeychain form plus its
 * password. CheckFolderVaultInputs normalizes the folder path, picks the format and writes folder
 * errors. The folder route then runs the matching importer and either opens the target vault or
 * shows a password error when nothing was imported.
 */
using TalroNix.OnePassword.ObjectModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Navigation;

namespace TalroNix.OnePassword.UI
{
	public partial class ImportPage
	{
		/// <summary>
		/// Unknown is also the failure result of CheckFolderVaultInputs, for which no importer
		/// runs.
		/// </summary>
		private enum VaultFormat { Unknown, Opv, Akc }

		private List<VaultData> VaultsWhereCanImport;

		public ImportPage()
		{
			InitializeComponent();
		}

		private void Page_Loaded(object sender, EventArgs e)
		{
			// Offers only team vaults whose permissions allow import, ordered by account id, then
			// sort rank, then title.
			VaultsWhereCanImport = The.VaultManager.GetVaultDataSnapshot().Where(v => v is TeamVaultData tvd && tvd.Permissions.CanImport).OrderBy(v => v.Account.Id).ThenBy(v => v.GetSortRank()).ThenBy(v => v.Title).ToList();
			var source = (System.Windows.Data.CollectionViewSource)Resources["TargetVaultsSource"];
			source.Source = VaultsWhereCanImport;
			// Preselects the workspace's add-items vault only when it is a WorkspaceVault.
			if (App.Current.Workspace.VaultToAddItems is WorkspaceVault vault) TargetVaultsComboBox.SelectedValue = vault.VaultId;
		}

		private async void Select1PifAndImportClickAsync(object sender, RoutedEventArgs e)
		{
			// The clicked button's Tag carries the vault id; nothing happens unless it is a long
			// and that vault has data.
			if (((System.Windows.Controls.Button)sender).Tag is long vaultId && The.VaultManager[vaultId].Data is VaultData vault)
			{
				var filePicker = new Microsoft.Win32.OpenFileDialog
				{
					CheckFileExists = true,
					DefaultExt = ".1pif",
					Filter = "1Password Interchange Format|*.1pif|All files|*.*"
				};

				if (filePicker.ShowDialog() == true)
				{
					var importer = new OnePifImport();
					await importer.RunAsync(App.Current.Workspace.GetVault(vault.Id), filePicker.FileName);
				}
			}
		}

		private void BackButton_Click(object sender, EventArgs e)
		{
			The.AppHost.OpenMaxi(null);
		}

		private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
		{
			var folderBrowser = new FolderBrowserDialog
			{
				SelectedPath = SelectedFolderTextBox.Text,
				ShowNewFolderButton = false
			};
			if (folderBrowser.ShowDialog() == DialogResult.OK)
			{
				SelectedFolderTextBox.Text = folderBrowser.SelectedPath;
				// For a recognised format the box is rewritten to the normalized vault root and
				// the password box takes focus; otherwise the error is already shown and the
				// folder box focused.
				var (format, folderPath) = CheckFolderVaultInputs();
				if (format != VaultFormat.Unknown)
				{
					SelectedFolderTextBox.Text = folderPath;
					FolderVaultPasswordBox.Focus();
				}
			}
		}

		private async void ImportLearnMoreHyperlink_RequestNavigateAsync(object sender, RequestNavigateEventArgs e)
		{
			e.Handled = true;
			await The.AppHost.OpenUriAsync(e.Uri);
		}

		private async void ImportFolderVault_ClickAsync(object sender, RoutedEventArgs e)
		{
			var (format, folderPath) = CheckFolderVaultInputs();
			MasterPasswordErrorTextBlock.Text = "";
			// Disabled during the awaited import; the finally block enables it again even if the
			// importer throws.
			TabControl.IsEnabled = false;
			var passwordRejected = false;
			try
			{
				// With no vault selected or an Unknown format, no case runs and no password error
				// is set.
				if (FolderImportTargetVaultsComboBox.SelectedItem is VaultData vault)
				{
					switch (format)
					{
						case VaultFormat.Opv:
							{
								var opvImport = new OpvVaultImport();
								await opvImport.ImportAsync(folderPath, FolderVaultPasswordBox.Password, App.Current.Workspace.GetVault(vault.Id));
								// Zero imported items is taken as a rejected password; otherwise
								// the main view opens with the target vault id.
								if (opvImport.Imported > 0) The.AppHost.OpenMaxi(new MaxiContext { VaultId = vault.Id });
								else passwordRejected = true;
								break;
							}
						case VaultFormat.Akc:
							{
								var akcImport = new AkcVaultImport();
								await akcImport.ImportAsync(folderPath, FolderVaultPasswordBox.Password, App.Current.Workspace.GetVault(vault.Id));
								if (akcImport.Imported > 0) The.AppHost.OpenMaxi(new MaxiContext { VaultId = vault.Id });
								else passwordRejected = true;
								break;
							}
					}
				}
			}
			finally
			{
				TabControl.IsEnabled = true;
			}
			if (passwordRejected)
			{
				MasterPasswordErrorTextBlock.Text = "Incorrect password, please try again.";
				FolderVaultPasswordBox.Focus();
				FolderVaultPasswordBox.SelectAll();
			}
		}

		private (VaultFormat, string) CheckFolderVaultInputs()
		{
			MasterPasswordErrorTextBlock.Text = "";
			var folderPath = SelectedFolderTextBox.Text;
			if (!Directory.Exists(folderPath))
			{
				FolderErrorTextBlock.Text = "Your selected folder cannot be found, please try again.";
				SelectedFolderTextBox.Focus();
				return (VaultFormat.Unknown, null);
			}
			// Accepts the vault's inner folders: for X.agilekeychain\data\default both default and
			// data are stripped, giving X.agilekeychain; for X.opvault\default only default is.
			if ("default".Equals(Path.GetFileName(folderPath), StringComparison.OrdinalIgnoreCase)) folderPath = Path.GetDirectoryName(folderPath);
			if ("data".Equals(Path.GetFileName(folderPath), StringComparison.OrdinalIgnoreCase)) folderPath = Path.GetDirectoryName(folderPath);
			// The case-insensitive suffix check clears any earlier folder error before returning
			// the format and normalized path.
			if (folderPath.EndsWith(".agilekeychain", StringComparison.OrdinalIgnoreCase)) { FolderErrorTextBlock.Text = ""; return (VaultFormat.Akc, folderPath); }
			if (folderPath.EndsWith(".opvault", StringComparison.OrdinalIgnoreCase)) { FolderErrorTextBlock.Text = ""; return (VaultFormat.Opv, folderPath); }
			FolderErrorTextBlock.Text = "Please select a folder with the .agilekeychain or .opvault suffix.";
			SelectedFolderTextBox.Focus();
			return (VaultFormat.Unknown, null);
		}
	}
}
