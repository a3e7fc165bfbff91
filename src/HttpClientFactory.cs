using System;
using System.Net;
using System.Net.Http;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Creates the HTTP clients of the app. ProxyManager sets ProxyConfig; with none set, the
    /// clients use the system proxy.
    /// </summary>
    internal sealed class HttpClientFactory
    {
        public ProxyConfig ProxyConfig { get; set; }

        /// <summary>
        /// Null when the proxy config carries neither a user name nor a password.
        /// </summary>
        public ICredentials ProxyCredentials
        {
            get
            {
                var proxyConfig = ProxyConfig;
                if (proxyConfig == null || (proxyConfig.UserName == null && proxyConfig.Password == null))
                    return null;

                return new NetworkCredential(proxyConfig.UserName, proxyConfig.Password);
            }
        }

        /// <summary>
        /// Null when no proxy config with a valid address is set.
        /// </summary>
        public IWebProxy Proxy
        {
            get
            {
                if (ProxyConfig?.ToUri() is Uri uri)
                    return new WebProxy(uri) { Credentials = ProxyCredentials };

                return null;
            }
        }

        public HttpClient Create()
        {
            var handler = new HttpClientHandler();
            if (Proxy is IWebProxy proxy)
            {
                handler.UseProxy = true;
                handler.Proxy = proxy;
            }

            return new HttpClient(handler, disposeHandler: true);
        }
    }
}
