/*
 * Sends requests for one account over HTTP and returns each response's status and body bytes.
 * SendAsync builds the message with CreateMessage, which joins the URL and adds the session
 * header, MAC header and content. It then records counters, logs failed bodies through LogResponse
 * and asks MustRetryAsync whether to try once more. The 401 case re-authorizes through the
 * account, and the 429 case raises RateLimiting with a resume time. Network failures and timeouts
 * end the attempts and return HttpResponse.Null.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// HttpConnection handles all HTTP traffic for a given WorkspaceAccount.
    /// </summary>
    internal sealed class HttpConnection
    {
        /// <summary>
        /// Raised on a 429 response that carries a positive X-Rate-Limit-Retry-In value, with the
        /// time to resume: now plus those seconds plus one more minute.
        /// </summary>
        public event Action<DateTimeOffset> RateLimiting;

        readonly WorkspaceAccount Account;

        /// <summary>
        /// All requests are relative to this URL.
        /// </summary>
        public string BaseAddress
        {
            get =>
                _BaseAddress;
            set =>
                _BaseAddress = value?.Trim('/');
        }
        string _BaseAddress;

        /// <summary>
        /// Sent as the X-TalroNix-Session-ID header.
        /// </summary>
        public string SessionId
        {
            get;
            set;
        }

        public Func<Task<bool>> Reauthorize
        {
            get;
            set;
        }

        public HttpConnection(WorkspaceAccount account)
        {
            Account = account;
        }

        static MediaTypeWithQualityHeaderValue ApplicationJsonMediaTypeHeader = new MediaTypeWithQualityHeaderValue("application/json");

        /// <summary>
        /// Never returns null.
        /// </summary>
        public async Task<HttpResponse> SendAsync(HttpRequest request)
        {
            // At most two attempts. A second one only happens when MustRetryAsync returns true; if
            // the second attempt also asks to retry, the loop ends and HttpResponse.Null is
            // returned. Any caught exception breaks out at once and never causes another attempt.
            for (int retry = 0; retry < 2; retry++)
            {
                // Times the whole attempt, including building the message, and is logged on
                // timeout; swSend only times the send and the body read.
                var sw = Stopwatch.StartNew();
                try
                {
                    using (var message = CreateMessage(request))
                    {
                        var uri = message.RequestUri;
                        message.Headers.Accept.Add(ApplicationJsonMediaTypeHeader);
                        var swSend = Stopwatch.StartNew();
                        using (var httpClient = The.HttpClientFactory.Create())
                        {
                            httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };			// HttpClient doesn't have a HTTPWebRequest.CachePolicy property. Cache control is done through the header.
                            // ResponseContentRead buffers the whole body before the await
                            // completes, so the byte-array read below does not wait on the
                            // network.
                            using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
                            {
                                swSend.Stop();
                                response.AnalyzeNetworkError();
                                var result = new HttpResponse(response.IsSuccessStatusCode, (int)response.StatusCode, response.Content == null ? null : await response.Content.ReadAsByteArrayAsync());
                                App.Current.Workspace.HttpCount.Increment(1);
                                App.Current.Workspace.HttpTime.Increment(swSend.ElapsedMilliseconds);
                                App.Current.Workspace.HttpBytes.Increment(result.Bytes?.Length);
                                LogResponse(request, result);
                                // On a retry this result is dropped, and the using blocks dispose
                                // the response and message before the next pass builds a new
                                // message.
                                if (await MustRetryAsync(request, response.Headers, result))
                                    continue;
                                return result;
                            }
                        }
                    }
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    request.OperationHistory.Add($"timeout at retry {retry}", sw);
                    break;
                }
                catch (Exception x) when (x is HttpRequestException || x is ObjectDisposedException || x is InvalidOperationException || x is OperationCanceledException)
                {
                    // For a WebException cause, only its status and message are recorded instead
                    // of the full exception text.
                    if (x is HttpRequestException httpRequestException && httpRequestException.InnerException is System.Net.WebException webException)
                    {
                        request.OperationHistory.Add($"fail at retry {retry}", webException.Status.ToString());
                        request.OperationHistory.Add($"web exception", webException.Message);
                    }
                    else
                    {
                        request.OperationHistory.Add($"fail at retry {retry}", x.ToString());
                    }
                    break;
                }
            }
            return HttpResponse.Null;
        }

        HttpRequestMessage CreateMessage(HttpRequest request)
        {
            var url = request.Url;
            if (BaseAddress != null && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                if (url.StartsWith("/"))
                    url = BaseAddress + url;
                else
                    url = BaseAddress + "/" + url;
            }
            var httpRequestMessage = new HttpRequestMessage(new HttpMethod(request.Method), url);
            if (SessionId != null)
            {
                httpRequestMessage.Headers.Add("X-TalroNix-Session-ID", SessionId);
            }
            if (request.GetMac != null)
            {
                httpRequestMessage.Headers.Add("X-TalroNix-MAC", request.GetMac());
            }
            httpRequestMessage.Headers.Add("X-TalroNix-Client", "1Password for Windows/496");
            if (request.JsonContent != null)
            {
                httpRequestMessage.Content = new StringContent(request.JsonContent.ToString(Newtonsoft.Json.Formatting.None));
                httpRequestMessage.Content.Headers.ContentType = ApplicationJsonMediaTypeHeader;
            }
            // Byte content replaces any JSON content set above and gets no content type of its
            // own.
            if (request.ByteContent != null)
            {
                httpRequestMessage.Content = new ByteArrayContent(request.ByteContent);
            }
            return httpRequestMessage;
        }

        /// <summary>
        /// Only unsuccessful responses are logged; a body that parses as JSON is recorded indented,
        /// otherwise as raw text, with "&lt;null&gt;" for a missing body.
        /// </summary>
        void LogResponse(HttpRequest request, HttpResponse result)
        {
            if (!result.IsSuccessful)
            {
                string responseBody;
                try
                {
                    responseBody = result.Bytes == null ? "<null>" : System.Text.Encoding.UTF8.GetString(result.Bytes);
                }
                catch (Exception x) when (x is System.Text.DecoderFallbackException || x is ArgumentException)
                {
                    responseBody = "<invalid UTF8 content>";
                }
                var jsonObject = Json.TryParse(responseBody);
                if (jsonObject != null)
                {
                    request.OperationHistory.Add("error reponse", jsonObject, Newtonsoft.Json.Formatting.Indented);
                }
                else
                {
                    request.OperationHistory.Add("error response", responseBody);
                }
            }
        }

        /// <summary>
        /// Returns true only for a 401 on a GET whose request allows re-authorization, and only
        /// when AutoAuthorizeAsync succeeds. A 429 raises the alert, but its response is still
        /// returned as is.
        /// </summary>
        async Task<bool> MustRetryAsync(HttpRequest request, HttpResponseHeaders headers, HttpResponse response)
        {
            var code = response.Code;
            switch (code)
            {
                // 401 Unauthorized: Provided \"X-TalroNix-Session-ID\" is not authorized to perform operation 
            case 401 when request.CanReauthorize && request.Method == "GET":
                return
                    await Account.AutoAuthorizeAsync();
            case 429:
                AlertRateLimiting(headers);
                break;
            }
            return false;
        }

        void AlertRateLimiting(HttpResponseHeaders headers)
        {
            if (headers == null)
            {
                throw new ArgumentNullException(nameof(headers));
            }
            if (headers.TryGetValues("X-Rate-Limit-Retry-In", out System.Collections.Generic.IEnumerable<string> values))
            {
                // A missing or unparsable value leaves seconds at 0, and zero or negative values
                // raise nothing. For example, "30" gives a resume time 90 seconds from now.
                int.TryParse(System.Linq.Enumerable.FirstOrDefault(values), out int seconds);
                if (seconds > 0)
                {
                    RateLimiting?.Invoke(DateTimeOffset.Now.AddSeconds(seconds).AddMinutes(1));
                }
            }
        }
    }
}
