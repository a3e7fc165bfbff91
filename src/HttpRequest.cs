using System;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// One request to the account server, as HttpConnection sends it: a URL relative to the
    /// server (or absolute), a method, an optional JSON or byte body, and a MAC made when sent.
    /// </summary>
    internal sealed class HttpRequest
    {
        public OperationHistory OperationHistory { get; }
        public string Url { get; }
        public string Method { get; }
        public JToken JsonContent { get; }
        public byte[] ByteContent { get; }

        /// <summary>
        /// Only a GET may be sent again after the account has signed in anew on a 401.
        /// </summary>
        public bool CanReauthorize { get; set; } = true;

        /// <summary>
        /// Called for each attempt, so a retried request carries a MAC of the session it is sent
        /// in; null sends no MAC header.
        /// </summary>
        public Func<string> GetMac { get; set; }

        public HttpRequest(OperationHistory operationHistory, string url, string method, JToken jsonContent = null, byte[] byteContent = null)
        {
            OperationHistory = operationHistory ?? throw new ArgumentNullException(nameof(operationHistory));
            Url = url ?? throw new ArgumentNullException(nameof(url));
            Method = method ?? throw new ArgumentNullException(nameof(method));
            JsonContent = jsonContent;
            ByteContent = byteContent;
        }
    }
}
