/*
 * A WPF dialog that either stores a detected browser login as a new encrypted item, writes its
 * username and password into an existing Login item for the same domain, or adds the domain to the
 * never-save list. The constructor builds an overview object (title, url, URL list) from the
 * incoming JSON. The save button encrypts that overview and the details with the chosen vault's
 * key and inserts a row. When loaded, the control re-scans for updatable items on every screen
 * change until it is unloaded. The update button decrypts the selected item, merges the provided
 * fields and commits.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security;

namespace TalroNix.OnePassword {
	partial class SaveLoginView: UserControl {
		readonly BrowserSession BrowserSession;
		readonly string NakedDomain;
		readonly string CategoryUuid;
		readonly JObject Overview;
		readonly JObject Details;
		/// <summary>
		/// Set only after a vault and category are resolved, so a click that fails those checks can
		/// be retried, but a second click after that point never inserts a second row.
		/// </summary>
		bool IsSaveCalled = false;

		internal SaveLoginView(BrowserSession browserSession, JObject brainJson, JObject brainOverview, string brainLocation, string nakedDomain, JObject details) {
			BrowserSession = browserSession ?? throw new ArgumentNullException(nameof(browserSession));
			NakedDomain = nakedDomain ?? "";
			Details = details;
			InitializeComponent();

			CategoryUuid = Json.GetString(brainJson, "categoryUUID");

			string title = Json.GetString(brainOverview, "title") ?? Json.GetString(brainJson, "title");
			// With no title in either JSON, a name is made from the domain: "example.com" gives
			// IndexOf('.') = 7, Remove(7) = "example", capitalized to "Example".
			if (string.IsNullOrWhiteSpace(title)) {
				title = NakedDomain;
				int firstSubdomainIndex = NakedDomain.IndexOf('.');
				if (0 < firstSubdomainIndex && firstSubdomainIndex < NakedDomain.Length) {
					title = NakedDomain.Remove(firstSubdomainIndex);
					int lastTopLevelIndex = title.LastIndexOf('.');
					if (1 < lastTopLevelIndex) {
						title = title.Remove(lastTopLevelIndex);
					}
					title = char.ToUpper(title[0]) + title.Substring(1);
				} else {
					title = NakedDomain;
				}
			}

			// This object is changed again by SaveButton_Click (title, ainfo) before it is
			// encrypted.
			Overview = new JObject {
				["title"] = title,
				["url"] = brainLocation,
			};
			var urls = new JArray();
			// URL entries without an "overview" object are skipped; the rest are stored under the
			// short keys "l" and "u".
			foreach (var brainUrl in Json.GetArray<JObject>(brainJson, "URLs")) {
				var brainOverviewUrl = brainUrl?["overview"] as JObject;
				if (brainOverviewUrl == null)
					continue;

				urls.Add(new JObject {
					["l"] = Json.GetString(brainOverviewUrl, "label"),
					["u"] = Json.GetString(brainOverviewUrl, "url"),
				});
			}
			Overview["URLs"] = urls;

			TitleTextBox.Text = title;
			LocationRun.Text = NakedDomain;
			UpdateLocationRun.Text = NakedDomain;
			BrowserImage.DataContext = browserSession.Connection.ProcessInformation;
		}

		void Close() {
			var window = Window.GetWindow(this);
			window.Close();
		}

		void SaveButton_Click(object sender, RoutedEventArgs e) {
			if (IsSaveCalled) {
				return;
			}

			var vault = VaultForSavingSelector.GetSelectedVault();
			// Returns without any message when no vault is selected, it has no key, or creating
			// items is not permitted.
			if (vault?.VaultKey == null || vault.Permissions.CanCreateItem == false) {
				return;
			}

			string title = TitleTextBox.Text.Trim();
			// A blank title box keeps the title derived in the constructor.
			if (!string.IsNullOrEmpty(title)) {
				Overview["title"] = title;
			}

			WorkspaceCategory category = vault.GetWorkspace().WorkspaceAccount.TryGetCategory(CategoryUuid);
			if (category == null) return;
			IsSaveCalled = true;
			string ainfo = Import1Pif.GetAdditionalInfoFromDetails(category, Details);
			if (ainfo != null) {
				Overview["ainfo"] = ainfo;
			}

			// Tags split on the culture's list separator when the text contains it, otherwise on
			// spaces: with "," as separator, "work, home" gives "work" and "home" after trimming,
			// and blank pieces are dropped.
			string tagsSeparator = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
			string value = TagsTextBox.Text;
			var values = value.Contains(tagsSeparator) ? value.Split(new[] { tagsSeparator }, StringSplitOptions.None) : value.Split(new[] { ' ' }, StringSplitOptions.None);
			var moreTags = new List<string>(from v in values where !string.IsNullOrWhiteSpace(v) select v.Trim());

			using (var db = new Db($"saving login to vault {vault.VaultId}", false)) {
				// A fresh local row: new short uuid, version 0, one local edit, not a favourite,
				// not trashed.
				var ram = new ItemRow {
					Uuid = Uuid.CreateShort(),
					VaultId = vault.VaultId,
					CategoryUuid = CategoryUuid,
					CreatedAt = DateTimeOffset.Now.ToUnixTimeSeconds(),
					UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds(),
					Version = 0,
					LocalEditCount = 1,
					FaveIndex = 0,
					Trashed = 0,
					Scope = "",
					RejectedBuildVersion = null,
					RejectionReason = null,
					ChangerUuid = "",
				};
				// The callback appends the typed tags that the overview's tag list does not
				// already hold.
				var overview = Import1Pif.CreateOverview(null, null, Overview, null, tags => {
					tags.AddRange(moreTags.Except(tags).ToList());
				});
				// Overview and details are serialized without indentation, encrypted with the
				// vault key and stored as JWE bytes.
				ram.Overview = new Jwe(vault.VaultKey.Encrypt(overview.ToString(Formatting.None))).ToJweBytes();
				var details = Import1Pif.CreateDetails(category, null, Details);
				ram.Details = new Jwe(vault.VaultKey.Encrypt(details.ToString(Formatting.None))).ToJweBytes();
				db.Items.Add(ram);
				db.SaveChanges(true);
				// The window closes once the row is saved; account sync and a refresh from the
				// database follow.
				Close();
				vault.GetWorkspace().WorkspaceAccount.StartSync();
				App.Current.Workspace.ScheduleRefreshFromDatabase("saved new item");
			}
		}

		sealed class VaultAndItem {
			public ScreenVault Vault { get; set; }
			public ScreenItem Item { get; set; }
		}

		void CancelButton_Click(object sender, RoutedEventArgs e) {
			Close();
		}

		void NeverSave_Click(object sender, RoutedEventArgs e) {
			// The ignore list is one newline-separated string; a domain already in it (ignoring
			// case) is not added again, and a newline is only inserted when the list is non-empty,
			// so "a.com" plus "b.com" becomes "a.com\nb.com".
			var newline = '\n';
			var saveIgnoreList = The.UserSecrets.GetAutoSaveIgnoreList();
			var list = saveIgnoreList.Split(newline);
			if (!list.Contains(NakedDomain, StringComparer.OrdinalIgnoreCase)) {
				if (!string.IsNullOrEmpty(saveIgnoreList))
					saveIgnoreList += newline.ToString();
				saveIgnoreList += NakedDomain;
				The.UserSecrets.SetAutoSaveIgnoreList(saveIgnoreList);
			}
			Close();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e) {
			TitleTextBox.Focus();
			// Called once with nulls so the vault selector and update list are filled before any
			// screen change occurs.
			Screen_PropertyChanged(null, null);
			App.Current.Workspace.Screen.PropertyChanged += Screen_PropertyChanged;
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
			// Removes the handler added on load, so a closed dialog stops reacting to screen
			// changes.
			App.Current.Workspace.Screen.PropertyChanged -= Screen_PropertyChanged;
		}

		private void Screen_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			VaultForSavingSelector.Render();

			// Candidates are untrashed items in category "001" in vaults that allow updates, with
			// any URL on this exact domain, ordered by account, vault rank, vault title and item
			// title.
			var itemsForUpdating = (from item in App.Current.Workspace.Screen.GetAllItems()
									where !item.IsTrashed
									where item.Category?.CategoryUuid == "001" // Login
									where item.Vault.Permissions.CanUpdateItem
									where item.Urls.Any(url => url.NakedDomain == NakedDomain)
									orderby item.Vault.Account.AccountId, item.Vault.SortRank, item.Vault.Title, item.Title
									select new VaultAndItem {
										Vault = item.Vault,
										Item = item,
									}).ToList();

			var ItemForUpdatingSource = (CollectionViewSource)Resources["ItemForUpdatingSource"];
			ItemForUpdatingSource.Source = itemsForUpdating;
			// No candidates disables the update tab; exactly one selects the tab and preselects
			// it; several select the tab but leave the choice to the user.
			switch (itemsForUpdating.Count) {
			case 0:
				UpdateItemTab.IsEnabled = false;
				UpdateItemTab.ToolTip = "No items that can be updated";
				break;
			case 1:
				UpdateItemTab.IsEnabled = true;
				UpdateItemTab.ToolTip = null;
				UpdateItemTab.IsSelected = true;
				ItemForUpdatingListView.SelectedIndex = 0;
				break;
			default:
				UpdateItemTab.IsEnabled = true;
				UpdateItemTab.ToolTip = null;
				UpdateItemTab.IsSelected = true;
				ItemForUpdatingListView.SelectedItem = null;
				break;
			}
		}

		async void UpdateButton_ClickAsync(object sender, RoutedEventArgs _) {
			if (!(ItemForUpdatingListView.SelectedItem is VaultAndItem vaultAndItem)) {
				The.Console.Warning("Not saving password because there is no item selected.");
				return;
			}
			var item = vaultAndItem.Item;
			if (item == null) {
				The.Console.Warning("Not saving password because there is no item data loaded.");
				return;
			}
			if (!item.Vault.Permissions.CanUpdateItem) {
				The.Console.Warning("Not saving password because there is no permissions to update selected item.");
				return;
			}
			// The selected item must decrypt before its fields can be merged.
			var decryptedItem = await item.GetWorkspace().DecryptAsync();
			if (!decryptedItem.IsSuccessfull) {
				The.Console.Warning("Not saving password because can not decrypt selected item.");
				return;
			}
			var editModel = new ItemEditModel(vaultAndItem.Item, decryptedItem);
			var detailsRam = new DetailRam(editModel.DetailsJson);
			var providedDetails = new DetailRam(Details);
			if (providedDetails == null) {
				The.Console.Warning("Not saving password because there are no provided details.");
				return;
			}
			var providedUsername = providedDetails.LoginFields.FirstOrDefault(x => x.IsUserName);
			// A password value typed more than once marks a change-password form: fields "old",
			// "new", "new" group to "new" with count 2, so "new" is used and the username is
			// ignored.
			var repetitions = ( // Found password that repeated plural times
				from @field in providedDetails.LoginFields
				where @field.Type == "P" && !string.IsNullOrEmpty(@field.Value)
				group @field by @field.Value into g
				let count = g.Count()
				where count > 1
				orderby count descending
				select g
			).FirstOrDefault();
			var isPasswordChange = repetitions != null;
			// Without a repeated value, the designated password field is used, else the first "P"
			// field.
			var providedPassword = isPasswordChange ? repetitions.First() : providedDetails.LoginFields.FirstOrDefault(x => x.IsPassword) ?? providedDetails.LoginFields.FirstOrDefault(x => x.Type == "P");
			var hasUsername = !isPasswordChange && !string.IsNullOrEmpty(providedUsername?.Value);
			var hasPassword = !string.IsNullOrEmpty(providedPassword?.Value);
			if (hasUsername || hasPassword) {
				if (hasUsername) {
					var designatedUsername = detailsRam.LoginFields.FirstOrDefault(x => x.IsUserName);
					if (designatedUsername != null) {
						designatedUsername.Value = providedUsername.Value;
					} else {
						// With no designated username field in the item, the provided field itself
						// is appended.
						detailsRam.LoginFields.Add(providedUsername);
					}
				}

				if (hasPassword) {
					var designatedPassword = detailsRam.LoginFields.FirstOrDefault(x => x.IsPassword);
					if (designatedPassword != null) {
						// The outgoing password enters history only if that value is not already
						// there.
						if (detailsRam.PasswordHistory.All(x => x.Value != designatedPassword.Value)) {
							detailsRam.PasswordHistory.Add(new PasswordHistoryRam {
								RetiredAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
								Value = designatedPassword.Value,
							});
						}
						designatedPassword.Value = providedPassword.Value;
					} else {
						detailsRam.LoginFields.Add(providedPassword);
					}
				}

				// Usage is recorded, the merged fields are written back into the details JSON,
				// then the edit is committed before refresh and close.
				vaultAndItem.Item.RegisterUsage();
				detailsRam.Save(editModel.DetailsJson);
				editModel.Commit(true, true);
				App.Current.Workspace.ScheduleRefreshFromDatabase("updated an item");
				Close();
			} else {
				The.Console.Warning("Not saving password because there is no password or username in provided details.");
			}
		}

	}
}
