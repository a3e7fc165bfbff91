// Test stand-in for the program's service root `The` (The.cs needs WPF): only the members that the
// linked src files read. The key derivations go to the program's own Bcrypt, as AppHost does.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.WinApi;

namespace TalroNix.OnePassword
{
    static class The
    {
        public static TestAppHost AppHost { get; } = new TestAppHost();
        public static IConsoleWriter Console { get; } = new TestConsole();
        public static TestUserSecrets UserSecrets { get; } = new TestUserSecrets();
        public static TestSettings Settings { get; } = new TestSettings();
        public static TestSettingsWriteThread SettingsWriteThread { get; } = new TestSettingsWriteThread();
        public static CommonPasswords CommonPasswords { get; } = new CommonPasswords();
        public static TestDatabase Database { get; } = new TestDatabase();
        public static TestHttpClientFactory HttpClientFactory { get; } = new TestHttpClientFactory();
        public static TestBanners Banners { get; } = new TestBanners();
        public static HockeyClientHelper HockeyClientHelper { get; } = new HockeyClientHelper();

        // What WorkspaceAccount reads beyond its sign-in: the two-step prompts, the sign-out
        // texts and the stored device secret (none here).
        public static TestScreen Screen { get; } = new TestScreen();
        public static TestStrings Strings { get; } = new TestStrings();
        public static TestLocalUserSecrets LocalUserSecrets { get; } = new TestLocalUserSecrets();

        // What BrowserSession reads of the shell (tray icon, lock, browser list).
        public static TestTaskbarNotificationIcon TaskbarNotificationIcon { get; } = new TestTaskbarNotificationIcon();
        public static TestAppLock AppLock { get; } = new TestAppLock();
        public static TestBrowserManager BrowserManager { get; } = new TestBrowserManager();
        public static TestIndexerThread IndexerThread { get; } = new TestIndexerThread();
    }

    sealed class TestAppHost
    {
        public byte[] Pbkdf2Hmac1(string password, byte[] salt, int iterations) => Bcrypt.Pbkdf2Hmac1(password, salt, iterations);
        public byte[] Pbkdf2Hmac256(string password, byte[] salt, int iterations) => Bcrypt.Pbkdf2Hmac256(password, salt, iterations);
        public byte[] Pbkdf2Hmac512(string password, byte[] salt, int iterations) => Bcrypt.Pbkdf2Hmac512(password, salt, iterations);
        public string Normalize(string text) => text.Normalize(NormalizationForm.FormKD);
        public System.Collections.Generic.IEnumerable<string> GetInstalledLanguages() => new string[0];
        public void RunOnUIThread(System.Action action) => action();
        public void RunOnUIThread(System.Func<Task> asyncAction) => asyncAction();
        public void CopyToClipboard(string text, int? restoreClipboardAfterSeconds = null) { }
        public void ShowSettings(SettingsTabs tab) { }

        // The last address opened (Get Help's support page).
        public string OpenedUri;
        public Task OpenUriAsync(string uri) { OpenedUri = uri; return Task.CompletedTask; }
        public void OpenMaxi(MaxiContext maxiContext = null) { }
        public void ShowTeamSignIn(string server, string email, string secretKey) { }
    }

    sealed class TestConsole : IConsoleWriter
    {
        public void Info(object content) { }
        public void Warning(object content) { }
        public void Error(object content) { }
        public void Secret(object content) { }
    }

    sealed class TestUserSecrets
    {
        public byte[] EncryptedMasterKey { get; set; }
        public byte[] EncryptedHockeyAppConfig { get; set; }
        public void SetAutoSaveIgnoreList(string value) { }
        public string GetAutoSaveIgnoreList() => "";
    }

