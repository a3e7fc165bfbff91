namespace TalroNix.OnePassword
{
    /// <summary>
    /// The status and body of a response. Null stands for a request that got no answer at all
    /// (timeout, network failure, rate limit): not successful, code 0, no body.
    /// </summary>
    internal sealed class HttpResponse
    {
        public static HttpResponse Null { get; } = new HttpResponse(false, 0, null);

        public bool IsSuccessful { get; }
        public int Code { get; }
        public byte[] Bytes { get; }

        public HttpResponse(bool isSuccessful, int code, byte[] bytes)
        {
            IsSuccessful = isSuccessful;
            Code = code;
            Bytes = bytes;
        }
    }
}
