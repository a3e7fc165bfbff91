/*
 * Checks a HockeyApp feed for the newest published build and compares its version with the running
 * one. When the remote version is higher, it publishes that version through NewVersion and shows
 * an information banner on the UI thread. CheckForUpdatesAsync is the entry point, and
 * StartAutoUpdateChecks calls it in an endless background loop after an initial delay.
 * GetLastVersionAsync builds the request URL, adding a beta user id when one is available, and
 * maps the first JSON array entry into the nested AppVersion. LastUpdateCheck is stamped after
 * every attempt and read by IsCheckedRecently, and ResetLastCheckStatus clears it together with
 * NewVersion.
 */
using Microsoft.Extensions.Logging;
using Microsoft.HockeyApp;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using TalroNix.OnePassword.Desktop;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI;

namespace TalroNix.OnePassword.Framework
{
    public sealed class AppUpdater : INotifyPropertyChanged, IAppUpdater
    {
        static readonly ILogger Logger = The.LoggerFactory.CreateLogger<AppUpdater>();

        #region Fields

        /// <summary>
        /// A single cached args instance is reused for every NewVersion change notification.
        /// </summary>
        static readonly PropertyChangedEventArgs _NewVersionChangedEventArgs = new PropertyChangedEventArgs(nameof(NewVersion));
        IAppUpdaterVersion _NewVersion;
        /// <summary>
        /// A null value means no check has finished since construction or since the last
        /// ResetLastCheckStatus.
        /// </summary>
        DateTimeOffset? LastUpdateCheck;
        /// <summary>
        /// The banner is kept so that repeated checks do not add duplicates; a new one is created
        /// only if this one is no longer in the banner list.
        /// </summary>
        Banner UpdateAvailableBanner;

        #endregion

        #region Methods

        public async Task<IAppUpdaterVersion> CheckForUpdatesAsync()
        {
            try
            {
                // If the local version string does not parse, no request is sent and null is
                // returned.
                if (Version.TryParse(((HockeyClient)HockeyClient.Current).VersionInfo, out var localVersion))
                {
                    //get last version from HockeyApp
                    IAppUpdaterVersion lastVersion = await GetLastVersionAsync();
                    // GetLastVersionAsync returns null when the response has no array or its first
                    // entry is not a JSON object.
                    if (lastVersion == null)
                    {
                        Logger.LogError(7777, "failed to get last available version.");
                        return null;
                    }

                    Logger.LogInformation(7777, "last version reported: title={title}, version={version}", lastVersion.Title, lastVersion.Version);
                    // The comparison uses System.Version ordering, so "1.10.0" is higher than
                    // "1.9.0"; a remote version that does not parse gives null.
                    if (Version.TryParse(lastVersion.Version, out var remoteVersion))
                    {
                        if (remoteVersion > localVersion)
                        {
                            Logger.LogWarning(7777, "suggesting an update.");
                            // NewVersion is set before switching to the UI thread, so it is
                            // updated even when the banner is suppressed below.
                            NewVersion = lastVersion;

                            The.AppHost.RunOnUIThread(new Action(() =>
                            {
                                // If a MaxiWindow already shows the options page with its About
                                // tab selected, neither the banner nor UpdateAvailable fires.
                                if (!IsUpdatePageVisible())
                                {
                                    if (UpdateAvailableBanner == null || !The.BannerManager.Banners.Contains(UpdateAvailableBanner))
                                    {
                                        UpdateAvailableBanner = new Banner(async () =>
                                        {
                                            The.AppHost.ShowOptions(OptionsTabs.Update);
                                            await Task.Yield();
                                        }, null)
                                        {
                                            Content = "An update is available, click here to learn more.",
                                            Style = BannerStyle.Information
                                        };
                                        The.BannerManager.Banners.Add(UpdateAvailableBanner);
                                    }
                                    // This fires on the UI thread after every check that finds a
                                    // higher version, even when the banner already existed.
                                    UpdateAvailable?.Invoke();
                                }
                            }));
                            return lastVersion;
                        }
                    }
                }
                return null;
            }
            finally
            {
                // The finally block stamps the time on every exit path: success, null result, or
                // an exception passed on to the caller.
                LastUpdateCheck = DateTimeOffset.Now;
            }
        }

        static bool IsUpdatePageVisible()
        {
            return (from _ in Application.Current.Windows.OfType<MaxiWindow>()
                where _.SecureContentControl.GetSecuredContent() is OptionsPage optionsPage && optionsPage.AboutTabItem.IsSelected
                select _).Any();
        }

