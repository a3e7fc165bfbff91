/*
 * Supplies per-domain icon images for the user interface, backed by a cache database folder named
 * "richicons" and by an in-memory map of weak references to the image bytes. RefreshAsync fills
 * the map, first from database rows and then by downloading the domains that are still missing,
 * and calls the screen refresh callback after each stage that added something. GetImage only reads
 * the map and never triggers loading. Reset empties the map and the image sources.
 */
using TalroNix.OnePassword.Core.CacheDatabase;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.UI.Views;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using static TalroNix.OnePassword.Framework.ByteArrayExtensions;

namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class RichIcons
    {
        private const string CacheFlySecret = "<cachefly-secret>";

        private readonly ImageSourceManager ImageSourceManager = new ImageSourceManager();
        private readonly ConcurrentDictionary<string, WeakReference<byte[]>> ImageByDomain = new ConcurrentDictionary<string, WeakReference<byte[]>>();

        // work around a memory leak: https://github.com/dotnet/runtime/issues/45148
        private ConcurrentBag<byte[]> KeepInMemory = new ConcurrentBag<byte[]>();

        /// <summary>
        /// Returns null when the feature is off, when the domain has not been loaded yet, or when
        /// its bytes have been collected.
        /// </summary>
        public ImageSource GetImage(string url)
        {
            if (!The.Options.UseRichIcons) return null;
            if (string.IsNullOrEmpty(url)) return null;

            url = url.ToLowerInvariant();
            if (ImageByDomain.TryGetValue(url, out var reference) && reference.TryGetTarget(out var bytes))
            {
                return ImageSourceManager[bytes];
            }

            return null;
        }

        public async Task RefreshAsync(IEnumerable<string> domains, Action refreshScreen)
        {
            // only when wanted
            if (!The.Options.UseRichIcons) return;

            // find any not already known in maps
            var domainsToLoad = (from d in domains
                                 where d?.Length > 0
                                 where !ImageByDomain.ContainsKey(d)
                                 select d).Distinct().ToList();
            if (domainsToLoad.Count == 0) return;

            // create/load folder
            using var cacheContext = new CacheContext();
            // The shared folder row uses account 0 and vault 0; it is created and saved on first
            // use so its Id is available for the file rows below.
            var folder = (from row in cacheContext.Folders
                          where row.AccountId == 0 && row.VaultId == 0 && row.FolderUuid == "richicons"
                          select row).FirstOrDefault();
            if (folder is null)
            {
                folder = new FolderRow { AccountId = 0, VaultId = 0, FolderUuid = "richicons" };
                cacheContext.Folders.Add(folder);
                cacheContext.SaveChanges();
            }

            // process what we already have
            var updated = 0;
            // The loop runs backwards so that RemoveAt does not shift the indexes still to be
            // visited; what remains in the list afterwards is only the domains with no database
            // row.
            for (var i = domainsToLoad.Count - 1; i >= 0; i--)
            {
                // load from db and add to maps
                var domain = domainsToLoad[i];
                var fileRow = (from row in cacheContext.Files where row.FolderId == folder.Id && row.RelativePath == domain select row).FirstOrDefault();
                if (fileRow != null)
                {
                    KeepInMemory.Add(fileRow.Bytes); // work around a memory leak: https://github.com/dotnet/runtime/issues/45148
                    ImageByDomain[domain] = new WeakReference<byte[]>(fileRow.Bytes);
                    domainsToLoad.RemoveAt(i);
                    updated++;
                }
            }

            // The screen is refreshed once for all database hits, before any slower downloads
            // start.
            if (updated > 0)
            {
                refreshScreen();
                updated = 0;
            }

            // process what we don't
            byte[] bytes;
            for (var i = domainsToLoad.Count - 1; i >= 0; i--)
            {
                // not found in db: load from web
                var domain = domainsToLoad[i];
                bytes = await DownloadFromWebAsync(domain);
                // Empty or failed downloads are skipped without a database row, so nothing is
                // cached for that domain.
                if ((bytes?.Length ?? 0) == 0) continue;

                // save to db
                var fileRow = new FileRow { FolderId = folder.Id, RelativePath = domain, Bytes = bytes };
                cacheContext.Files.Add(fileRow);
                // Each icon is saved as soon as it arrives, so icons downloaded before a later
                // failure are kept.
                cacheContext.SaveChanges();

                // add to maps
                KeepInMemory.Add(fileRow.Bytes); // work around a memory leak: https://github.com/dotnet/runtime/issues/45148
                ImageByDomain[domain] = new WeakReference<byte[]>(fileRow.Bytes);
                updated++;
            }

            if (updated > 0)
            {
                refreshScreen();
                updated = 0;
            }
        }

        public void Reset()
        {
            ImageSourceManager.Reset();
            ImageByDomain.Clear();
            KeepInMemory = new ConcurrentBag<byte[]>(); // work around a memory leak: https://github.com/dotnet/runtime/issues/45148
        }

        //
        // Support functions
        //

        private Uri CreateDownloadUri(string iconName)
        {
            // The icon name is the domain itself, requested as a 64-pixel PNG.
            var path = $"/richicons/images/login/64/{iconName}.png";

            const double nextDay = 60d;
            // The expiry is Unix seconds, set 60 seconds after now.
            var expire = (long)Math.Round((DateTime.UtcNow.AddSeconds(nextDay) - new DateTime(1970, 1, 1)).TotalSeconds);
            var expiretime = $"expiretime={expire}";
            // The signature is the hex HMAC-SHA256 of the expiry segment followed by the path,
            // keyed with the constant above; the server can then check both values in the link.
            var signature = Cryptography.HmacSha256(CacheFlySecret.ToBytesFromUtf8(), (expiretime + path).ToBytesFromUtf8()).ToHex();

            var url = $"https://cache.talronix.com/Protected/{expiretime}/{signature}/{path}";
            return Uri.TryCreate(url, UriKind.Absolute, out var result) ? result : null;
        }

        /// <summary>
        /// Returns null for a 404, for an address that cannot be built, or when a logged timeout or
        /// request error occurs.
        /// </summary>
        private async Task<byte[]> DownloadFromWebAsync(string domain)
        {
            var uri = CreateDownloadUri(domain);
            if (uri != null)
            {
                using var httpClient = The.HttpClientFactory.Create();
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            if (response.Content != null)
                            {
                                return await response.Content.ReadAsByteArrayAsync();
                            }
                        }
                        else
                        {
                            if (response.StatusCode == HttpStatusCode.NotFound)
                            {
                                return null;
                            }
                        }
                    }

                    // This is reached after a success with no content or after an error status
                    // other than 404; it requests the icon a second time, and a failure there
                    // lands in the handlers below.
                    return await httpClient.GetByteArrayAsync(uri);
                }
                catch (TaskCanceledException ex)
                {
                    The.Logger.LogError(ex, "Timeout on HTTP GET for rich icon.");
                }
                catch (Exception useless) when (useless is HttpRequestException || useless is ObjectDisposedException || useless is InvalidOperationException || useless is OperationCanceledException)
                {
                    The.Logger.LogCritical(useless, "HTTP GET for rich icon with error 0x{hresult:x}", useless.HResult);
                }
            }

            return null;
        }
    }
}