    sealed class TestSettings
    {
        public bool UseSgx { get; set; }
        public string PasswordGeneratorCharChars { get; set; } = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        public string PasswordGeneratorCharDigits { get; set; } = "0123456789";
        public string PasswordGeneratorCharSymbols { get; set; } = "!#$%&*+-=?@^_";
        public string PasswordGeneratorCharAmbiguous { get; set; } = "0O1Il";
        public System.TimeSpan? WatchtowerDelayBeforeFirstUpdate { get; set; }
        public System.TimeSpan? WatchtowerTimeBetweenUpdates { get; set; }
        public string TagLevelSeparator { get; set; }
        public bool AutoSubmit { get; set; }
        public bool Animate { get; set; }
        public bool CopyTotpAfterFill { get; set; }
        public bool AutoSave { get; set; }
        public System.TimeSpan? DelayBeforeFirstCheckForUpdates { get; set; }
        public System.TimeSpan? TimeBetweenCheckForUpdates { get; set; }
        public System.TimeSpan? TimeBetweenCheckForBetaUpdates { get; set; }
        public bool IsAutoCheckingForUpdates { get; set; }
        public bool IsBetaVisible { get; set; }
        public bool IsBetaEnabled { get; set; }
        public bool AutoUpdateLockedApp { get; set; }
    }

    // The Watchtower's stored file: the row the database serves, no download.
    sealed class TestDatabase
    {
        public FileRow Watchtower { get; set; }
        public System.Threading.Tasks.Task<FileRow> GetWatchtowerAsync() => System.Threading.Tasks.Task.FromResult(Watchtower);
        public void PostWatchtower(byte[] content, long updatedAt) => Watchtower = new FileRow { Content = content, UpdatedAt = updatedAt };

        // What WorkspaceAccount's sign-out, sync and removal post (not run here).
        public Task<bool> GetHasLocalChangesAsync(long accountId) => Task.FromResult(false);
        public void PostRemoveAccount(long accountId) { }
        public void PostAvatar(long accountId, string avatar, byte[] content, long updatedAt) { }
        public Task<List<ItemUsageRow>> GetUsageRowsAsync(long accountId) => Task.FromResult(new List<ItemUsageRow>());

        // The imports' rows, stored as the database would.
        public readonly List<ItemRow> Rows = new List<ItemRow>();

        public async Task<int> ImportItemsAsync(string purpose, long vaultId, IEnumerable<ItemRow> itemRows)
        {
            await Task.Yield();
            var rows = itemRows.ToList();
            rows.ForEach(row => row.VaultId = vaultId);
            lock (Rows) Rows.AddRange(rows);
            return rows.Count;
        }

        // The browser pairing secrets, the local account, the queued document upload and its
        // download, and what a vault writes, on one database thread as in the program.
        readonly IDatabase Thread = new DatabaseThread();
        public Task<byte[]> GetBrowserPairingSecretAsync(string extId) => Thread.GetBrowserPairingSecretAsync(extId);
        public void PostUpload(long accountId, long vaultId, string itemUuid, bool isIcon, byte[] content) => Thread.PostUpload(accountId, vaultId, itemUuid, isIcon, content);
        public Task<byte[]> GetDocumentContentAsync(long accountId, long vaultId, bool isLocal, string itemUuid, string fileId) => Thread.GetDocumentContentAsync(accountId, vaultId, isLocal, itemUuid, fileId);
        public void PostShowInAllVaults(long vaultId, bool showInAllVaults) => Thread.PostShowInAllVaults(vaultId, showInAllVaults);
        public Task RemoveVaultAsync(long vaultId) => Thread.RemoveVaultAsync(vaultId);
        public Task<long> GetOrCreateLocalAccountRowIdAsync() => Thread.GetOrCreateLocalAccountRowIdAsync();
    }

    sealed class TestHttpClientFactory
    {
        public HttpClient Create() => new HttpClient();
        public System.Net.IWebProxy Proxy => null;
    }

    sealed class TestBanners
    {
        public int Post(string content, BannerStyle bannerStyle = BannerStyle.Information, int bannerId = 0, System.Func<Task> action = null) => bannerId;
    }

    sealed class TestIndexerThread
    {
        public void Require() { }
    }

    // The notifier that a signed-in account listens to (WPF); it is not started here.
    sealed class AccountNotificationsListener
    {
        public AccountNotificationsListener(WorkspaceAccount account) { }
        public string NotifierUrl { get; set; }
        public void Listen(OperationHistory operationHistory, bool flushOperationHistory = false) { }
        public void StopNotifier() { }
    }

