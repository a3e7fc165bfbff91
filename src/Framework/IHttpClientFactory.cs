/*
 * Creates HttpClient instances, holding proxy settings and exposing proxy credentials.
 */
using System.Net;

namespace TalroNix.OnePassword.Framework {
	internal interface IHttpClientFactory {
		ProxyConfig ProxyConfig { get; set; }
		ICredentials ProxyCredentials { get; }
		System.Net.Http.HttpClient Create();
	}
}
