/*
 * Shows a generated password and, on Copy, stores it as a new item of category "005" in a vault
 * the user chooses. It then closes its window, starts a sync, schedules a refresh and copies the
 * password to the clipboard. The popup's PasswordGenerated event fills the preview box, and a copy
 * command binding reuses the click handler. On load, Copy is enabled only when some vault allows
 * item creation.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {
    partial class PasswordGeneratorView {
        public PasswordGeneratorView(string browserUrl) {
            InitializeComponent();
            // The popup generates only once it has a Text; the window starts from none.
            PasswordEditorPopup.Text = "";
            // May be null; in that case the item gets no URLs entry.
            BrowserUrl = browserUrl;
        }

        readonly string BrowserUrl;

        /// <summary>
        /// Candidate vaults come from accounts that are not frozen and allow creating items. The
        /// method returns silently, with nothing saved or copied, when there is no candidate, no
        /// vault is chosen, the vault has no key or the category is missing.
        /// </summary>
        void CopyButton_Click(object sender, RoutedEventArgs e) {
            var vaults = App.Current.Workspace.Screen
                .Accounts.Where(account => !account.IsFrozen)
                .SelectMany(account => account.Vaults, (account, vault) => new { account, vault })
                .Where(a => a.vault.Permissions.CanCreateItem)
                .Select(a => a.vault)
                .ToList();

            if(!vaults.Any()) {
                return;
            }
            var vault = ScreenData.SelectVaultToAddItem(vaults, true);
            // The vault key is needed below to encrypt both the overview and the details.
            if (vault?.VaultKey == null) {
                return;
            }
            var account = vault.GetWorkspace().WorkspaceAccount;
            var category = account.TryGetCategory("005");
            if (category == null) {
                return;
            }
            var overview = new JObject {
                ["title"] = "Password",
            };
            if (BrowserUrl != null) {
                overview["URLs"] = new JArray(new JObject {
                    ["u"] = BrowserUrl,
                    ["l"] = "website"
                });
            }
            // A tag is added only when the setting is not blank.
            if (!string.IsNullOrWhiteSpace(The.Settings.PasswordGeneratorTag)) {
                overview["tags"] = new JArray(The.Settings.PasswordGeneratorTag);
            }
            var details = new JObject {
                ["sections"] = new JArray(),
                ["password"] = PreviewTextBox.Text,
            };
            // When no additional info comes from the details, "ainfo" falls back to the current
            // local time in the "G" format.
            var additionalInfo  = Import1Pif.GetAdditionalInfoFromDetails(category, details);
            overview["ainfo"] = additionalInfo ?? System.DateTimeOffset.Now.ToString("G");

            using (var db = new Db($"creating password item in SPG in vault {vault.VaultId}"))
            {
                // Both timestamps are the current time in Unix seconds.
                var itemRow = new ItemRow {
                    Uuid = Uuid.CreateShort(),
                    VaultId = vault.VaultId,
                    CategoryUuid = "005",
                    CreatedAt = System.DateTimeOffset.Now.ToUnixTimeSeconds(),
                    UpdatedAt = System.DateTimeOffset.Now.ToUnixTimeSeconds(),
                    Version = 0,
                    LocalEditCount = 1,
                    FaveIndex = 0,
                    Trashed = 0,
                    Scope = "",
                    RejectedBuildVersion = null,
                    RejectionReason = null,
                    ChangerUuid = "",
                };

                overview = Import1Pif.CreateOverview(null, null, overview, null, (tags)=> {
                });
                // The overview is serialized without indentation, encrypted with the vault key and
                // stored as JWE bytes; the details are stored the same way below.
                itemRow.Overview = new Jwe(vault.VaultKey.Encrypt(overview.ToString(Newtonsoft.Json.Formatting.None))).ToJweBytes();

                details = Import1Pif.CreateDetails(category, null, details);
                itemRow.Details = new Jwe(vault.VaultKey.Encrypt(details.ToString(Newtonsoft.Json.Formatting.None))).ToJweBytes();
                db.Items.Add(itemRow);

                db.SaveChanges(false);
                
                // The window is closed before the clipboard copy, which still reads the preview
                // box's text.
                Window.GetWindow(CopyButton)?.Close();
                vault.GetWorkspace().WorkspaceAccount.StartSync();
                App.Current.Workspace.ScheduleRefreshFromDatabase("saved generated password");
            }
            The.AppHost.CopyToClipboard(PreviewTextBox.Text);
        }

        void PasswordEditorPopup_PasswordGenerated(string password) {
            PreviewTextBox.Text = password;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            PasswordEditorPopup.Focus();
            // Only item-creation permission is checked here; frozen accounts are not excluded.
            CopyButton.IsEnabled = App.Current.Workspace.Screen
                .Accounts
                .SelectMany(account => account.Vaults, (account, vault) => new {account, vault})
                .Where(a => a.vault.Permissions.CanCreateItem)
                .Select(a => a.vault)
                .Any();
        }

        private void CopyCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e) {
            // Marks the command handled and runs the same save-and-copy path as the button.
            e.Handled = true;
            CopyButton_Click(sender, e);
        }
    }
}
