// Stand-in for the outside library "Microsoft.HockeyApp" (HockeyClient, IAppVersion,
// HockeyPlatformHelperWPF), which no package registry here serves. Only the members that the
// program calls, written from those callers. It serves no update feed and keeps no crashes: it
// reports no update (VersionInfo is null, so AppUpdater's check stops before asking a server) and
// no crash, and it never reaches a network.
using System.Threading.Tasks;

namespace Microsoft.HockeyApp
{
    /// <summary>
    /// An update version record, as the update client describes one.
    /// </summary>
    public interface IAppVersion
    {
    }

    public sealed class HockeyPlatformHelperWPF
    {
        public string AppVersion { get; set; }
    }

    public sealed class HockeyClient
    {
        public static HockeyClient Current { get; } = new HockeyClient();

        public HockeyPlatformHelperWPF PlatformHelper { get; } = new HockeyPlatformHelperWPF();

        public string AppIdentifier { get; private set; }

        /// <summary>
        /// The version that the update check compares; null, as there is no update feed.
        /// </summary>
        public string VersionInfo => null;

        /// <summary>
        /// The update server's address; null, as there is none.
        /// </summary>
        public string ApiBaseVersion2 => null;

        public string Auid => null;
        public string Iuid => null;
        public string Uuid => null;
        public string ContactInformation => null;
        public string Device => null;
        public bool IsTelemetryInitialized => false;
        public string UserID => null;

        public void Configure(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
        }

        public Task<bool> AnyCrashesAvailableAsync() => Task.FromResult(false);

        /// <summary>
        /// There is nothing to send: reports that nothing was sent.
        /// </summary>
        public Task<bool> SendCrashesAsync(bool sendAutomatically) => Task.FromResult(false);

        public Task DeleteAllCrashesAsync() => Task.CompletedTask;
    }
}