    // Stand-in for the WPF App: offline unless a test says otherwise, with the request counters
    // that downloads bump.
    sealed class App
    {
        public static App Current { get; } = new App();
        public bool IsNetworkAvailable { get; set; }
        public System.Version Version => typeof(App).Assembly.GetName().Version;
        public string VersionString => Version.ToString(3);
        public void Shutdown() { }
        public TestWorkspace Workspace { get; } = new TestWorkspace();
    }

    sealed class TestWorkspace
    {
        public TestCounter HttpCount { get; } = new TestCounter();
        public TestCounter HttpTime { get; } = new TestCounter();
        public TestCounter HttpBytes { get; } = new TestCounter();

        // The accounts whose vaults a copy looks its source items' vaults up in.
        public List<WorkspaceAccount> Accounts { get; } = new List<WorkspaceAccount>();

        // The database counters that Database and DatabaseThread bump.
        public TestCounter SelectDatabaseCount { get; } = new TestCounter();
        public TestCounter UpdateDatabaseCount { get; } = new TestCounter();
        public TestCounter RichIconDatabaseCount { get; } = new TestCounter();
        public TestCounter RichIconDatabaseBytes { get; } = new TestCounter();
        public TestCounter RichIconDatabaseTime { get; } = new TestCounter();

        // The number of stored rows at each refresh, so a test sees that the import was stored first.
        public readonly List<(string Reason, int Rows)> Refreshes = new List<(string Reason, int Rows)>();
        public void ScheduleRefreshFromDatabase(string reason) { lock (The.Database.Rows) Refreshes.Add((reason, The.Database.Rows.Count)); }

        // The mini window and the items that a browser session or a reference field looks in
        // (empty here).
        public TestWorkspace Mini => this;
        public TestWorkspace Screen => this;
        public IEnumerable<ScreenItem> FindItemsByUuid(string uuid) => Enumerable.Empty<ScreenItem>();
        public void SetBrowser(BrowserSession browser, string browserUrl, bool canAutoFill) { }
        public IEnumerable<ScreenItem> GetAllItems() => new ScreenItem[0];
        public ScreenItem TryGetItem(long itemId) => null;
        public WorkspaceVault GetVault(long vaultId) => null;
    }

    sealed class TestTaskbarNotificationIcon
    {
        public bool NotifyRejectedConnection(int processId, bool showNotification) => false;
    }

    // Unlocked, as AppLock is once its app key is known, with a key made as on the first start
    // (AppLock.SetupProvisionalKeyIfMust); the key encrypts the accounts' logins.
    sealed class TestAppLock
    {
        public OpvKey AppKey { get; } = OpvKey.CreateFromBytes(OpvKey.CreateApplicationKeyData());
        public bool IsLocked => AppKey == null;
        public event System.Action Locked;
        public Task<OpvKey> TryUnlockAsync(string password) => Task.FromResult<OpvKey>(null);
        public Task SetAppPasswordToAccountPasswordAsync(WorkspaceAccount account, string password) => Task.CompletedTask;
        public void TryDeleteAppKeyAndStartOver() { }
    }

    sealed class TestBrowserManager
    {
        public void RequestRefresh() { }
    }

    // The windows that a browser session opens (WPF).
    static class WindowExtensions
    {
        public static void PressKey(ushort vk) { }
    }

    sealed class BrowserPairingWindow
    {
        public BrowserPairingWindow(string code, BrowserSession session, System.Action accept, System.Action refuse) { }
        public void Show() { }
    }

    sealed class SignOutWindow
    {
        public bool ShowModal(string title, string warning, string ok, string cancel) => false;
    }

    sealed class VerifyAuthDuo
    {
        public VerifyAuthDuo(System.Func<OperationHistory, TalroNix.Duo.Rest.DuoDevice, System.Threading.CancellationToken, Task<bool>> verify) { }
    }

