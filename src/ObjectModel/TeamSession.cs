/*
 * Wraps the team server's HTTP API: each public method builds an HttpRequest for one endpoint and
 * turns the reply into a model object, a JSON value or a flag. Every request goes through
 * SendCoreAsync, which refuses to send while a rate-limit deadline is in force, numbers the
 * request and attaches a MAC producer before handing it to HttpConnection. The "secure" helpers
 * also decrypt the JWE response body with SessionKey. SessionId, SessionKey, SessionMacKey, the
 * request counter and the rate-limit deadline are shared by all calls, and GetAuthAsync must set
 * SessionId before PostAuthVerifyAsync hashes it.
 */
namespace TalroNix.OnePassword.ObjectModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using TalroNix.OnePassword.Core.CacheDatabase;
    using TalroNix.OnePassword.Framework;
    using TalroNix.OnePassword.Jsons;
    using TalroNix.OnePassword.Rams;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json.Linq;
    public sealed class TeamSession
    {
        private readonly ILogger Logger;
        /// <summary>
        /// Carries the base address, the session id and the reauthorize callback used for every
        /// request.
        /// </summary>
        private HttpConnection HttpConnection;
        private readonly Func<Task<bool>> AuthorizeAsync;
        /// <summary>
        /// Kept so a later rate-limit alert updates the banner already shown instead of adding a
        /// second one.
        /// </summary>
        private Banner RateLimitingBanner;
        /// <summary>
        /// HMAC key for request signing; while null or empty, Mac returns null and requests carry
        /// no MAC.
        /// </summary>
        public byte[] SessionMacKey;
        /// <summary>
        /// Incremented once for each request that passes the rate-limit check and goes into that
        /// request's MAC input.
        /// </summary>
        private int RequestId;

        /// <summary>
        /// Stored on the connection itself, so GetAuthAsync's assignment is what later requests
        /// send.
        /// </summary>
        public string SessionId
        {
            get => HttpConnection.SessionId;
            set => HttpConnection.SessionId = value;
        }

        /// <summary>
        /// Starts as a pass-through implementation, so the null check in SecureSendCoreAsync only
        /// fires if a caller assigns null.
        /// </summary>
        public IEncryptAndDecrypt SessionKey {get;set;} = new NoEncryptionAndDecryption();

        /// <summary>
        /// Starts one minute in the past so the first request is not blocked.
        /// </summary>
        public DateTimeOffset RateLimitedUntil {get;set;} = DateTimeOffset.Now.AddMinutes(-1);

        public TeamSession(ILogger logger, Uri uri, Func<Task<bool>> authorizeAsync)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            AuthorizeAsync = authorizeAsync ?? throw new ArgumentNullException(nameof(authorizeAsync));
            // The connection raises RateLimiting with a deadline, and AlertRateLimit stores it for
            // IsRateLimited.
            HttpConnection = new HttpConnection { Reauthorize = AuthorizeAsync };
            HttpConnection.RateLimiting += AlertRateLimit;
            UpdateUri(uri);

        }

        public void UpdateUri(Uri uri)
        {
            // Keeps only scheme, host and port; any path or query in the given URI is dropped.
            HttpConnection.BaseAddress = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
        }

        public async Task<AccountAttributes> GetAccountAttrsAsync()
        {
            var json = await SecureGetObjectAsync(new HttpRequest("/api/v1/account/attrs", "GET", getBytes: true));
            return (json == null) ? null : new AccountAttributes(json);
        }

        public async Task<ServerKeySets> GetAccountKeysetsAsync()
        {
            var json = await SecureGetObjectAsync(new HttpRequest("/api/v1/account/keysets", "GET", getBytes: true));
            return (json == null) ? null : new ServerKeySets(json);
        }

        public async Task<LookupResult> GetAuthAsync(string email, string deviceUuid, string domain)
        {
            // Each path segment is URL-encoded separately so characters such as @ in the email
            // stay inside one segment.
            var request = new HttpRequest($"/api/v1/auth/{WebUtility.UrlEncode(email)}/{WebUtility.UrlEncode(deviceUuid)}/{WebUtility.UrlEncode(domain)}", "GET");
            var response = await SendCoreAsync(request);
            // The body is parsed only on success, but the status code is still inspected below for
            // failure reasons.
            var result = new LookupResult((response.IsSuccessful) ? response.Bytes.ToJObject() : null);
            // Status codes 435, 436 and 445 set a flag on the result; any other code sets none.
            switch(response.Code)
            {
                case 435:
                    result.IsUserSuspended = true;
                    break;

                case 436:
                    result.IsUserDeleted = true;
                    break;

                case 445:
                    result.IsDeprecatedApi = true;
                    break;
            }
            // Replaces the session id with whatever the lookup result holds, so later MACs and
            // verify hashes use it.
            SessionId = result.SessionId;
            return result;
        }

        public async Task<ServerOverview> GetOverviewAsync()
        {
            var json = await SecureGetObjectAsync(new HttpRequest("/api/v1/overview", "GET", getBytes: true));
            return (json == null) ? null : new ServerOverview(json);
        }

        public async Task<string> GetTemplatesAsync(long modifiedSinceTemplateVersion)
        {
            var json = await SecureGetObjectAsync(new HttpRequest($"/api/v1/templates/{modifiedSinceTemplateVersion}", "GET", getBytes: true));
            // Returned as compact JSON text, or null when the secure call failed.
            return json?.ToString(Newtonsoft.Json.Formatting.None);
        }

        public async Task<JObject> UploadFileAsync(byte[] encryptedData)
        {
            var request = new HttpRequest("/api/v2/file", "POST", bytes: encryptedData, getBytes: true);
            return await SecureGetObjectAsync(request);
        }

        public async Task<List<VaultMetadata>> GetVaultAsync(string vaultUuid)
        {
            var array = await SecureGetArrayAsync(new HttpRequest($"/api/v1/vault/{vaultUuid}", "GET", getBytes: true));
            // Non-object array elements are skipped, and a failed call gives an empty list rather
            // than null.
            return array?.OfType<JObject>().Select(item => new VaultMetadata(item)).ToList() ?? new List<VaultMetadata>();
        }

        public async Task<ServerVaultItem> GetSingleItemAsync(string vaultUuid, string itemUuid)
        {
            var json = await SecureGetObjectAsync(new HttpRequest($"api/v1/vault/{vaultUuid}/item/{itemUuid}", "GET", getBytes: true));
            // Only the "item" object is used; a missing or non-object value gives null.
            var itemJson = (json?["item"]) as JObject;
            return (itemJson == null) ? null : new ServerVaultItem(itemJson);
        }

        public async Task<ServerVaultItems> GetVaultItemsAsync(string vaultUuid, long contentVersion)
        {
            var json = await SecureGetObjectAsync(new HttpRequest($"api/v1/vault/{vaultUuid}/{contentVersion}/items", "GET", getBytes: true));
            return (json == null) ? null : new ServerVaultItems(json);
        }

        public async Task<bool> EmptyTrashAsync(string vaultUuid, long contentVersion)
        {
            // Sent without the secure helper, so the response is read as plain JSON.
            var request = new HttpRequest($"/api/v1/vault/{vaultUuid}/{contentVersion}/trash", "DELETE", getBytes: true);
            var json = await GetJObjectAsync(request);
            // Succeeds only when "success" reads as the string "1".
            return json.GetString("success") == "1";
        }

        public async Task<UpdateItemsResponse> PatchVaultItemsAsync(string vaultUuid, long contentVersion, IEnumerable<JObject> items)
        {
            // All items are gathered into one array and encrypted as a single payload.
            var array = new JArray();
            foreach (var item in items)
            {
                array.Add(item);
            }

            var json = await SecureGetObjectAsync(new HttpRequest($"/api/v2/vault/{WebUtility.UrlEncode(vaultUuid)}/{contentVersion}/items", "PATCH", EncryptPayload(array), getBytes: true));
            return new UpdateItemsResponse(json);
        }

        public async Task<string> PostAuthAsync(JObject json)
        {
            // Sent unencrypted; the result is the "userB" field of the reply.
            var request = new HttpRequest("/api/v1/auth", "POST", json, getBytes: true);
            var response = await GetJObjectAsync(request);
            return response.GetString("userB");
        }

        public async Task<VerifyResponseRam> PostAuthVerifyAsync(SecretKey secretKey)
        {
            // The client hash is SHA-256 over SHA-256(secret key id) followed by SHA-256(session
            // id), then base64url-encoded.
            var sessionIdHash = Cryptography.Sha256(SessionId.ToBytesFromUtf8());
            var clientHashString = Base64Extensions.ToBase64UrlEncoded(Cryptography.Sha256(Cryptography.Sha256(secretKey.Id.ToBytesFromUtf8()).Append(sessionIdHash)));
            // The request body is encrypted with SessionKey, and the JWE reply is decrypted with
            // the same key.
            var encryptedJson = this.SessionKey.Encrypt(new JObject {["sessionID"] = SessionId, ["clientVerifyHash"] = clientHashString, ["client"] = "1Password for Windows/401"});
            var request = new HttpRequest("/api/v1/auth/verify", "POST", encryptedJson, getBytes: true);
            var json = await GetJObjectAsync(request);
            var jwe = new Jwe(json);
            var responseJson = SessionKey.DecryptToJson(jwe);
            var response = VerifyResponseJson.Load(new VerifyResponseRam(), responseJson);

            // The server must return SHA-256 over SHA-256(session id) followed by SHA-256 of the
            // client hash text; a mismatch is logged and gives null.
            var expectedServerHash = Cryptography.Sha256(sessionIdHash.Append(Cryptography.Sha256(clientHashString.ToBytesFromUtf8())));
            if (!ByteArrayExtensions.Compare(response.ServerVerifyHash, expectedServerHash))
            {
                Logger.LogError("Server hash verification failed.");
                return null;
            }
            return response;
        }

        public async Task<bool> PostDeviceAsync(JObject json)
        {
            var request = new HttpRequest("/api/v1/device", "POST", json, getBytes: true);
            var response = await GetJObjectAsync(request);
            // A null response or a missing or zero "success" gives false.
            return ((int?)response?["success"] ?? 0) != 0;
        }

        /// <summary>
        /// Refreshes one cached file with a conditional GET, sending the row's stored UpdatedAt as
        /// If-Modified-Since. A 304 returns the cached row untouched; 404 or 410 deletes the row
        /// and returns null; any other failure returns the cached row unchanged; success inserts or
        /// updates the row with the new bytes and the current Unix time in seconds.
        /// </summary>
        public async Task<FileRow> SyncFileAsync(long cacheFolderRowId, string relativePath, string url)
        {
            using (var cacheDb = new CacheContext())
            {
                var fileRow = cacheDb.Files.FirstOrDefault(x => x.FolderId == cacheFolderRowId && x.RelativePath == relativePath);
                var request = new HttpRequest(url, "GET", getBytes: true, ifModifiedSince: fileRow?.UpdatedAt);
                var response = await SendCoreAsync(request);
                switch (response.Code)
                {
                    case 304:
                        return fileRow;
                    case 404:
                    case 410:
                        if (fileRow != null)
                        {
                            cacheDb.Files.Remove(fileRow);
                        }
                        fileRow = null;
                        break;
                    default:
                        if (!response.IsSuccessful)
                        {
                            return fileRow;
                        }
                        // The row is looked up again here, and a new one is created when none
                        // exists.
                        fileRow = cacheDb.Files.FirstOrDefault(x => x.FolderId == cacheFolderRowId && x.RelativePath == relativePath);
                        if (fileRow == null)
                        {
                            fileRow = new FileRow { FolderId = cacheFolderRowId, RelativePath = relativePath };
                            cacheDb.Files.Add(fileRow);
                        }
                        fileRow.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
                        fileRow.Bytes = response.Bytes;
                        break;
                }
                // A failed save gives null even when a row was fetched or updated.
                try
                {
                    cacheDb.SaveChanges();
                }
                catch (DbUpdateException ex)
                {
                    Logger.LogWarning(ex, "Minor database error when syncing file.");
                    return null;
                }
                return fileRow;
            }
        }

        public async Task<SymmetricKey> GetV1FileKeyAsync(string fileId)
        {
            var json = await SecureGetObjectAsync(new HttpRequest($"/api/v2/filekey/{fileId}", "GET", getBytes: true));
            // The key is built from the "signingKey" object with forUnlocking set.
            return (json == null) ? null : SymmetricKey.FromJson(json["signingKey"] as JObject, forUnlocking: true);
        }

        private async Task<JObject> SecureGetObjectAsync(HttpRequest request)
        {
            var response = await SecureSendCoreAsync(request);
            return response?.Bytes.ToJObject();
        }

        private async Task<JArray> SecureGetArrayAsync(HttpRequest request)
        {
            var response = await SecureSendCoreAsync(request);
            return response?.Bytes.ToJArray();
        }

        /// <summary>
        /// A response counts as successful only if the HTTP call succeeded and decryption produced
        /// bytes; on failure the status code is kept and Bytes is null.
        /// </summary>
        private async Task<HttpResponse> SecureSendCoreAsync(HttpRequest request)
        {
            var sessionKey = SessionKey;
            if (sessionKey == null)
            {
                Logger.LogError("No session key available to HTTP {method} {url}.", request.Method, request.Url);
                return null;
            }
            var response = await SendCoreAsync(request);
            var decryptedBytes = response.IsSuccessful ? sessionKey.DecryptToBytes(new Jwe(response.Bytes.ToJObject())) : null;
            return new HttpResponse(response.IsSuccessful && decryptedBytes != null, response.Code, decryptedBytes);
        }

        private JObject EncryptPayload(JToken json)
        {
            // Serialized compactly before encryption, so the encrypted text has no formatting
            // whitespace.
            var ret = SessionKey.Encrypt(json.ToString(Newtonsoft.Json.Formatting.None));
            return ret;
        }

        private async Task<JObject> GetJObjectAsync(HttpRequest request)
        {
            var response = await SendCoreAsync(request);
            // Returns null on any unsuccessful response, including one refused by the rate limit.
            return response.IsSuccessful ? response.Bytes.ToJObject() : null;
        }

        private async Task<HttpResponse> SendCoreAsync(HttpRequest request)
        {
            // Checked before the counter is incremented, so refused requests use up no request id.
            if (IsRateLimited(request.Method, request.Url))
            {
                return HttpResponse.Null;
            }

            RequestId += 1;
            // Copied into a local so the deferred MAC uses this request's id even if later
            // requests increment the counter first.
            var requestId = RequestId;
            // GetMac is a delegate for the connection to call later; SessionMacKey and SessionId
            // are read when it runs, not when the request is built.
            request.GetMac = () => Mac(SessionMacKey, requestId.ToString(), SessionId, Combine(HttpConnection.BaseAddress, "/", request.Url), request.Method) ;

            return await HttpConnection.SendAsync(request);
        }

        /// <summary>
        /// Inserts the separator only when neither side already has it, e.g. "host" + "api/v1/x"
        /// gives "host/api/v1/x" and "/a" + "?q=1" gives "/a?q=1".
        /// </summary>
        private static string Combine(string left, string separator, string right)
        {
            return left + ((left?.EndsWith(separator) != true && right?.StartsWith(separator) != true) ? separator : "") + right;
        }
        /// <summary>
        /// Produces "v1|id|tag", where the tag is HMAC-SHA-256 over
        /// "sessionId|METHOD|host+path+query|v1|id", cut to its first 12 bytes (16 base64url
        /// characters). It returns null when there is no key or the URL is not absolute.
        /// </summary>
        private static string Mac(byte[] sessionMacKey, string requestId, string sessionId, string url, string method)
        {
            if ((sessionMacKey?.Length > 0) && Uri.TryCreate(url, UriKind.Absolute, out var uri) )
            {
                // The host is lowercased and the method uppercased so the signed text does not
                // depend on case; with an empty query, Combine appends a bare "?".
                var hostAndPathAndQuery = uri.Host.ToLowerInvariant() + Combine(uri.AbsolutePath, "?", uri.Query);
                var macInput = $"{sessionId}|{method.ToUpperInvariant()}|{hostAndPathAndQuery}|v1|{requestId}";
                var macHash = Cryptography.HmacSha256(sessionMacKey, macInput.ToBytesFromUtf8());
                var computedMacHash = new byte[12];
                Buffer.BlockCopy(macHash, 0, computedMacHash, 0, computedMacHash.Length);
                return $"v1|{requestId}|{computedMacHash.ToBase64UrlEncoded()}";
            }
            return null;
        }

        private bool IsRateLimited(string method, string url)
        {
            // Inclusive, so a request made exactly at the deadline is still refused.
            if (DateTimeOffset.Now <= RateLimitedUntil)
            {
                Logger.LogWarning("Rate limiting until {rateLimitedUntil} prevents from sending a request {method} {url}.", RateLimitedUntil, method, url);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the deadline that blocks further requests, then shows a warning banner on the UI
        /// thread. The banner is reused if it is still in the manager's list; otherwise a new one
        /// is created and added.
        /// </summary>
        private void AlertRateLimit(DateTimeOffset rateLimitedUntil)
        {
            RateLimitedUntil = rateLimitedUntil;
            // The "g" format prints the deadline as a short date and time.
            var bannerContent = $"Too many requests. You have been temporarily limited.\nPlease try again after {RateLimitedUntil:g}.";

            The.AppHost.RunOnUIThread(() =>
            {
                if (RateLimitingBanner != null && The.BannerManager.Banners.Contains(RateLimitingBanner))
                {
                    RateLimitingBanner.Content = bannerContent;
                }
                else
                {
                    RateLimitingBanner = new Banner { Content = bannerContent, Style = BannerStyle.Warning };
                    The.BannerManager.Banners.Add(RateLimitingBanner);
                }
            });
        }
    }
}
