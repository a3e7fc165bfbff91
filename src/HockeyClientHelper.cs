using Microsoft.HockeyApp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The app's calls to the update and crash-report service that the HockeyApp client does not
    /// make itself: downloading an update, identifying a beta user, sending crash reports.
    /// </summary>
    internal sealed class HockeyClientHelper
    {
        /// <summary>
        /// Starts downloading the version's installer into a new temporary file and returns that
        /// file's name at once. Progress is reported while it downloads; onCompleted runs when the
        /// download ends, whether it succeeded or not.
        /// </summary>
        public string DownloadMsi(AppVersion version, Action<DownloadProgressChangedEventArgs> onProgress, Action onCompleted)
        {
            var client = HockeyClient.Current;
            string fileName = Path.Combine(Path.GetTempPath(), $"update-{version.BuildString}-{Guid.NewGuid():N}.msi");

            var webClient = new WebClient();
            if (The.HttpClientFactory.Proxy is IWebProxy proxy)
                webClient.Proxy = proxy;
            webClient.DownloadProgressChanged += (_, e) => onProgress(e);
            webClient.DownloadFileCompleted += (_, e) =>
            {
                if (e.Error != null)
                    The.Console.Error($"failed to download an update\n{e.Error}");
                webClient.Dispose();
                onCompleted();
            };
            webClient.DownloadFileAsync(new Uri($"{client.ApiBaseVersion2}apps/{client.AppIdentifier}/app_versions/{version.Id}"), fileName);
            return fileName;
        }

        /// <summary>
        /// Returns the service's id of the user with this e-mail, or null when it knows none.
        /// </summary>
        public async Task<string> IdentifyUserAsync(string email, string appSecret)
        {
            var client = HockeyClient.Current;
            using (var httpClient = The.HttpClientFactory.Create())
            using (var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["app_secret"] = appSecret }))
            using (var response = await httpClient.PostAsync($"{client.ApiBaseVersion2}apps/{client.AppIdentifier}/identify.json", content))
            {
                if (!response.IsSuccessStatusCode)
                    return null;

                var json = Json.TryParse(await response.Content.ReadAsByteArrayAsync());
                return json?.GetString("iuid");
            }
        }

        /// <summary>
        /// Sends the stored crash reports and deletes them once sent; false when sending failed,
        /// in which case they are kept.
        /// </summary>
        public async Task<bool> SendCrashesAndDeleteAfterwardsAsync()
        {
            var client = HockeyClient.Current;
            try
            {
                if (!await client.SendCrashesAsync(true))
                    return false;

                await client.DeleteAllCrashesAsync();
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is WebException)
            {
                The.Console.Error($"failed to send crash reports\n{ex}");
                return false;
            }
        }
    }
}
