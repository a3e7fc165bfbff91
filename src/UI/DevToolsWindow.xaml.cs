/*
 * A WPF window for inspecting one vault item: it shows the item's decrypted JSON, can blank out
 * personal values in that text, and can write the item's update time back to the local database.
 * Static Show opens the window with the item as DataContext, and that change triggers the
 * decryption handler that fills JsonTextBox.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.UI
{
	public partial class DevToolsWindow : Window
	{
		public DevToolsWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Does nothing when the item or its Data is null; otherwise reuses an open window bound to
		/// an item with the same Id, so one item never gets two windows.
		/// </summary>
		internal static void Show(Item item)
		{
			var data = item?.Data;
			if (data == null)
				return;

			var window = App.Current.Windows
				.OfType<DevToolsWindow>()
				.FirstOrDefault(x => x.DataContext is Item i && i.Id == item.Id);

			if (window == null)
			{
				window = new DevToolsWindow { DataContext = item };
				window.Show();
			}

			window.Activate();
		}

		private void RemovePersonalData_Click(object sender, RoutedEventArgs e)
		{
			// The clicked button's CommandTarget must be a TextBox, or the cast throws.
			RemovePersonalData((TextBox) ((Button) sender).CommandTarget);
		}

		private void RemovePersonalData(TextBox textBox)
		{
			// Text that does not parse as JSON is left unchanged.
			var json = Json.TryParse(textBox.Text);
			if (json == null)
				return;

			using (var strWriter = new StringWriter ())
			{
				using (var jsonWriter = new JsonConcealer(strWriter))
				{
					json.WriteTo(jsonWriter);
				}
				// The concealed output is parsed again so it is shown formatted; if that parse
				// yields null, the box is cleared.
				textBox.Text = Json.TryParse(strWriter.ToString())?.ToString() ?? "";
			}

		}

		/// <summary>
		/// Each failed check writes a message naming what is missing instead of JSON, and
		/// decryption runs only with reveal permission and a vault key.
		/// </summary>
		private async void Window_DataContextChangedAsync(object sender, DependencyPropertyChangedEventArgs e)
		{
			// show decrypted item json
			if (this.DataContext is Item item)
			{
				if (item.Data is ItemData itemData)
				{
					if (itemData.Vault.Data is VaultData vaultData)
					{
						if (vaultData.Permissions.CanRevealPassword)
						{
							if (vaultData.VaultKey != null)
							{
								var decryptedItem = await vaultData.DecryptItemAsync(item.Id);
								if (decryptedItem.IsSuccessfull)
								{
									JsonTextBox.Text = new JObject
									{
										["overview"] = decryptedItem.Overview.Json,
										["details"] = decryptedItem.Details,
										["packed"] = decryptedItem.Json.Json
									}.ToString(Newtonsoft.Json.Formatting.Indented);
								}
								else
								{
									JsonTextBox.Text = $"failed to decrypt item {item.Id}";
								}
							} else
								JsonTextBox.Text = $"no vault key for {vaultData.Id}";
						} else
							JsonTextBox.Text = $"no permissions to reveal passwords in vault {vaultData.Id}";
					} else
						JsonTextBox.Text = $"no vault data {itemData.Vault.Id} for item {item.Id}";
				} else
					JsonTextBox.Text = $"no item data for item {item.Id}";
			} else
				JsonTextBox.Text = "";

		}

		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			if (this.DataContext is Item item && item.Data is ItemData itemData)
			{
				using (var context = new LocalContext ())
				{
					var itemRow = context.Items.FirstOrDefault(x => x.Id == item.Id);
					if (itemRow != null)
					{
						// Only UpdatedAt is copied to the stored row, after which the item manager
						// is reset and refreshed.
						itemRow.UpdatedAt = itemData.UpdatedAt;
						context.SaveChanges(acceptAllChangesOnSuccess: false);
						The.ItemManager.Reset ();
						The.ItemManager.Refresh ();
					}
				}
			}
		}
	}
}
