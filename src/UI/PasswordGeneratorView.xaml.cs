/*
 * Shows a generated password and, on copy, saves it as a new item in a vault the user picks before
 * putting it on the clipboard. The popup's generated event fills the preview box, and the copy
 * handler reads its text. That handler picks among vaults that allow item creation, loads category
 * "005", builds overview and details JSON, encrypts each with the vault key, and stores them as
 * UTF-8 JWE text in a new local row. It then saves, closes the window, resets the item manager,
 * queues a sync and copies.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword.UI
{
	/// <summary>
	/// Interaction logic for PasswordGeneratorView.xaml
	/// </summary>
	public partial class PasswordGeneratorView : UserControl
	{
		public PasswordGeneratorView()
		{
			InitializeComponent();
		}

		private async void CopyButton_ClickAsync(object sender, RoutedEventArgs e)
		{
			// Each early return below leaves nothing saved and nothing copied to the clipboard.
			var vaultsWhereCanSave = The.VaultManager.GetVaultDataSnapshot().Where(vault => vault.Permissions.CanCreateItem).ToList();

			if (!vaultsWhereCanSave.Any())
			{
				return;
			}

			var vaultForSaving = DisplayContext.SelectVaultToAddItem(vaultsWhereCanSave);
			if (vaultForSaving?.VaultKey == null)
			{
				return;
			}

			var category = await vaultForSaving.Account.LoadCategoryAsync("005");
			if (category == null)
			{
				return;
			}

			var overview = new JObject
			{
				["title"] = "Password"
			};

			if (!string.IsNullOrWhiteSpace(The.PasswordGeneratorOptions.Tag))
			{
				overview["tags"] = new JArray(The.PasswordGeneratorOptions.Tag);
			}

			var details = new JObject
			{
				["sections"] = new JArray(),
				["password"] = PreviewTextBox.Text
			};

			var valueForSubtitle = Import1Pif.GetAdditionalInfoFromDetails("005", category, details);
			// If the helper finds no subtitle value, the current local time in general format is
			// used instead.
			overview["ainfo"] = valueForSubtitle ?? DateTimeOffset.Now.ToString("G");

			using (var db = new LocalContext())
			{
				// Both timestamps are Unix seconds, taken from two separate clock reads.
				var itemRow = new ItemRow
				{
					Uuid = Uuid.CreateShort(),
					VaultId = vaultForSaving.Id,
					CategoryUuid = "005",
					CreatedAt = DateTimeOffset.Now.ToUnixTimeSeconds(),
					UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds(),
					Version = 0,
					LocalEditCount = 1,
					FaveIndex = 0,
					Trashed = 0,
					Scope = String.Empty,
					RejectedBuildVersion = null,
					RejectionReason = null,
					ChangerUuid = string.Empty
				};

				// The overview passes through CreateOverview before encryption, so the stored JSON
				// is its result.
				overview = Import1Pif.CreateOverview(null, null, overview, null, tags => { });
				var encryptedOverview = vaultForSaving.VaultKey.Encrypt(overview.ToString(Formatting.None)); 
				var jweOverview = new Jwe(encryptedOverview);
				var overviewBytes = jweOverview.ToString().ToBytesFromUtf8();
				itemRow.Overview = overviewBytes;


				details = Import1Pif.CreateDetails(category, null, details);
				var encryptedDetails = vaultForSaving.VaultKey.Encrypt(details.ToString(Formatting.None));
				var jweDetails = new Jwe(encryptedDetails);
				var detailsBytes = jweDetails.ToString().ToBytesFromUtf8();
				itemRow.Details = detailsBytes;

				db.Items.Add(itemRow);
				db.SaveChanges(false);
				Window.GetWindow(CopyButton)?.Close();
				The.ItemManager.Reset();
				vaultForSaving.Account.QueueSync(null);
			}

			The.AppHost.CopyToClipboard(PreviewTextBox.Text);
		}

		/// <summary>
		/// The text set here is what the copy handler later saves and copies.
		/// </summary>
		private void PasswordEditorPopup_PasswordGenerated(string password)
		{
			PreviewTextBox.Text = password;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			PasswordEditorPopup.Focus();
		}
	}
}
