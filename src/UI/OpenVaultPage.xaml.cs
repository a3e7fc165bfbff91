/*
 * Asks for the password of a folder vault preview and, if it is accepted, opens the vault and
 * moves on to the main view. The preview loads when the layout appears, with the password box
 * disabled until loading ends. Enter or the open button runs TryOpenAsync, which uses the box's
 * enabled state to block overlapping attempts. It then validates the password, creates the vault
 * with the app key, reloads accounts, queues a sync and navigates. Escape or the back button
 * leaves the page.
 */
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.Primitives;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TalroNix.OnePassword.UI {

  public partial class OpenVaultPage {

    /// <summary>
    /// The default metadata gives Vault a null value until SetVault or a binding supplies a
    /// preview.
    /// </summary>
    public static readonly DependencyProperty VaultProperty = DependencyProperty.Register(nameof(Vault),
      typeof(FolderVaultPreview),
      typeof(OpenVaultPage),
      new PropertyMetadata());

    public FolderVaultPreview Vault {
      get { return GetValue(VaultProperty) as FolderVaultPreview; }
      set { SetValue(VaultProperty, value); }
    }

    public OpenVaultPage() {
      InitializeComponent();
      // A rule returns null when the text is valid and a message otherwise, so "   " yields "Must
      // enter password".
      this.PasswordError.AddRule(x => !string.IsNullOrWhiteSpace(x) ? null : "Must enter password");
    }

    public void SetVault(FolderVaultPreview vaultPreview) {
      Vault = vaultPreview;
    }

    async void LayoutRoot_Loaded(object sender, RoutedEventArgs e) {
      this.PasswordBox.IsEnabled = false;

      try {
        await Vault.LoadPreviewAsync();
      } finally {
        // Running in finally re-enables the box even if loading the preview throws.
        EnableAndFocusPasswordBox();
      }
    }

    async void PasswordBoxKeyDown(object sender, KeyEventArgs e) {
      if (e.Key == Key.Return) {
        // Marking the key handled stops Return from routing on to other handlers.
        e.Handled = true;
        await TryOpenAsync();
      }
    }
    
    async Task TryOpenAsync() {
      // A disabled box means a load or an open is still running, so a second Enter or click
      // returns here without starting another attempt.
      if (!this.PasswordBox.IsEnabled) {
        return;
      }

      ProgressBar.Visibility = Visibility.Visible;
      this.PasswordBox.IsEnabled = false;

      // Every early return below still passes through finally, which hides the progress bar and
      // re-enables the box.
      try {
        if (Vault == null) {
          return;
        }

        if (await ErrorText.HasErrorsAsync(PasswordError)) {
          return;
        }

        var vaultId = Vault.TryCreate(this.PasswordBox.Password, The.AppLock.AppKey);
        // A null id means no vault was created; the page stays put with the password selected for
        // retyping.
        if (!vaultId.HasValue) {
          return;
        }

        await The.AccountManager.ReloadAccountsAsync(false);

        // The sync is queued before navigation, so the destination page opens while the new vault
        // syncs.
        The.ActManager.QueueSync(new FolderVaultSyncAct(vaultId.Value));
        await The.Router.SetDestinationAsync("op://show", backward: false);

      } finally {
        ProgressBar.Visibility = Visibility.Collapsed;
        EnableAndFocusPasswordBox();
      }
    }

    void EnableAndFocusPasswordBox() {
      this.PasswordBox.IsEnabled = true;
      this.PasswordBox.Focus();
      // Selecting the text lets the next keystrokes replace a rejected password.
      this.PasswordBox.SelectAll();
    }

    async void Button_OpenVault(object sender, RoutedEventArgs e) {
      await TryOpenAsync();
    }

    void Page_KeyDown(object sender, KeyEventArgs e) {
      if (e.Key == Key.Escape) {
        e.Handled = true;
        The.AppHost.OpenMaxi(null);
      }
    }

    void TitleBar_BackClick(object sender, System.EventArgs e) {
      The.AppHost.OpenMaxi(null);
    }
  }
}