        /// <summary>
        ///     Checks for update available periodically.
        /// </summary>
        public void StartAutoUpdateChecks()
        {
            // The options are read once here; when checking is disabled, no loop is started.
            if (!The.UpdateOptions.IsAutoCheckingForUpdates)
            {
                Logger.LogWarning("Auto-checking for updates is disabled.");
                return;
            }

            Logger.LogInformation("Auto-checking for updates after {delay} each {interval}.", The.UpdateOptions.DelayBeforeFirstCheckForUpdates, The.UpdateOptions.TimeBetweenCheckForUpdates);
            // The task is not awaited, and the loop has no exit condition, so it runs until the
            // process ends.
            Task.Run(async () =>
            {
                await Task.Delay(The.UpdateOptions.DelayBeforeFirstCheckForUpdates); // initial delay.

                while (true)
                {
                    await CheckForUpdatesAsync();
                    // The interval starts after each check finishes, so checks are spaced by the
                    // check's duration plus this delay.
                    await Task.Delay(The.UpdateOptions.TimeBetweenCheckForUpdates); // recurring delay.
                }
            });
        }

        public void ResetLastCheckStatus()
        {
            // Clearing NewVersion raises PropertyChanged only if it held a value.
            NewVersion = null;
            LastUpdateCheck = null;
        }

        /// <summary>
        /// Only some of these properties are filled by GetLastVersionAsync; the rest keep their
        /// defaults.
        /// </summary>
        sealed class AppVersion : IAppVersion, IAppUpdaterVersion
        {
            public string AppId { get; set; }

            public long Appsize { get; set; }

            public string AppSizeReadable { get; set; }

            public string DeviceFamily { get; set; }

            public int Id { get; set; }

            public bool Mandatory { get; set; }

            public string MinimumOsVersion { get; set; }
            public string Notes { get; set; }

            public string PublicIdentifier { get; set; }

            public string Shortversion { get; set; }

            public string ShortversionAndVersion { get; set; }

            public DateTime? TimeStamp { get; set; }

            public long? Timestamp { get; set; }

            public string Title { get; set; }

            public string Version { get; set; }
        }

        async Task<IAppUpdaterVersion> GetLastVersionAsync()
        {
            var ha = (HockeyClient)HockeyClient.Current;
            using (var httpClient = The.HttpClientFactory.Create())
            {
                var url = $"{ha.ApiBaseVersion2}apps/{ha.AppIdentifier}.json";
                // Options are refreshed before the beta flags are read, so the current settings
                // decide whether the user is identified.
                The.UpdateOptions.Refresh();

                if (The.UpdateOptions.IsBetaVisible && The.UpdateOptions.IsBetaEnabled)
                {
                    // The config is rebuilt from stored encrypted bytes; a null config or an empty
                    // email skips identification.
                    var hockeyAppConfig = HockeyAppConfig.CreateFromEncryptedBytes(Singleton<Config>.One.EncryptedHockeyAppConfig);
                    if (!string.IsNullOrEmpty(hockeyAppConfig?.Email))
                    {
                        try
                        {
                            var authStatus = await ha.IdentifyUserAsync(hockeyAppConfig.Email, "HOCKEYAPP_SECRET_PLACEHOLDER");
                        }
                        catch (Exception ex)
                        {
                            // A failed identification is only logged, and the request still goes
                            // out without the iuid unless the client already holds one.
                            Logger.LogWarning(ex, "Failed to identify HA user.");
                        }

                        if (!string.IsNullOrEmpty(ha.Iuid))
                            url += $"?iuid={ha.Iuid}";
                    }
                }

                JArray versions;
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    versions = await request.JArrayAsync(httpClient, Logger);
                }

                // The first array entry is taken as the latest version; a null or empty array ends
                // with null.
                if (!(versions?.FirstOrDefault() is JObject lastVersion))
                {
                    The.Logger.LogInformation("no newer versions found.");
                    return null;
                }

                // A missing appsize becomes 0, so the readable size is built from zero.
                var appSize = lastVersion.GetLong("appsize") ?? 0;
                return new AppVersion
                {
                    Id = (int) (lastVersion.GetLong("id") ?? 0),
                    AppId = lastVersion.GetString("app_id"),
                    Notes = lastVersion.GetString("notes"),
                    Appsize = appSize,
                    AppSizeReadable = appSize.ToReadableByteString(),
                    Version = lastVersion.GetString("version"),
                    Title = lastVersion.GetString("title"),
                    Timestamp = lastVersion.GetLong("timestamp")
                };
            }
        }

        #endregion

        #region debug

        /// <summary>
        /// Checks whether the last check is newer than the first-check delay; with a 5-minute delay
        /// and a check 3 minutes ago, this is true.
        /// </summary>
        public bool IsCheckedRecently => LastUpdateCheck.HasValue && DateTimeOffset.Now - LastUpdateCheck.Value < The.UpdateOptions.DelayBeforeFirstCheckForUpdates;

        #endregion

        #region IAppUpdater

        public IAppUpdaterVersion NewVersion
        {
            get => _NewVersion;
            private set
            {
                // Equality is by reference, and each successful check builds a new AppVersion, so
                // each one raises PropertyChanged even for identical data.
                if (!ReferenceEquals(_NewVersion, value))
                {
                    _NewVersion = value;
                    OnPropertyChanged(_NewVersionChangedEventArgs);
                }
            }
        }

        public event Action UpdateAvailable;

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers run on the calling thread, which is a thread-pool thread when the background
        /// loop sets NewVersion.
        /// </summary>
        void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        #endregion
    }
}
