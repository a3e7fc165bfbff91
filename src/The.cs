/*
 * A static access point for the app's shared services, each created once when the class is first
 * used, plus the current Settings. Setup must run before Settings is read: it loads the settings
 * and passes a callback that swaps in each new instance and then raises SettingsChanged.
 * Configuration is built lazily from the local database path.
 */
using System;
using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using TalroNix.OnePassword.LocalDatabase;

namespace TalroNix.OnePassword
{
    static partial class The
    {
        public static Settings Settings { get; private set; }
        /// <summary>
        /// Static initializers run in textual order, so Console is started before every service
        /// below is constructed.
        /// </summary>
        public static IConsoleWriter Console { get; } = ConsoleThread.Start();
        public static AppHost AppHost { get; } = new AppHost();
        public static AppLock AppLock { get; } = new AppLock();
        public static AppUpdater AppUpdater { get; } = new AppUpdater();
        public static IBannerManager Banners { get; } = new BannerManager();
        public static BrowserManager BrowserManager { get; } = new BrowserManager();
        public static CommonPasswords CommonPasswords { get; } = new CommonPasswords();
        public static IDatabase Database { get; } = new DatabaseThread();
        public static HttpClientFactory HttpClientFactory { get; } = new HttpClientFactory();
        public static HockeyClientHelper HockeyClientHelper { get; } = new HockeyClientHelper();
        public static IndexerThread IndexerThread { get; } = new IndexerThread();
        public static ILocalUserSecrets LocalUserSecrets { get; } = new LocalUserSecrets();
        public static IScreen Screen { get; } = new Screen();
        public static SettingsWriteThread SettingsWriteThread { get; } = new SettingsWriteThread();
        public static StringsManager Strings { get; } = new StringsManager();
        public static UserSecrets UserSecrets { get; } = new UserSecrets();
        public static TaskbarNotificationIcon TaskbarNotificationIcon { get; } = new TaskbarNotificationIcon();
        public static Watchtower Watchtower { get; } = new Watchtower();
        public static ProxyManager ProxyManager { get; } = new ProxyManager();
        public static event Action SettingsChanged;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void Setup()
        {
            // Settings stays null until Setup runs.
            Settings = Settings.Create(newSettings =>
            {
                // Subscribers to SettingsChanged already see the new instance, because the
                // property is set before the event fires.
                Settings = newSettings;
                SettingsChanged?.Invoke();
            });
        }

        /// <summary>
        /// The banners of <see cref="Banners"/>, for code that adds and removes them itself.
        /// </summary>
        public static BannerManager BannerManager => (BannerManager)Banners;

        /// <summary>
        /// Cached after the first read of Configuration, so a later change to Db.FilePath does not
        /// rebuild it.
        /// </summary>
        static IConfiguration configuration;
        /// <summary>
        /// The ":"-named rows of the config table; built on first use, once the database path is known.
        /// </summary>
        public static IConfiguration Configuration => configuration ?? (configuration = new ConfigurationBuilder().Add(new LocalContextConfigurationSource(Db.FilePath)).Build());
    }
}
