/*
 * Decides which proxy, if any, outgoing HTTP uses, and with which credentials. ConfigureProxyAsync
 * tries the saved encrypted config first. If that fails, it falls back to the system proxy for a
 * fixed probe URL, filling in credentials from the credential store or from the ProxyCredentials
 * dialog when the proxy answers 407. Every decision rests on synchronous probe requests run on the
 * thread pool. The result is pushed into The.HttpClientFactory and The.UserSecrets. Network and
 * saved-credential changes re-run the configuration and then restart every account's notifier.
 * Event subscriptions are dropped for the duration of a run and restored afterwards.
 */
using System;
using System.Net;
using System.Net.Cache;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    internal sealed class ProxyManager
    {
        // We'll use http as there is no data but the url to check
        private string TestUriAddress = "http://service.example";
        /// <summary>
        /// Guard against overlapping runs: a call made while one is already in progress returns at
        /// once without doing anything.
        /// </summary>
        private bool IsConfiguring;
        private int BannerId;

        public async Task ConfigureProxyAsync()
        {
            if (IsConfiguring)
            {
                return;
            }

            try
            {
                IsConfiguring = true;
                // Unsubscribing first means network changes, or a credentials-changed event if the
                // save in SetProxy raises one, cannot start another reload mid-run. The finally
                // block restores the subscriptions.
                UnregisterEvents();

                var proxyConfig = ProxyConfig.CreateFromEncryptedBytes(The.UserSecrets.EncryptedProxyCredentials);
                bool useProxyConfig = true;
                bool proxyVerifiedAndConnecting = false;
                bool credentialsEntered = false;
                bool authenticationRequired = await IsAuthenticationRequiredAsync();

                // Saved credentials are carried into a detected config only when the proxy
                // currently demands authentication; otherwise they become null.
                string savedProxyUsername = authenticationRequired ? proxyConfig?.UserName : null;
                string savedProxyPassword = authenticationRequired ? proxyConfig?.Password : null;

                // When there is no saved config, the || short-circuits and
                // proxyVerifiedAndConnecting stays false. Otherwise it records whether the saved
                // config reaches the probe URL, and a true result skips all later checks.
                if (proxyConfig == null ||
                    (proxyVerifiedAndConnecting = await IsConnecting(proxyConfig)) == false)
                {
                    useProxyConfig = false;

                    // -- skip checking ANY configuration or any proxy scenario if there's no proxy url
                    using (var httpClientHandler = new HttpClientHandler())
                    {
                        if (httpClientHandler.UseProxy)
                        {
                            // Asks the system default proxy which proxy it would use for the probe
                            // URL.
                            var request = (HttpWebRequest)HttpWebRequest.Create(TestUriAddress);
                            IWebProxy proxy = request.Proxy;
                            if (proxy != null)
                            {
                                var proxyUri = proxy.GetProxy(request.RequestUri);

                                // GetProxy returns the destination itself when no proxy applies,
                                // so only a different URI means a real proxy is configured.
                                if (request.RequestUri != proxyUri)
                                {
                                    // -- only on this case we provide the proxy uri as valid
                                    useProxyConfig = true;
                                    proxyConfig = new ProxyConfig { Address = proxyUri.ToString(), UserName = savedProxyUsername, Password = savedProxyPassword };

                                    if (authenticationRequired)
                                    {
                                        // -- check if the network has saved credentials
                                        TrySetFromCredentialManager(proxyUri, proxyConfig);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (!authenticationRequired)
                    {
                        // -- clear out 1Password Proxy Credentials if proxy unauthenticated
                        proxyConfig.UserName = null;
                        proxyConfig.Password = null;
                    }
                }

                if (useProxyConfig && proxyConfig != null)
                {
                    // When the factory already holds this config, validation and prompting are
                    // skipped.
                    if (The.HttpClientFactory.ProxyConfig != proxyConfig)
                    {
                        bool IsValidProxyUri = Uri.IsWellFormedUriString(proxyConfig.Address, UriKind.Absolute);

                        if (!IsValidProxyUri)
                        {
                            // -- ignore improperly formatted proxy configurations.
                            useProxyConfig = false;
                        }
                        else if (proxyConfig.UserName != null || proxyConfig.Password != null)
                        {
                            // -- check credentials are valid and if not would have been changed / resaved. 
                            // -- this prevents us asking too often.
                            if (!proxyVerifiedAndConnecting && !await AreCredentialsValidAsync(proxyConfig.UserName, proxyConfig.Password, proxyConfig.Address))
                            {
                                The.Console.Warning($"proxy credentials missing or incorrect");
                                useProxyConfig = credentialsEntered = await AskAndSetProxyCredentials(proxyConfig);
                            }
                        }
                        else if (!proxyVerifiedAndConnecting && authenticationRequired)
                        {
                            useProxyConfig = credentialsEntered = await AskAndSetProxyCredentials(proxyConfig);
                        }
                    }
                }

                // Final probe with the chosen config, or with a direct connection when no proxy is
                // used. A failure falls back to no proxy. The probe is skipped when the saved
                // config already connected.
                if (!proxyVerifiedAndConnecting && !await IsConnecting(useProxyConfig ? proxyConfig : null))
                {
                    The.Console.Warning($"could not connect to proxy");
                    useProxyConfig = false;
                }

                SetProxy(useProxyConfig ? proxyConfig : null, credentialsEntered);
            }
            finally
            {
                RegisterEvents();
                IsConfiguring = false;
            }
        }

        public async Task<bool> IsAuthenticationRequiredAsync() { return await IsAuthenticationRequiredAsync(GetServerProxyUri()); }
        /// <summary>
        /// Returns true only when the proxy answers the probe with 407. A success, any other error,
        /// or an exception that is not a WebException all give false. The blocking GetResponse runs
        /// on the thread pool.
        /// </summary>
        public async Task<bool> IsAuthenticationRequiredAsync(Uri proxyUri)
        {
            return await Task.Run(() =>
            {
                try
                {
                    HttpWebRequest request = CreateHttpWebRequest(proxyUri);

                    using (request.GetResponse())
                    {

                    }
                }
                catch (WebException ex)
                {
                    if (ex.Response is HttpWebResponse response)
                    {
                        if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            return true;
                        }
                    }
                }

                return false;
            });

        }

        /// <summary>
        /// An empty address falls back to the system proxy. A malformed one returns false without
        /// sending a request. Any exception from the probe, not only a rejection, counts as invalid
        /// credentials.
        /// </summary>
        public async Task<bool> AreCredentialsValidAsync(string username, string password, string address = null)
        {
            Uri proxyUri;
            if (string.IsNullOrEmpty(address))
            {
                proxyUri = GetServerProxyUri();
            }
            else
            {
                if (!Uri.TryCreate(address, UriKind.Absolute, out proxyUri))
                {
                    return false;
                }
            }

            return await Task.Run(() =>
            {
                try
                {
                    HttpWebRequest request = CreateHttpWebRequest(proxyUri, username, password);

                    using (var _ = request.GetResponse())
                    {
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Until the secrets are loaded (unless the database is fresh), only LoadCompleted is
        /// subscribed. Its handler runs ConfigureProxyAsync, whose finally calls this method again,
        /// and that call then subscribes to credential changes.
        /// </summary>
        public void RegisterEvents()
        {
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;

            if (The.UserSecrets.IsLoaded || App.IsFreshDB)
            {
                The.UserSecrets.EncryptedProxyCredentialsChanged += UserSecrets_EncryptedProxyCredentialsChanged;
            }
            else
            {
                The.UserSecrets.LoadCompleted += UserSecrets_LoadCompleted;
            }
        }

        /// <summary>
        /// Removes every handler, including ones that were not added, so a later RegisterEvents
        /// never leaves a handler subscribed twice.
        /// </summary>
        public void UnregisterEvents()
        {
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
            The.UserSecrets.EncryptedProxyCredentialsChanged -= UserSecrets_EncryptedProxyCredentialsChanged;
            The.UserSecrets.LoadCompleted -= UserSecrets_LoadCompleted;
        }

        /// <summary>
        /// Probes with the proxy and credentials the factory currently holds.
        /// </summary>
        public async Task<bool> IsConnecting() { return await IsConnecting(The.HttpClientFactory.Proxy, The.HttpClientFactory.ProxyCredentials); }

        /// <summary>
        /// A null config probes a direct connection. An unparsable address returns false without a
        /// request. Credentials are attached only when a username or password is set.
        /// </summary>
        private async Task<bool> IsConnecting(ProxyConfig proxyConfig)
        {
            if (proxyConfig != null)
            {
                if (Uri.TryCreate(proxyConfig.Address, UriKind.Absolute, out Uri uri))
                {
                    var proxy = new WebProxy(uri);
                    ICredentials credentials = null;
                    if (proxyConfig.UserName != null || proxyConfig.Password != null)
                    {
                        credentials = new NetworkCredential(proxyConfig.UserName, proxyConfig.Password);
                    }

                    return await IsConnecting(proxy, credentials);
                }

                return false;
            }
            else
            {
                return await IsConnecting(null, null);
            }
        }

        private async Task<bool> IsConnecting(IWebProxy proxy, ICredentials credentials)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // The proxy that CreateHttpWebRequest assigns is replaced on the next line. A
                    // null proxy there means the request goes out directly.
                    HttpWebRequest request = CreateHttpWebRequest(new Uri(TestUriAddress));

                    request.Proxy = proxy;

                    if (request.Proxy != null)
                    {
                        request.Proxy.Credentials = credentials;
                    }

                    // Success means any non-error response. Every failure, including timeouts and
                    // DNS errors, is logged and returns false.
                    using (var _ = request.GetResponse())
                    {
                        The.Console.Info($"connection ok");
                        return true;
                    }
                }
                catch
                {
                    The.Console.Warning($"proxy reconfiguration required");
                    return false;
                }
            });
        }

        /// <summary>
        /// Fills proxyConfig in place with the entered values and returns true. A cancelled dialog
        /// leaves it untouched and returns false.
        /// </summary>
        private async Task<bool> AskAndSetProxyCredentials(ProxyConfig proxyConfig)
        {
            var credential = await The.Screen.AskProxyCredentialsAsync(GetServerProxyUri());
            if (credential != null)
            {
                proxyConfig.UserName = credential.UserName;
                proxyConfig.Password = credential.Password;
                return true;
            }
            else
            {
                return false;
            }
        }

        private void TrySetFromCredentialManager(Uri proxyUri, ProxyConfig proxyConfig)
        {
            // Looks up a stored credential by the proxy host. When none is found, the config keeps
            // whatever it had.
            Credential credential = CredentialManager.ReadCredential(proxyUri.Host);
            if (credential != null)
            {
                proxyConfig.UserName = credential.UserName;
                proxyConfig.Password = credential.Password;
            }
        }

        private void SetProxy(ProxyConfig proxyConfig, bool credentialsEntered)
        {
            // Saves when nothing is stored yet, or when the user entered new credentials for the
            // config in use; a detected config does not overwrite existing saved bytes.
            if (The.UserSecrets.EncryptedProxyCredentials == null || (credentialsEntered && proxyConfig != null))
            {
                // When nothing is stored yet, a null config saves null.
                The.UserSecrets.EncryptedProxyCredentials = proxyConfig?.ToEncryptedBytes();
            }

            The.HttpClientFactory.ProxyConfig = proxyConfig;

            // Copies the factory's credentials onto the process-wide default proxy, so plain
            // WebRequest calls through it authenticate too.
            if (WebRequest.DefaultWebProxy is IWebProxy proxy)
            {
                proxy.Credentials = The.HttpClientFactory.ProxyCredentials;
            }

            if (proxyConfig != null)
            {
                The.Console.Info($"proxy is in use");
            }
        }

        /// <summary>
        /// The proxy URI is the one being tested. The target is always the probe URL. KeepAlive off
        /// and NoCacheNoStore make each probe open a fresh connection and get a live answer rather
        /// than a reused or cached one. Credentials are set only when a username or password is
        /// given.
        /// </summary>
        private HttpWebRequest CreateHttpWebRequest(Uri proxyUri, string username = null, string password = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(TestUriAddress);

            request.Proxy = new WebProxy(proxyUri);
            request.PreAuthenticate = true;
            request.KeepAlive = false;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

            if (username != null || password != null)
            {
                request.Proxy.Credentials = new NetworkCredential(username, password);
            }

            return request;
        }

        private async Task ReloadProxy()
        {
            The.Console.Info($"refreshing proxy");
            // The notifiers restart once configuration finishes. ContinueWith without options also
            // runs when configuration throws, so they restart either way.
            await Task.Run(async () => { await ConfigureProxyAsync(); }).ContinueWith((_) => { RestartAllSessionNotifiers(); });
        }

        private void RestartAllSessionNotifiers()
        {
            The.Console.Warning($"restarting notifiers because of proxy change");
            foreach (var account in App.Current.Workspace.Accounts)
            {
                account.Session?.NotificationsListener.RestartNotifier();
            }
        }

        /// <summary>
        /// Returns the system proxy for the probe URL, the probe URL itself when no proxy applies,
        /// or null when the request has no proxy.
        /// </summary>
        private Uri GetServerProxyUri()
        {
            var request = (HttpWebRequest)WebRequest.Create(TestUriAddress);

            IWebProxy proxy = request.Proxy;

            return proxy?.GetProxy(request.RequestUri);
        }

        #region Event Handlers

        /// <summary>
        /// Network and credential changes trigger a reload with a notifier restart. Load completion
        /// only configures.
        /// </summary>
        private async void NetworkChange_NetworkAddressChanged(object sender, EventArgs e) { await ReloadProxy(); }
        private async void NetworkChange_NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e) { await ReloadProxy(); }
        private async void UserSecrets_EncryptedProxyCredentialsChanged() { await ReloadProxy(); }
        private async void UserSecrets_LoadCompleted() { await ConfigureProxyAsync(); }

        #endregion
    }
}
