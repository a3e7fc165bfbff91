using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    internal static class HttpExtensions
    {
        /// <summary>
        /// True after the last response came from a proxy that asked for a login (407), so a
        /// failed sign-in can point at the proxy settings.
        /// </summary>
        public static bool HasProxyIssues { get; private set; }

        public static void AnalyzeNetworkError(this HttpResponseMessage response)
        {
            HasProxyIssues = response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired;
        }

        /// <summary>
        /// Null when the request fails or the body is not a JSON array.
        /// </summary>
        public static async Task<JArray> JArrayAsync(this HttpRequestMessage request, HttpClient httpClient)
        {
            try
            {
                using (var response = await httpClient.SendAsync(request))
                {
                    response.AnalyzeNetworkError();
                    if (!response.IsSuccessStatusCode)
                    {
                        The.Console.Warning($"HTTP {request.Method} {request.RequestUri} failed with {(int)response.StatusCode}.");
                        return null;
                    }
                    return Json.TryParseArray(await response.Content.ReadAsStringAsync());
                }
            }
            catch (System.Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                The.Console.Warning($"HTTP {request.Method} {request.RequestUri} failed.\n{ex}");
                return null;
            }
        }
    }
}
