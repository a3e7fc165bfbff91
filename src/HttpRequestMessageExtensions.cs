using System;
using System.Net.Http;

namespace TalroNix.OnePassword
{
    internal static class HttpRequestMessageExtensions
    {
        /// <summary>
        /// Sets the If-Modified-Since header; a null time or the Unix epoch sends none.
        /// </summary>
        public static void IfModifiedSince(this HttpRequestMessage request, DateTimeOffset? ifModifiedSince)
        {
            if (ifModifiedSince > DateTimeOffset.FromUnixTimeSeconds(0))
                request.Headers.IfModifiedSince = ifModifiedSince;
        }
    }
}
