/*
 * Provides the page that either saves a browser login as a new item or writes its username and
 * password into an existing item for the same domain. The constructor fixes the category, the
 * target domain, the submitted details and a starting overview (title and URLs). Page_Loaded
 * subscribes to item-manager resets and runs ItemManager_Resetted at once to fill the vault combo
 * box and the list of updatable items; Page_Unloaded removes that subscription. SaveButton_Click
 * encrypts a new item row into the chosen vault, while UpdateButton_ClickAsync decrypts the
 * selected item, merges in the new login fields and commits it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TalroNix.OnePassword.Browsers;
using TalroNix.OnePassword.ComponentModel;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ItemModel;
using TalroNix.OnePassword.Jsons;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.Rams;
using MoonSharp.Interpreter;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.UI
{
    public partial class SaveLoginPage : Page
    {
        private static ILogger Logger = The.LoggerFactory.CreateLogger<SaveLoginPage>();

        /// <summary>
        /// Row type for the update list, pairing an item with the vault data it was found in so
        /// both can be shown and reused on update.
        /// </summary>
        private sealed class VaultAndItem
        {
            public VaultData                                         Vault { get; set; }
            public Item                                              Item  { get; set; }
        }
        
        /// <summary>
        /// Held for the page's lifetime; the constructor rejects null so later uses need no check.
        /// </summary>
        private readonly        BrowserSession                           BrowserSession;
        private readonly        string                                   NakedDomain;
        private readonly        string                                   CategoryUuid;
        /// <summary>
        /// Starting overview built in the constructor; SaveButton_Click overwrites its "title" and
        /// "ainfo" entries before it is encrypted.
        /// </summary>
        private readonly        JObject                                  Overview;
        /// <summary>
        /// Login details from the browser, kept as given and used both for a new item and as the
        /// source of fields when updating.
        /// </summary>
        private readonly        JObject                                  Details;
        
        public SaveLoginPage(BrowserSession browserSession, JObject brainJson, JObject brainOverview, String brainLocation, String nakedDomain, JObject details)
        {
            if (browserSession == null) throw new ArgumentNullException(nameof(browserSession));
            BrowserSession = browserSession;
            NakedDomain    = nakedDomain ?? "";
            this.Details   = details;

            InitializeComponent();

            // The category UUID comes only from brainJson and is used later to load the category
            // on save.
            CategoryUuid = brainJson.GetString("categoryUUID", null);

            // The overview title wins over the JSON title; when both are blank a title is derived
            // from the domain below.
            var title     = brainOverview.GetString("title", null) ?? brainJson.GetString("title", null);
            if (string.IsNullOrWhiteSpace(title))
            {
                title = NakedDomain;
                var idx = NakedDomain.IndexOf('.');
                // Only domains whose first dot is past index 2 are shortened; "ab.com" (dot at 2)
                // and an empty domain (dot at -1) keep the full domain as title.
                if (idx > 2 && idx < NakedDomain.Length)
                {
                    // With more than one dot, the first label is dropped: "mail.example.com"
                    // becomes "example.com"; "example.com" is kept whole.
                    title  = NakedDomain.LastIndexOf('.') > idx ? NakedDomain.Substring(idx + 1) : NakedDomain;

                    // The last label is then cut off and the first letter upper-cased, so both
                    // examples above end as "Example".
                    var edx = title.LastIndexOf('.');
                    if (edx > 1) {
                        title = title.Remove(edx);
                    }
                    title  = char.ToUpper(title[0]) + title.Substring(1);
                }
                else
                {
                    title = NakedDomain;
                }
            }

            // URLs keeps only entries that have an "overview" object, rewritten to the short keys
            // "l" (label) and "u" (url).
            Overview = JObject.FromObject(new
            {
                title,
                url        = brainLocation,
                URLs       = new JArray(brainJson.GetArray<JObject>("URLs").Select(u=> u?["overview"] as JObject).Where(u=>u!=null).Select(o=>new JObject
                {
                    {"l", o.GetString("label", null)},
                    {"u", o.GetString("url", null)}
                }))
            });
            TitleTextBox.Text         = title;
            LocationRun.Text          = NakedDomain;
            UpdateLocationRun.Text    = NakedDomain;
            BrowserImage.DataContext  = browserSession.Api.Connection.ProcessInformation;
        }
        
        private void Close()
        {
            var window = GetWindow(this);
            window.Close();
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The vault is looked up again in a fresh snapshot rather than taken from the combo
            // box, so a vault that lost create permission or its key makes the click do nothing.
            var vaultForSaving = The.VaultManager.GetVaultDataSnapshot().Where(vault => vault.Permissions.CanCreateItem && vault.Id.Equals(VaultForSavingComboBox.SelectedValue)).FirstOrDefault() ;
            if (vaultForSaving?.VaultKey == null) return;

            var title = TitleTextBox.Text.Trim();
            // A blank edited title leaves the title worked out in the constructor.
            if (!string.IsNullOrEmpty(title))
            {
                Overview["title"]     = title;
            }
            
            var category = await vaultForSaving.Account.LoadCategoryAsync(CategoryUuid);
            if (category == null)
            {
                return;
            }
            // Extra overview info is derived from the submitted details for this category and only
            // stored when one is returned.
            var additionInfo = Import1Pif.GetAdditionalInfoFromDetails(
                                   CategoryUuid,
                                   category,
                                   Details);
            if (additionInfo != null) 
            {
                Overview["ainfo"] = additionInfo;
            }

            var separator           = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            var tagsString          = TagsTextBox.Text;
            // Tags are split on the culture's list separator when the text contains it, otherwise
            // on spaces; with "," as separator, "a, b c" gives "a" and "b c".
            var values = tagsString.Contains(separator) ? tagsString.Split(new[]{separator}, StringSplitOptions.None) : tagsString.Split(' ');
            // Empty pieces left by repeated separators or spaces are dropped here.
            var moreTags = values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList();

            using (var db = new LocalContext())
            {
                // A new local row starts at version 0 with one local edit, which marks it as not
                // yet synced; QueueSync below pushes it.
                var itemRow = new ItemRow
                              {
                                  Uuid         = Uuid.CreateShort(),
                                  VaultId      = vaultForSaving.Id,
                                  CategoryUuid = CategoryUuid,
                                  CreatedAt    = DateTimeOffset.Now.ToUnixTimeSeconds(),
                                  UpdatedAt    = DateTimeOffset.Now.ToUnixTimeSeconds(),
                                  Version      = 0,
                                  LocalEditCount = 1,
                                  FaveIndex    = 0,
                                  Trashed      = 0,
                                  Scope        = "",
                                  RejectedBuildVersion = null,
                                  RejectionReason = null,
                                  ChangerUuid = "",
                              };
                
                var overview = Import1Pif.CreateOverview(null, null, Overview, null, tags =>
                {
                    // Except adds only tags not already present and also removes repeats among the
                    // typed tags.
                    tags.AddRange(moreTags.Except(tags).ToList());
                });
                // The overview and details are each serialized compactly, encrypted with the vault
                // key, wrapped as a JWE string and stored as UTF-8 bytes.
                itemRow.Overview = new Jwe(vaultForSaving.VaultKey.Encrypt(overview.ToString(Newtonsoft.Json.Formatting.None))).ToString().ToBytesFromUtf8();
                var details = Import1Pif.CreateDetails(category, null, Details);
                itemRow.Details =new Jwe(vaultForSaving.VaultKey.Encrypt(details.ToString(Newtonsoft.Json.Formatting.None))).ToString().ToBytesFromUtf8();

                db.Items.Add(itemRow);

                db.SaveChanges();
                
                Close();
                
                // Resetting the item manager raises Resetted, so listeners rebuild their item
                // lists and can show the new row.
                The.ItemManager.Reset();

                vaultForSaving.Account.QueueSync();
            }
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            TitleTextBox.Focus();
            // Subscribing to the item manager ties this page to its event; Page_Unloaded must
            // remove the handler or the closed page stays referenced and keeps being refreshed.
            The.ItemManager.Resetted                  += ItemManager_Resetted;
            // Running the handler once fills the combo box and update list without waiting for the
            // first reset.
            ItemManager_Resetted(The.ItemManager, EventArgs.Empty);
        }
        
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            The.ItemManager.Resetted                  -= ItemManager_Resetted;
        }
        
        private void ItemManager_Resetted(object sender, EventArgs e)
        {
            var vaultsWhereCanSave = The.VaultManager.GetVaultDataSnapshot().Where(vault => vault.Permissions.CanCreateItem).OrderBy(vault => vault.Account.Id).ThenBy(vault => vault.GetSortRank()).ThenBy(vault => vault.Title).ToList();
            // The combo box lists only vaults that allow creating items, ordered by account, vault
            // rank and title.
            VaultForSavingComboBox.ItemsSource = vaultsWhereCanSave ?? throw new ArgumentNullException(nameof(vaultsWhereCanSave));
            var defaultVaultForAdding = DisplayContext.SelectVaultToAddItem(vaultsWhereCanSave);
            // The selection follows the configured vault id one way; when that setting is null,
            // TargetNullValue falls back to the vault picked by DisplayContext.
            VaultForSavingComboBox.SetBinding(Selector.SelectedValueProperty,
                new Binding
                {
                    Source      = Singleton<Config>.One,
                    Path        = new PropertyPath(nameof(Config.AddItemsToVaultId)),
                    Mode        = BindingMode.OneWay,
                    TargetNullValue = defaultVaultForAdding?.Id,
                });

            // Update candidates are items that are not trashed, have category UUID "001", sit in a
            // vault allowing updates and have a URL whose naked domain equals this page's domain.
            var itemOptions = The.ItemManager.GetAllItems().Select(item => new { item, itemData = item.Data }).Where(a => a.itemData != null && !a.itemData.IsTrashed && a.itemData.Category?.Uuid == "001").Select(a => new { a, vaultData = a.itemData.Vault.Data }).Where(b => b.vaultData?.Permissions.CanUpdateItem == true && b.a.itemData.Urls.Any(url => url.NakedDomain == NakedDomain)).OrderBy(b => b.vaultData.Account.Id).ThenBy(b => b.vaultData.GetSortRank()).ThenBy(b => b.vaultData.Title).ThenBy(b => b.a.itemData.Title).Select(b => new VaultAndItem { Vault = b.vaultData, Item = b.a.item }).ToList();
            
            var itemForUpdatingSource = (CollectionViewSource)Resources["ItemForUpdatingSource"];
            itemForUpdatingSource.Source = itemOptions;

            // No match disables the update tab; exactly one match selects the tab and that item;
            // several matches select the tab but leave the list unselected so the user must
            // choose.
            switch (itemOptions.Count)
            {
                case 0:
                    UpdateItemTab.IsEnabled = false;
                    UpdateItemTab.ToolTip   = "No items that can be updated";
                    break;
                case 1:
                    UpdateItemTab.IsEnabled = true;
                    UpdateItemTab.ToolTip   = null;
                    UpdateItemTab.IsSelected = true;
                    ItemForUpdatingListView.SelectedIndex = 0;
                    break;
                default:
                    UpdateItemTab.IsEnabled = true;
                    UpdateItemTab.ToolTip   = null;
                    UpdateItemTab.IsSelected = true;
                    ItemForUpdatingListView.SelectedItem = null;
                    break;
            }
        }

        private async void UpdateButton_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Each precondition below ends the click with a logged warning instead of an
            // exception, and nothing is saved.
            if (ItemForUpdatingListView.SelectedItem is VaultAndItem vaultAndItem)
            {
                var itemData = vaultAndItem.Item.Data;
                if (itemData != null)
                {
                    var vault = itemData.Vault.Data;
                    if (vault?.Permissions.CanUpdateItem == true)
                    {
                        var decryptionResult = await vault.DecryptItemAsync(vaultAndItem.Item.Id);
                        if (decryptionResult.IsSuccessfull)
                        {
                            // The edit model wraps the decrypted item; its DetailsJson is loaded
                            // into originalDetails, changed there, and written back before
                            // CommitAsync.
                            var editModel = await ItemEditModel.CreateAsync(null, vault, vaultAndItem.Item, decryptionResult.Json, decryptionResult.Overview, decryptionResult.Details);
                            var originalDetails = DetailJson.Load(new DetailRam(), editModel.DetailsJson);
                            var newDetails = DetailJson.Load(new DetailRam(), Details);

                            if (newDetails is not null)
                            {
                                // Find the best login field for newDetails.LoginFields

                                var newUsername = newDetails.LoginFields.FirstOrDefault(x => x.IsUserName());

                                // Looks for a non-empty "P" field value that occurs in more than
                                // one field, taking the most repeated one; fields "x", "x", "y"
                                // choose "x".
                                var groupedPa = newDetails.LoginFields.Where(@field => @field.Type == "P" && !string.IsNullOrEmpty(@field.Value)).GroupBy(@field => @field.Value).Select(g=>new{g, count=g.Count()}).Where(a=>a.count>1).OrderByDescending(a=>a.count).Select(a=>a.g).FirstOrDefault();
                                LoginFieldRam newPassword;
                                bool givenPasswordIsUnique;
                                if (groupedPa is not null)
                                {
                                    // When a repeated value was found the username is not copied,
                                    // because hasNewUsername requires this flag to be false.
                                    newPassword = groupedPa.First();
                                    givenPasswordIsUnique = true;
                                }
                                else
                                {
                                    // Without a repeated value the field marked as password is
                                    // preferred, then any "P" field, which may still be null.
                                    newPassword = newDetails.LoginFields.FirstOrDefault(x => x.IsPassword());
                                    newPassword ??= newDetails.LoginFields.FirstOrDefault(x => x.Type == "P");
                                    givenPasswordIsUnique = false;
                                }
                                    
                                var hasNewUsername = !givenPasswordIsUnique && !string.IsNullOrEmpty(newUsername?.Value);
                                var hasNewPassword = !string.IsNullOrEmpty(newPassword?.Value);
                                // At least one of username or password must have a value,
                                // otherwise the item is left untouched.
                                if (hasNewUsername || hasNewPassword)
                                {
                                    // Update originalDetails.LoginFields with newDetails.LoginFields

                                    if (hasNewUsername)
                                    {
                                        // An existing username field only gets its value replaced;
                                        // if the item has none, the new field itself is appended.
                                        if (originalDetails.LoginFields.FirstOrDefault(x => x.IsUserName()) is { } originalUsername)
                                        {
                                            originalUsername.Value = newUsername.Value;
                                        }
                                        else
                                        {
                                            originalDetails.LoginFields.Add(newUsername);
                                        }
                                    }
                                    
                                    if (hasNewPassword)
                                    {
                                        if (originalDetails.LoginFields.FirstOrDefault(x => x.IsPassword()) is { } designatedPassword)
                                        {
                                            // The old password goes into history with the current
                                            // UTC time only if that exact value is not recorded
                                            // yet, so repeated updates add no duplicates.
                                            if (originalDetails.PasswordHistory.All(x => x.Value != designatedPassword.Value))
                                            {
                                                originalDetails.PasswordHistory.Add(new PasswordHistoryRam { RetiredAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Value = designatedPassword.Value });
                                            }

                                            designatedPassword.Value = newPassword.Value;
                                        }
                                        else
                                        {
                                            // Items without a designated password field get the
                                            // new field appended, with no history entry.
                                            originalDetails.LoginFields.Add(newPassword);
                                        }
                                    }

                                    // Changes made to originalDetails only reach the item once
                                    // saved back into the edit model's JSON here.
                                    DetailJson.Save(originalDetails, editModel.DetailsJson);
                                    
                                    await editModel.CommitAsync();

                                    // Reset rebuilds the item lists, including this page's through
                                    // Resetted, before Refresh and Close run.
                                    The.ItemManager.Reset();
                                    The.ItemManager.Refresh();

                                    Close();                                    
                                }
                                else
                                {
                                    Logger.LogWarning("Not saving password because there is no password or username in provided details.");
                                }
                            }
                            else
                            {
                                Logger.LogWarning("Not saving password because there are no provided details.");
                            }
                            
                        }
                        else
                        {
                            Logger.LogWarning("Not saving password because can not decrypt selected item.");
                        }
                    }
                    else
                    {
                        Logger.LogWarning("Not saving password because there is no permissions to update selected item.");
                    }
                }
                else
                {
                    Logger.LogWarning("Not saving password because there is no item data loaded.");
                }
            }
            else
            {
                Logger.LogWarning("Not saving password because there is no item selected.");
            }
        }
    }
}
