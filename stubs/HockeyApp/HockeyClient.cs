// Stand-in for the outside library "Microsoft.HockeyApp" (HockeyClient, IAppVersion,
// HockeyPlatformHelperWPF), which no package registry here serves. Only the members that the
// program calls, written from those callers. It talks to the stand-in update service
// (stubs/UpdateService) at the address in the environment variable UPDATE_SERVICE_URL, by default
// http://127.0.0.1:5090/ on this machine. It reports the version the app gives it, and when the
// app ends on an unhandled exception it keeps a crash report in a folder, which the next start
// finds, sends and deletes.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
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
        /// The version that the update check compares: the one the app gave PlatformHelper.
        /// </summary>
        public string VersionInfo => PlatformHelper.AppVersion;

        /// <summary>
        /// The update service's address, ending with a slash.
        /// </summary>
        public string ApiBaseVersion2
        {
            get
            {
                var url = Environment.GetEnvironmentVariable("UPDATE_SERVICE_URL");
                if (string.IsNullOrWhiteSpace(url))
                    url = "http://127.0.0.1:5090/";
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        // Nothing here identifies the user, the device or a telemetry session.
        public string Auid => null;
        public string Iuid => null;
        public string Uuid => null;
        public string ContactInformation => null;
        public string Device => null;
        public bool IsTelemetryInitialized => false;
        public string UserID => null;

        string CrashesFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HockeyApp", AppIdentifier, "crashes");

        /// <summary>
        /// Sets the app's id and starts keeping a crash report when the app ends on an
        /// unhandled exception.
        /// </summary>
        public void Configure(string appIdentifier)
        {
            if (AppIdentifier == null)
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                {
                    if (e.IsTerminating)
                        KeepCrash(e.ExceptionObject);
                };
            AppIdentifier = appIdentifier;
        }

        void KeepCrash(object exception)
        {
            try
            {
                Directory.CreateDirectory(CrashesFolder);
                var now = DateTimeOffset.Now;
                File.WriteAllText(Path.Combine(CrashesFolder, $"{now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.log"),
                    $"Package: {AppIdentifier}\nVersion: {VersionInfo}\nOS: {Environment.OSVersion}\nDate: {now:O}\n\n{exception}\n");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        string[] CrashFiles => AppIdentifier != null && Directory.Exists(CrashesFolder) ? Directory.GetFiles(CrashesFolder, "*.log") : new string[0];

        public Task<bool> AnyCrashesAvailableAsync() => Task.FromResult(CrashFiles.Any());

        /// <summary>
        /// Posts every kept crash report to the service; false when the service refused one.
        /// The app asks the user itself, so sendAutomatically changes nothing here.
        /// </summary>
        public async Task<bool> SendCrashesAsync(bool sendAutomatically)
        {
            using (var httpClient = new HttpClient())
            {
                foreach (var file in CrashFiles)
                {
                    using (var content = new StringContent(File.ReadAllText(file), Encoding.UTF8, "text/plain"))
                    using (var response = await httpClient.PostAsync($"{ApiBaseVersion2}apps/{AppIdentifier}/crashes", content))
                    {
                        if (!response.IsSuccessStatusCode)
                            return false;
                    }
                }
            }
            return true;
        }

        public Task DeleteAllCrashesAsync()
        {
            foreach (var file in CrashFiles)
                File.Delete(file);
            return Task.CompletedTask;
        }
    }
}