    sealed class TestScreen
    {
        public Task<string> AskMfaTotpAsync(ScreenAccount screenAccount, int digits) => Task.FromResult<string>(null);
        public Task<bool> AskMfaDuoAsync(TeamSession session, IEnumerable<TalroNix.Duo.Rest.DuoDevice> devices, OperationHistory operationHistory, VerifyAuthDuo verify) => Task.FromResult(false);
    }

    sealed class TestStrings
    {
        public JObject Strings { get; } = new JObject();
    }

    sealed class TestLocalUserSecrets
    {
        public string Read(string key) => null;
        public void Write(string key, string value) { }
    }

    // The account's and its images' screen models (WPF).
    sealed class ScreenAccount
    {
        public ScreenAccount(WorkspaceAccount account) { }
        public IEnumerable<ScreenVault> Vaults => new ScreenVault[0];
        public void RefreshAccountImage() { }
        public void RefreshUserImage() { }
    }

    sealed class WorkspaceImage
    {
        public WorkspaceImage(bool requiresBorder = false) { }
        public string Uuid { get; set; }
        public byte[] Content { get; set; }
    }

    sealed class SaveLoginWindow
    {
        public SaveLoginWindow(BrowserSession browserSession, JObject brainJson, JObject brainOverview, string brainLocation, string nakedDomain, JObject details) { }
        public void ShowAndFocus() { }
    }

    sealed class TestCounter
    {
        public void Increment(long? amount = 1L) { }
    }

    sealed class TestSettingsWriteThread
    {
        public void Require() { }
    }

    // Settings.cs names Program for the folder of app.json (here the test output).
    static class Program { }

    // The category and item that the import and export classes read (the program's own need WPF).
    sealed class WorkspaceCategory
    {
        public WorkspaceCategory(string categoryUuid) { CategoryUuid = categoryUuid; }
        public WorkspaceCategory(WorkspaceAccount account, string categoryUuid) { CategoryUuid = categoryUuid; }
        public string CategoryUuid { get; private set; }
        public long CategoryId { get; private set; }
        public string SingularName { get; private set; }
        public void Refresh(CategoryRow categoryRow) { CategoryId = categoryRow.Id; CategoryUuid = categoryRow.Uuid; SingularName = categoryRow.SingularName; }
        public string Subtitle => null;
        public string LocalizeSectionTitle(string sectionName) => "";
        public string LocalizeFieldTitle(string fieldName) => "";
        public JObject GetSectionTemplate(string sectionName) => null;
        public JArray Contents => null;
    }

    sealed class WorkspaceItem
    {
        public WorkspaceItem(WorkspaceVault vault, WorkspaceCategory category, string itemUuid = null) { WorkspaceVault = vault; WorkspaceCategory = category; ItemUuid = itemUuid; }
        public WorkspaceVault WorkspaceVault { get; }
        public WorkspaceCategory WorkspaceCategory { get; }
        public string ItemUuid { get; }
        public string AllText { get; set; }
        public void QueueForUpload(OperationHistory history, byte[] encryptedBytes, bool placeholderOwnedIcon = false) => The.Database.PostUpload(WorkspaceVault.WorkspaceAccount.AccountId, WorkspaceVault.VaultId, ItemUuid, placeholderOwnedIcon, encryptedBytes);

        // What a vault does with its items at a refresh and when one is added.
        public void Refresh(ItemRow itemRow) { }
        public ScreenItem ScreenItem => null;
        public ItemEditModel CreateDetailsEditViewModel(WorkspaceItem originalItem) => null;

        // What ItemEditModel saves (the program's Save encrypts it into the item row).
        public JObject SavedOverview, SavedDetails;
        public void Save(JObject overviewJson, JObject detailsJson, IPassword passwordValue) { SavedOverview = overviewJson; SavedDetails = detailsJson; }
        public long ItemId => 1;
        public ImDecryptedItem Decrypt() => ImDecryptedItem.Empty;

        // The Watchtower asks for every item's alert again once it has parsed its rules; here there are no items.
        public static void RefreshWatchtowerMessages(TestWorkspace workspace) { }
    }
}
