/*
 * Keeps two in-memory tables of flagged domains, one of domains to avoid and one of domains whose
 * passwords should be changed, and answers queries for each item against them. The tables come
 * from a CSV that LoadAsync takes from the database while it is recent enough. Otherwise LoadAsync
 * downloads the CSV conditionally and stores it with the current time. UpdateAsync reparses only
 * when that time differs from LoadedVersion, then refreshes workspace messages. Start runs one
 * immediate update plus a loop that waits the configured delay and repeats at the configured
 * interval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    internal sealed class Watchtower
    {
        public sealed class Message
        {
            public WatchtowerFlags Flag { get; }
            public string Text { get; }
            public string Url { get; }
            /// <summary>
            /// The url argument is a domain, placed into the query of a fixed check address.
            /// </summary>
            public Message(WatchtowerFlags flag, string text, string url)
            {
                Flag = flag;
                Text = text;
                Url = $"https://watchtower.vendor.example/check?h={url}";
            }
        }

        private const string AvoidMessage = "Vulnerability Alert - Avoid this website";
        private const string ChangePasswordMessage = "Vulnerability Alert - Change Password";

        private Dictionary<string, long> Avoid = new Dictionary<string, long>();
        private Dictionary<string, long> ChangePassword = new Dictionary<string, long>();
        private long LoadedVersion;

        /// <summary>
        /// An Avoid match returns at once, whatever its timestamp. A ChangePassword match counts
        /// only if the item was last updated before the rule's timestamp, and the last such domain
        /// in the sequence wins. Null means nothing applies.
        /// </summary>
        public Message GetMessage(long lastUpdateTime, IEnumerable<string> nakedDomains)
        {
            string domainToChangePassword = null;
            foreach(var nakedDomain in nakedDomains)
            {
                if(Avoid.Count > 0 && Avoid.TryGetValue(nakedDomain, out var timeStamp))
                {
                    return new Message(WatchtowerFlags.Avoid, AvoidMessage, nakedDomain);
                }

                if(ChangePassword.TryGetValue(nakedDomain, out timeStamp) && lastUpdateTime < timeStamp)
                {
                    domainToChangePassword = nakedDomain;
                }
            }

            if(domainToChangePassword != null)
            {
                return new Message(WatchtowerFlags.ChangePassword, ChangePasswordMessage, domainToChangePassword);
            }
            else
            {
                return null;
            }
        }

        public void Start(OperationHistory operationHistory)
        {
            var delayBeforeFirstUpdate = The.Settings.WatchtowerDelayBeforeFirstUpdate;
            var timeBetweenUpdates = The.Settings.WatchtowerTimeBetweenUpdates;
            operationHistory.Add("watchtower", $"initial delay: {delayBeforeFirstUpdate}, time between updates: {timeBetweenUpdates}");

            Task.Run(async () =>
            {
                if(delayBeforeFirstUpdate > TimeSpan.Zero)
                    await Task.Delay(delayBeforeFirstUpdate.Value);

                // The interval is read again on every pass, so setting it to zero or null ends the
                // loop after the current wait.
                while((timeBetweenUpdates = The.Settings.WatchtowerTimeBetweenUpdates) > TimeSpan.Zero)
                {
                    try
                    {
                        await UpdateAsync(timeBetweenUpdates);
                    }
                    catch(Exception e)
                    {
                        // A failure is logged and the loop goes on, waiting the full interval
                        // before it tries again.
                        The.Console.Error($"Failed to update vulnerabilities: {e.Message}");
                    }
                    await Task.Delay(timeBetweenUpdates.Value);
                }
            });

            // This task skips the initial delay, so data is loaded right after start.
            Task.Run(async () =>
            {
                await UpdateAsync(The.Settings.WatchtowerTimeBetweenUpdates);
            });
        }

        public async Task UpdateAsync(TimeSpan? timeBetweenUpdates)
        {
            (var Bytes, var UpdatedAt) = await LoadAsync(timeBetweenUpdates);
            // LoadedVersion starts at 0, so a load returning time 0, with nothing cached and
            // nothing downloaded, parses nothing.
            if(UpdatedAt != LoadedVersion)
            {
                ParseCsv(Bytes.ToStringFromUtf8());
                LoadedVersion = UpdatedAt;
                WorkspaceItem.RefreshWatchtowerMessages(App.Current.Workspace);
            }
        }

        private async Task<(byte[] Bytes, long UpdatedAt)> LoadAsync(TimeSpan? timeBetweenUpdates)
        {
            var fileRow = await The.Database.GetWatchtowerAsync();
            // A cached row is fresh when saved after now minus the interval: with one hour at
            // 10:00, a row from 09:30 is used. With no interval the cutoff is 0.
            long timeWhenDataExpired = timeBetweenUpdates.HasValue ? (DateTimeOffset.Now - timeBetweenUpdates.Value).ToUnixTimeSeconds() : 0;
            if(fileRow?.UpdatedAt > timeWhenDataExpired)
            {
                return (fileRow.Content, fileRow.UpdatedAt);
            }

            // Sends the cached time, or the Unix epoch when nothing is cached, to IfModifiedSince.
            // A NotModified reply or a failed download falls through to the cached row.
            byte[] content = await DownloadCsvAsync(UnixSeconds.ToDateTimeOffset(fileRow?.UpdatedAt ?? 0));
            if(content != null)
            {
                var updatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
                The.Database.PostWatchtower(content, updatedAt);
                return (content, updatedAt);
            }

            return (fileRow?.Content, fileRow?.UpdatedAt ?? 0);
        }

        private void ParseCsv(string csv)
        {
            if(string.IsNullOrWhiteSpace(csv))
                return;

            var sw = Stopwatch.StartNew();
            var newChangePassword = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var newAvoid = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Splitting on CR and LF leaves empty rows for CRLF endings; they fail the column
            // check and are skipped.
            var rows = csv.Split('\r', '\n');
            foreach(var row in rows)
            {
                var items = row.Split(',');
                if(items.Length < 4)
                    continue;

                // Column 0 is the lowercased host and column 1 is ignored. An unparsable flag or
                // timestamp becomes 0, a flag matching neither case drops the row, and a repeated
                // host keeps its last row.
                string host = items[0]?.ToLowerInvariant();
                if(string.IsNullOrWhiteSpace(host))
                    continue;

                int.TryParse(items[2], out int flag);
                long.TryParse(items[3], out long timestamp);

                switch(flag)
                {
                    case (int)WatchtowerFlags.ChangePassword:
                        newChangePassword[host] = timestamp;
                        break;

                    case (int)WatchtowerFlags.Avoid:
                        newAvoid[host] = timestamp;
                        break;
                }
            }

            // Each table is replaced whole rather than edited, so lookups in GetMessage see a
            // table that is already complete.
            Avoid = newAvoid;
            ChangePassword = newChangePassword;
            The.Console.Info($"Loaded {Avoid.Count:n0} avoid and {ChangePassword.Count:n0} change password rules in {sw.Elapsed}");
        }

        private async Task<byte[]> DownloadCsvAsync(DateTimeOffset? ifModifiedSince)
        {
            // Without a network, or without App.Current, no request is made and null is returned,
            // so LoadAsync falls back to the cached row.
            if(App.Current?.IsNetworkAvailable ?? false)
            {
                var sw = Stopwatch.StartNew();
                using(var httpClient = The.HttpClientFactory.Create())
                using(var request = new HttpRequestMessage(HttpMethod.Get, "https://cdn.vendor.example/dist/watchtower/vuln.csv"))
                {
                    request.IfModifiedSince(ifModifiedSince);
                    var swSend = Stopwatch.StartNew();
                    // Adds the request count, send time and byte count to the workspace counters;
                    // exceptions from the request go up to the caller.
                    using(var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        swSend.Stop();
                        App.Current.Workspace.HttpCount.Increment(1);
                        App.Current.Workspace.HttpTime.Increment(swSend.ElapsedMilliseconds);
                        if(response.StatusCode == HttpStatusCode.NotModified)
                        {
                            return null;
                        }

                        if(response.IsSuccessStatusCode && response.Content != null)
                        {
                            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                            App.Current.Workspace.HttpBytes.Increment(bytes?.Length);
                            return bytes;
                        }

                        // Other status codes are logged and give null.
                        The.Console.Error($"HTTP {(int)response.StatusCode} when trying to update vulnerabilities in {sw.Elapsed}.");
                    }
                }
            }

            return null;
        }
    }
}
