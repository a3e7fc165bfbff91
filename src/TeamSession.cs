using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroNix.Duo.Rest;
using UpdateItemsResponse = TalroNix.ElleRix.ObjectModel.UpdateItemsResponse;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The requests of one team account to its account server. Before sign-in only the lookup,
    /// device and SRP requests go out; once WorkspaceAccount has set SessionKey and SessionMacKey,
    /// payloads and answers are encrypted with the session key and every request carries a MAC.
    /// </summary>
    internal sealed class TeamSession
    {
        HttpConnection HttpConnection;
        int RequestId;
        DateTimeOffset RateLimitedUntil = DateTimeOffset.MinValue;
        int RateLimitBannerId;

        public AccountNotificationsListener NotificationsListener { get; }

        /// <summary>
        /// The key agreed through SRP; null before sign-in and after a failed one.
        /// </summary>
        public SymmetricKey SessionKey { get; set; }

        /// <summary>
        /// The key of the request MAC; null sends no MAC.
        /// </summary>
        public byte[] SessionMacKey { get; set; }

        public string SessionId
        {
            get => HttpConnection.SessionId;
            set => HttpConnection.SessionId = value;
        }

        /// <summary>
        /// Raised with a text for the user while a second-factor push or call waits for an answer.
        /// </summary>
        public event Action<string> ReportDuoAuthStatus;

        public TeamSession(string server, WorkspaceAccount account)
        {
            NotificationsListener = new AccountNotificationsListener(account);
            Update(server, account);
        }

        /// <summary>
        /// Starts over on another server: the session of the old one does not carry over.
        /// </summary>
        public void Update(string server, WorkspaceAccount account)
        {
            HttpConnection = new HttpConnection(account);
            HttpConnection.RateLimiting += AlertRateLimit;
            SessionKey = null;
            SessionMacKey = null;
            UpdateServer(server);
        }

        /// <summary>
        /// Keeps the session and points its requests at the server; only scheme, host and port
        /// count. A server that is not an absolute URL leaves no base address, and requests fail.
        /// </summary>
        public void UpdateServer(string server)
        {
            HttpConnection.BaseAddress = Uri.TryCreate(server, UriKind.Absolute, out var uri) ? uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) : null;
        }

        #region SIGN IN
        /// <summary>
        /// The lookup starts a session: its id replaces the current one, whatever the answer.
        /// </summary>
        public async Task<LookupResult> GetAuthAsync(OperationHistory operationHistory, string email, string deviceUuid, string userUuid, SecretKey secretKey)
        {
            var url = $"/api/v1/auth/{Escape(email)}/{Escape(secretKey?.Id)}/{Escape(deviceUuid)}";
            if (!string.IsNullOrEmpty(userUuid))
            {
                url += $"?user={Escape(userUuid)}";
            }
            // A 401 here must not sign in again, as signing in is what sends this request.
            var response = await SendCoreAsync(new HttpRequest(operationHistory, url, "GET") { CanReauthorize = false });
            LookupResult result;
            switch (response.Code)
            {
                case 0:
                    result = new LookupResult(LookupStatus.NetworkError);
                    break;
                // Codes of the account server outside the standard range.
                case 435:
                    result = new LookupResult(LookupStatus.UserSuspended);
                    break;
                case 436:
                    result = new LookupResult(LookupStatus.UserDeleted);
                    break;
                case 445:
                    result = new LookupResult(LookupStatus.DeprecatedApi);
                    break;
                default:
                    result = new LookupResult(response.IsSuccessful ? Json.TryParse(response.Bytes) : null);
                    break;
            }
            operationHistory.Add("lookup", result.Status.ToString());
            SessionId = result.SessionId;
            return result;
        }

        public async Task<bool> PostDeviceAsync(OperationHistory operationHistory, JObject deviceJson)
        {
            var json = await GetJObjectAsync(new HttpRequest(operationHistory, "/api/v1/device", "POST", deviceJson));
            return (json.GetLong("success") ?? 0) != 0;
        }

        /// <summary>
        /// Sends the client's SRP value A and returns the server's value B (hex), or null.
        /// </summary>
        public async Task<string> PostAuthAsync(OperationHistory operationHistory, JObject json)
        {
            var response = await GetJObjectAsync(new HttpRequest(operationHistory, "/api/v1/auth", "POST", json));
            return response.GetString("userB");
        }

        /// <summary>
        /// Both sides prove they hold the same session key: the client sends a hash of its secret
        /// key id and the session id, encrypted with the session key, and the server answers with a
        /// hash over that hash. Null when the answer does not decrypt or its hash is wrong.
        /// </summary>
        public async Task<VerifyResponseRam> PostAuthVerifyAsync(OperationHistory operationHistory, SecretKey secretKey, JObject deviceJson)
        {
            var sessionId = SessionId;
            var sessionKey = SessionKey;
            if (sessionId == null || sessionKey == null)
            {
                operationHistory.Add("verify", "no session");
                return null;
            }
            var sessionIdHash = Cryptography.Sha256(sessionId.ToBytesFromUtf8());
            var clientHashString = Cryptography.Sha256(Cryptography.Sha256(secretKey.Id.ToBytesFromUtf8()), sessionIdHash).ToBase64UrlEncoded();
            var payload = sessionKey.Encrypt(new JObject
            {
                ["sessionID"] = sessionId,
                ["clientVerifyHash"] = clientHashString,
                ["device"] = deviceJson,
            });
            var response = await SendCoreAsync(new HttpRequest(operationHistory, "/api/v1/auth/verify", "POST", payload));
            if (response.Code == 445)
            {
                return new VerifyResponseRam(null) { IsDeprecatedApi = true };
            }
            var json = response.IsSuccessful ? sessionKey.DecryptToJson(new Jwe(response.Bytes)) : null;
            if (json == null)
            {
                operationHistory.Add("verify", $"failed with {response.Code}");
                return null;
            }
            var verifyResponse = new VerifyResponseRam(json);
            // The server hash puts the session id hash first, the client hash the secret key id's.
            var expectedServerHash = Cryptography.Sha256(sessionIdHash, Cryptography.Sha256(clientHashString.ToBytesFromUtf8()));
            if (!ByteArrayExtensions.Compare(verifyResponse.ServerVerifyHash, expectedServerHash))
            {
                operationHistory.Add("server verify hash", "mismatch");
                return null;
            }
            return verifyResponse;
        }

        /// <summary>
        /// Sends either a code the user typed or the HMAC of a stored device secret; returns the
        /// device secret to keep for next time, or null when the server refuses.
        /// </summary>
        public async Task<string> PostAuthVerifyMfaTotpAsync(OperationHistory operationHistory, string totp, string dshmac)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, "/api/v1/auth/mfa", "POST", EncryptPayload(new JObject
            {
                ["sessionID"] = SessionId,
                ["totp"] = totp,
                ["dshmac"] = dshmac,
            })));
            return json.GetString("dsecret");
        }

        /// <summary>
        /// Asks the second-factor service to push to (or call) the device; returns the
        /// transaction id to check, or null.
        /// </summary>
        public async Task<string> PostAuthDuoAsync(OperationHistory operationHistory, DuoDevice device)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, "/api/v1/auth/duo", "POST", EncryptPayload(new JObject
            {
                ["sessionID"] = SessionId,
                ["device"] = device.Device,
                ["factor"] = device.CanPush ? "push" : "phone",
            })));
            return json.GetString("txid");
        }

        /// <summary>
        /// Asks every two seconds until the user allowed or denied on the device, a request
        /// fails, or the token is cancelled; true only when allowed.
        /// </summary>
        public async Task<bool> PostAuthDuoCheckAsync(OperationHistory operationHistory, DuoDevice device, string txId, JObject deviceJson, CancellationToken cancelToken)
        {
            while (!cancelToken.IsCancellationRequested)
            {
                var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, $"/api/v1/auth/duo/{Escape(txId)}", "POST", EncryptPayload(new JObject
                {
                    ["sessionID"] = SessionId,
                    ["device"] = deviceJson,
                })));
                switch (json.GetString("result"))
                {
                    case "allow":
                        ReportDuoAuthStatus?.Invoke(json.GetString("status") ?? "Approved.");
                        return true;
                    case "waiting":
                        ReportDuoAuthStatus?.Invoke(json.GetString("status") ?? $"Waiting for {device.DisplayName}...");
                        break;
                    default:
                        ReportDuoAuthStatus?.Invoke(json.GetString("status") ?? "Denied.");
                        return false;
                }
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), cancelToken);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
            operationHistory.Add("duo", "cancelled");
            return false;
        }
        #endregion

        #region SYNC
        public async Task<AccountOverview> GetAccountOverviewAsync(OperationHistory operationHistory)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, "/api/v1/overview", "GET"));
            return json == null ? null : new AccountOverview(json);
        }

        public async Task<ObjectModel.AccountAttributes> GetAccountAttributesAsync(OperationHistory operationHistory)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, "/api/v1/account/attrs", "GET"));
            return json == null ? null : new ObjectModel.AccountAttributes(json);
        }

        public async Task<ServerKeySets> GetKeySetsAsync(OperationHistory operationHistory)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, "/api/v1/account/keysets", "GET"));
            return json == null ? null : new ServerKeySets(json);
        }

        /// <summary>
        /// The templates changed since the given version, as the JSON text of the answer.
        /// </summary>
        public async Task<string> GetTemplatesAsync(OperationHistory operationHistory, long modifiedSinceTemplateVersion)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, $"/api/v1/templates/{modifiedSinceTemplateVersion}", "GET"));
            return json?.ToString(Formatting.None);
        }

        public async Task<VaultMetadata> GetVaultMetadataAsync(OperationHistory operationHistory, string vaultUuid)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, $"/api/v1/vault/{Escape(vaultUuid)}", "GET"));
            return json == null ? null : new VaultMetadata(json);
        }

        /// <summary>
        /// One page of the items changed after the content version.
        /// </summary>
        public async Task<ServerVaultItems> GetItemsAsync(OperationHistory operationHistory, string vaultUuid, long contentVersion)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, $"/api/v1/vault/{Escape(vaultUuid)}/{contentVersion}/items", "GET"));
            return json == null ? null : new ServerVaultItems(json);
        }

        public async Task<ServerVaultItem> GetSingleItemAsync(OperationHistory operationHistory, string vaultUuid, string itemUuid)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, $"/api/v1/vault/{Escape(vaultUuid)}/item/{Escape(itemUuid)}", "GET"));
            return json?["item"] is JObject itemJson ? new ServerVaultItem(itemJson) : null;
        }

        /// <summary>
        /// Sends the items against the vault's content version; a failed request gives a response
        /// that is not successful and lists no item.
        /// </summary>
        public async Task<UpdateItemsResponse> PatchVaultItemsAsync(OperationHistory operationHistory, string vaultUuid, long contentVersion, IEnumerable<JObject> items)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, $"/api/v2/vault/{Escape(vaultUuid)}/{contentVersion}/items", "PATCH", EncryptPayload(new JArray(items))));
            return new UpdateItemsResponse(json);
        }

        public async Task<bool> EmptyTrashAsync(OperationHistory operationHistory, string vaultUuid, long contentVersion)
        {
            // The server answers this one in plain JSON.
            var json = await GetJObjectAsync(new HttpRequest(operationHistory, $"/api/v1/vault/{Escape(vaultUuid)}/{contentVersion}/trash", "DELETE"));
            return json.GetString("success") == "1";
        }

        public async Task<bool> PostUsageAsync(OperationHistory operationHistory, JArray usage)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, "/api/v1/itemusage", "POST", EncryptPayload(usage)));
            return json.GetString("success") == "1";
        }
        #endregion

        #region FILES
        /// <summary>
        /// Gives the content to onContent, or calls onNotFound when the server no longer has the
        /// file (404, 410) and onFailure on any other failure.
        /// </summary>
        public async Task PullFileAsync(OperationHistory operationHistory, string url, Action onNotFound, Action onFailure, Action<byte[]> onContent)
        {
            var response = await SendCoreAsync(new HttpRequest(operationHistory, url, "GET"));
            if (response.IsSuccessful)
            {
                onContent?.Invoke(response.Bytes);
            }
            else if (response.Code == 404 || response.Code == 410)
            {
                onNotFound?.Invoke();
            }
            else
            {
                onFailure?.Invoke();
            }
        }

        /// <summary>
        /// The file as stored on the server (encrypted with the file's own key), or null.
        /// </summary>
        public async Task<byte[]> GetFileAsync(OperationHistory operationHistory, string url, Action onNotFound)
        {
            byte[] content = null;
            await PullFileAsync(operationHistory, url, onNotFound, null, bytes => content = bytes);
            return content;
        }

        /// <summary>
        /// Returns the server's answer: the new file id and the key that signs references to it.
        /// </summary>
        public async Task<JObject> UploadFileAsync(OperationHistory operationHistory, byte[] encryptedData)
        {
            return await SecureGetObjectAsync(new HttpRequest(operationHistory, "/api/v2/file", "POST", byteContent: encryptedData));
        }

        /// <summary>
        /// The key of a file attached before files had their own signing key.
        /// </summary>
        public async Task<SymmetricKey> GetV1FileKeyAsync(OperationHistory operationHistory, string fileId)
        {
            var json = await SecureGetObjectAsync(new HttpRequest(operationHistory, $"/api/v2/filekey/{Escape(fileId)}", "GET"));
            return SymmetricKey.FromJson(json?["signingKey"] as JObject, requireKid: false);
        }
        #endregion

        #region SENDING
        static string Escape(string text) => WebUtility.UrlEncode(text ?? "");

        JObject EncryptPayload(JToken json)
        {
            return SessionKey?.Encrypt(json.ToString(Formatting.None));
        }

        async Task<JObject> GetJObjectAsync(HttpRequest request)
        {
            var response = await SendCoreAsync(request);
            return response.IsSuccessful ? Json.TryParse(response.Bytes) : null;
        }

        /// <summary>
        /// The answer decrypted with the session key; null without a session key, on failure, or
        /// when the answer does not decrypt.
        /// </summary>
        async Task<JObject> SecureGetObjectAsync(HttpRequest request)
        {
            if (SessionKey == null)
            {
                request.OperationHistory.Add("no session key for", $"{request.Method} {request.Url}");
                return null;
            }
            var response = await SendCoreAsync(request);
            if (!response.IsSuccessful)
            {
                return null;
            }
            // The key is read once the answer is in: after a 401 the connection signs in again,
            // and the retried answer comes under the new session's key.
            var json = SessionKey?.DecryptToJson(new Jwe(response.Bytes));
            if (json == null)
            {
                request.OperationHistory.Add("undecryptable response to", $"{request.Method} {request.Url}");
            }
            return json;
        }

        async Task<HttpResponse> SendCoreAsync(HttpRequest request)
        {
            // While rate-limited no request goes out.
            if (DateTimeOffset.Now <= RateLimitedUntil)
            {
                request.OperationHistory.Add("rate limited until", RateLimitedUntil.ToString("g"));
                return HttpResponse.Null;
            }
            // Each request that goes out takes the next id; the MAC covers it, so the server can
            // refuse a request sent twice.
            var requestId = Interlocked.Increment(ref RequestId);
            var connection = HttpConnection;
            request.GetMac = () => Mac(SessionMacKey, requestId, SessionId, IsAbsolute(request.Url) ? request.Url : connection.BaseAddress + (request.Url.StartsWith("/") ? "" : "/") + request.Url, request.Method);
            return await connection.SendAsync(request);
        }

        static bool IsAbsolute(string url) => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// "v1|{request id}|{MAC}", where the MAC is the first 12 bytes of the HMAC-SHA256 of
        /// "{session id}|{METHOD}|{host}{path}?{query}|v1|{request id}" (the "?" stands there
        /// with or without a query); null without a MAC key.
        /// </summary>
        public static string Mac(byte[] sessionMacKey, int requestId, string sessionId, string url, string method)
        {
            if (sessionMacKey?.Length > 0 && Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                var macInput = $"{sessionId}|{method.ToUpperInvariant()}|{uri.Host.ToLowerInvariant()}{uri.AbsolutePath}{(uri.Query.Length > 0 ? uri.Query : "?")}|v1|{requestId}";
                var macHash = Cryptography.HmacSha256(sessionMacKey, macInput.ToBytesFromUtf8()).GetRange(0, 12);
                return $"v1|{requestId}|{macHash.ToBase64UrlEncoded()}";
            }
            return null;
        }

        void AlertRateLimit(DateTimeOffset rateLimitedUntil)
        {
            RateLimitedUntil = rateLimitedUntil;
            RateLimitBannerId = The.Banners.Post($"Too many requests. You have been temporarily limited.\nPlease try again after {rateLimitedUntil:g}.", BannerStyle.Warning, RateLimitBannerId);
        }
        #endregion

        #region ANSWERS
        public sealed class AccountOverview
        {
            public long AccountVersion { get; }
            public long UserVersion { get; }
            public long KeySetVersion { get; }
            public long TemplateVersion { get; }
            /// <summary>
            /// The billing status ("F" is frozen) and when the account will freeze, if known.
            /// </summary>
            public (string, DateTimeOffset?) Billing { get; }
            /// <summary>
            /// The storage capacity and the storage used, in bytes.
            /// </summary>
            public (long, long) Storage { get; }
            public bool SupportsItemUsage { get; }
            public List<VaultOverview> Vaults { get; }

            public AccountOverview(JObject json)
            {
                AccountVersion = json.GetLong("accountVersion") ?? 0;
                UserVersion = json.GetLong("userVersion") ?? 0;
                KeySetVersion = json.GetLong("keysetVersion") ?? 0;
                TemplateVersion = json.GetLong("templateVersion") ?? 0;
                var freezeAt = json.GetLong("accountWillFreezeAt");
                Billing = (json.GetString("billingStatus"), freezeAt == null ? null : UnixSeconds.ToDateTimeOffset(freezeAt.Value));
                Storage = (json.GetLong("storageCapacity") ?? 0, json.GetLong("storageUsed") ?? 0);
                SupportsItemUsage = json.GetBool("itemUsage") ?? false;
                Vaults = json.GetArray<JObject>("vaults").Select(x => new VaultOverview(x)).ToList();
            }

            public sealed class VaultOverview
            {
                public string Uuid { get; }
                public long AttributesVersion { get; }
                public long AccessVersion { get; }
                public long ContentVersion { get; }

                public VaultOverview(JObject json)
                {
                    Uuid = json.GetString("uuid");
                    AttributesVersion = json.GetLong("attrVersion") ?? 0;
                    AccessVersion = json.GetLong("accessVersion") ?? 0;
                    ContentVersion = json.GetLong("contentVersion") ?? 0;
                }
            }
        }

        public sealed class ServerKeySets
        {
            public long Version { get; }
            public List<KeysetRow> KeySets { get; }

            /// <summary>
            /// The encrypted keys and the public key are kept as JSON text, as the keyset rows
            /// store them.
            /// </summary>
            public ServerKeySets(JObject json)
            {
                Version = json.GetLong("version") ?? 0;
                KeySets = json.GetArray<JObject>("keysets").Select(x => new KeysetRow
                {
                    Uuid = x.GetString("uuid"),
                    EncryptedBy = x.GetString("encryptedBy"),
                    Sn = x.GetLong("sn") ?? 0,
                    EncPriKey = x["encPriKey"]?.ToString(Formatting.None),
                    EncSymKey = x["encSymKey"]?.ToString(Formatting.None),
                    PubKey = x["pubKey"]?.ToString(Formatting.None),
                }).ToList();
            }
        }

        public sealed class VaultMetadata
        {
            public string Uuid { get; }
            public string Type { get; }
            public long AttributesVersion { get; }
            public long AccessVersion { get; }
            public long VaultKeySerialNumber { get; }
            public long MaxLeaseTimeout { get; }
            public long CombinedAcl { get; }
            public Jwe EncryptedAttributes { get; }
            public Jwe EncryptedVaultKey { get; }

            public VaultMetadata(JObject json)
            {
                Uuid = json.GetString("uuid");
                Type = json.GetString("type");
                AttributesVersion = json.GetLong("attrVersion") ?? 0;
                AccessVersion = json.GetLong("accessVersion") ?? 0;
                VaultKeySerialNumber = json.GetLong("keySn") ?? 0;
                MaxLeaseTimeout = json.GetLong("leaseTimeout") ?? 0;
                CombinedAcl = json.GetLong("acl") ?? 0;
                EncryptedAttributes = new Jwe(json["encAttrs"] as JObject);
                EncryptedVaultKey = new Jwe(json["encVaultKey"] as JObject);
            }
        }

        public sealed class ServerVaultItems
        {
            public long ContentVersion { get; }
            public List<string> DeletedItemUuids { get; }
            public List<ServerVaultItem> Items { get; }

            public ServerVaultItems(JObject json)
            {
                ContentVersion = json.GetLong("contentVersion") ?? 0;
                DeletedItemUuids = json.GetArray<JValue>("deletedItems").Select(x => x.ToString()).ToList();
                Items = json.GetArray<JObject>("items").Select(x => new ServerVaultItem(x)).ToList();
            }
        }

        public sealed class ServerVaultItem
        {
            public string Uuid { get; }
            public string TemplateUuid { get; }
            public string ChangerUuid { get; }
            public long ItemVersion { get; }
            public long FavoriteIndex { get; }
            public bool IsTrashed { get; }
            public long CreatedAt { get; }
            public long UpdatedAt { get; }
            public Jwe EncryptedOverview { get; }
            public Jwe EncryptedDetails { get; }

            /// <summary>
            /// The times come as ISO 8601 text, as the client sends them, and are kept as Unix
            /// seconds.
            /// </summary>
            public ServerVaultItem(JObject json)
            {
                Uuid = json.GetString("uuid");
                TemplateUuid = json.GetString("templateUuid");
                ChangerUuid = json.GetString("changerUuid");
                ItemVersion = json.GetLong("itemVersion") ?? 0;
                FavoriteIndex = json.GetLong("faveIndex") ?? 0;
                IsTrashed = json.GetString("trashed") == "Y";
                CreatedAt = ((DateTimeOffset?)json["createdAt"])?.ToUnixTimeSeconds() ?? 0;
                UpdatedAt = ((DateTimeOffset?)json["updatedAt"])?.ToUnixTimeSeconds() ?? 0;
                EncryptedOverview = new Jwe(json["encOverview"] as JObject);
                EncryptedDetails = new Jwe(json["encDetails"] as JObject);
            }
        }

        public sealed class VerifyResponseRam
        {
            public string NotifierUrl { get; }
            public string AccountUuid { get; }
            public string UserUuid { get; }
            public byte[] ServerVerifyHash { get; }
            /// <summary>
            /// Set when the server refuses this client's version (445).
            /// </summary>
            public bool IsDeprecatedApi { get; set; }
            public Mfa DSecretMfa { get; }
            public Mfa TotpMfa { get; }
            public Mfa DuoMfa { get; }

            /// <summary>
            /// A second factor appears only when the server lists it under "mfa".
            /// </summary>
            public VerifyResponseRam(JObject json)
            {
                NotifierUrl = json.GetString("notifier");
                AccountUuid = json.GetString("accountUuid");
                UserUuid = json.GetString("userUuid");
                ServerVerifyHash = json.GetString("serverVerifyHash").ToBytesFromBase64UrlEncoded();
                var mfa = json?["mfa"] as JObject;
                DSecretMfa = mfa?["dsecret"] is JObject dsecret ? new Mfa(dsecret) : null;
                TotpMfa = mfa?["totp"] is JObject totp ? new Mfa(totp) : null;
                DuoMfa = mfa?["duo"] is JObject duo ? new Mfa(duo) : null;
            }
        }

        /// <summary>
        /// One second factor: the device secret, a TOTP code of Digits digits, or a push or call
        /// with the devices of the pre-authentication.
        /// </summary>
        public sealed class Mfa
        {
            public bool IsEnabled { get; }
            public int Digits { get; }
            public DuoPreAuth PreAuth { get; }

            public Mfa(JObject json)
            {
                IsEnabled = json.GetBool("enabled") ?? false;
                Digits = json.GetInt("digits") ?? 6;
                PreAuth = (json["preAuth"] as JObject)?.ToObject<DuoPreAuth>();
            }
        }
        #endregion
    }
}
